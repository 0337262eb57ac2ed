/*
 * Holds one manually entered message: a sentence label plus positioned data fields. The fields can
 * be rendered as a comma-separated line of their values or as the same line built from their
 * display names. Both renderings sort the fields by Position, begin with the label, end in CRLF,
 * and give an empty string when the label is blank.
 */
using CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
    public class ManualInterfaceViewModel : EditableTemplateViewModel
    {
        public class ManualInterfaceDataField
        {
            /// <summary>
            /// Position sets where the field falls in the line and is limited to 0 through 100;
            /// fields with equal positions keep their list order because OrderBy is stable.
            /// </summary>
            [Required]
            [Range(0, 100)]
            public int Position { get; set; }
            public string DisplayName { get; set; }

            public string Value { get; set; }

            // The MVC model binder creates the fields of a saved display, and it needs a parameterless constructor.
            public ManualInterfaceDataField() : this(0) { }

            public ManualInterfaceDataField(int pos = 0, string name = "", string val =null)
            {
                Position = pos;
                DisplayName = name;
                Value = val;
            }
        }

        #region Message Properties
        public Guid MessageID { get; set; }

        public bool ClearOnSend { get; set; }

        public string SentenceLabel { get; set; }

        public List<ManualInterfaceDataField> DataFields { get; set; }

        public string MessageValue
        {
            get
            {
                // For example, label "ABC" with fields "y" at position 1 and "x" at position 2
                // gives "ABC,y,x\r\n"; with no fields it gives "ABC,\r\n".
                return string.IsNullOrWhiteSpace(SentenceLabel) ?
                    "" :
                    SentenceLabel + "," + string.Join(",", DataFields.OrderBy(df => df.Position).Select(df => df.Value).ToArray()) + "\r\n";
            } 
        }
        public string TemplatedDisplay
        {
            get
            {
                return string.IsNullOrWhiteSpace(SentenceLabel) ?
                   "" :
                   SentenceLabel + "," + string.Join(",", DataFields.OrderBy(df => df.Position).Select(df => df.DisplayName).ToArray()) + "\r\n";
            }
        }
        #endregion

        public ManualInterfaceViewModel()
            : base()
        {
            // The list starts empty so that MessageValue and TemplatedDisplay can be read before
            // any field is added.
            DataFields = new List<ManualInterfaceDataField> { };
            ClearOnSend = true;

        }
        public ManualInterfaceViewModel(Guid msgID, string sentenceLbl)
            : this()
        {
            MessageID = msgID;
            SentenceLabel = sentenceLbl;
        }

        public override string ToString()
        {
            return String.Format("Manual Interface: {0}", MessageValue);
        }


    }
}
