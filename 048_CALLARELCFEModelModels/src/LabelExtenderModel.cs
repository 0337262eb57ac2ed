/*
 * Pairs a field position with an expected value under a GUID. Equality covers all three fields,
 * and GetCopy gives the copy a new ID.
 */
using System;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    public class LabelExtenderModel
    {
        #region Properties

        public Guid LabelExtenderID { get; set; }

        [CriticalRequired(ErrorMessage = "The Field Position is required.")]
        [IncludeInSearch(false, "Label Extenders")]
        public Int16 FieldPosition { get; set; }

        [CriticalRequired(ErrorMessage = "The Expected Value is required.")]
        [IncludeInSearch(false, "Label Extenders")]
        public String ExpectedValue { get; set; }

        #endregion

        public override bool Equals(object obj)
        {
            if (!(obj is LabelExtenderModel))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if ((this == null) || (obj == null))
                return false;

            // All three fields must match. ExpectedValue uses string equality, so two null values
            // match.
            return this.LabelExtenderID == (obj as LabelExtenderModel).LabelExtenderID &&
                   this.FieldPosition == (obj as LabelExtenderModel).FieldPosition &&
                   this.ExpectedValue == (obj as LabelExtenderModel).ExpectedValue;
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;

            var LabelExtenderIDHash = this.LabelExtenderID.GetHashCode();
            var fieldPositionHash = this.FieldPosition.GetHashCode();
            // A null ExpectedValue hashes to 0, so null values hash alike, in line with Equals.
            var expectedValueHash = (this.ExpectedValue == null) ? 0 : this.ExpectedValue.GetHashCode();

            return LabelExtenderIDHash ^
                   fieldPositionHash ^
                   expectedValueHash;
        }

        #region object life cycle

        public LabelExtenderModel GetCopy()
        {
            LabelExtenderModel labExt = new LabelExtenderModel();

            // The copy gets a new GUID, so it is not Equal to the original even though its
            // position and value match.
            labExt.LabelExtenderID = Guid.NewGuid();
            labExt.FieldPosition = this.FieldPosition;
            labExt.ExpectedValue = this.ExpectedValue;
            
            return labExt;
        }


        #endregion
    }
}
