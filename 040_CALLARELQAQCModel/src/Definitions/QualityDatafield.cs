/*
 * A data field that belongs to a quality definition, built on the shared derived data field model.
 * It is either new, with a fresh identifier, or copied from a quality_data_field_def row;
 * QualityDefinition links each one to itself through owner relationships. Equals and GetHashCode
 * let lists of these fields be compared with SequenceEqual when two definitions are compared.
 */
using System;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityDatafield : DerivedDataFieldDefModel
    {
        #region Properties

        public QualityDatafield()
        {
            DataFieldPosition = 1;
            // The same new Guid goes into QualityDatafieldId and the base ID, so a lookup by
            // either one finds this field.
            QualityDatafieldId = ID = Guid.NewGuid();
        }

        public QualityDatafield(quality_data_field_def d)
        {
            DataFieldPosition = 1;
            // A null row leaves position 1 and both identifiers at Guid.Empty.
            if(d == null) return;
            QualityDatafieldId = ID = d.quality_data_field_def_id;
            QualityDefinitionId = d.quality_definition_id;
            // The ship id is read through the row's quality_definition navigation, so it must be
            // loaded.
            ShipID = d.quality_definition.ship_id;
            CalcResultName = d.calc_result_name;
            DisplayName = d.display_name;
            CalcResultName = d.calc_result_name;
            DataFieldPosition = d.data_field_position;
            DisplayOrder = d.display_order;
            IsEligibleBaseDataField = d.is_eligible_base_field;
            DataFieldCategoryId = d.data_field_cat_id;
            // The category picked here is the OtherInteger entry from ReferenceModel, whatever
            // data_field_cat_id holds.
            Category.SelectedRefModel = ReferenceModel.Instance.DataFieldCategories[(int)DataFieldCategories.OtherInteger];
        }

        public Guid QualityDatafieldId
        {
            get;
            set;
        }

        public Guid QualityDefinitionId { get; set; }

        public int DataFieldCategoryId { get; set; }
        #endregion

        #region Method
        public override bool Equals(object y)
        {
            // The type test also turns away null, since is yields false for null.
            if (!(y is QualityDatafield)) return false;

            if (ReferenceEquals(this, y)) return true;
            if (y == null) return false;

            bool isEqual = QualityDatafieldId == (y as QualityDatafield).QualityDatafieldId &&
                           QualityDefinitionId == (y as QualityDatafield).QualityDefinitionId &&
                           CalcResultName == (y as QualityDatafield).CalcResultName &&
                           DataFieldPosition == (y as QualityDatafield).DataFieldPosition &&
                           DataFieldCategoryId == (y as QualityDatafield).DataFieldCategoryId &&
                           TimeFormat == (y as QualityDatafield).TimeFormat &&
                           DisplayName == (y as QualityDatafield).DisplayName;

            return isEqual;
        }

        public override int GetHashCode()
        {
            var defIdHash = QualityDatafieldId.GetHashCode();
            var quailityIdHash = QualityDatafieldId.GetHashCode();
            // Null strings count as 0, and the parts are combined with XOR.
            var calHash = CalcResultName == null ? 0 : CalcResultName.GetHashCode();
            var displayHash = DisplayName == null ? 0 : DisplayName.GetHashCode();
            int? dataFieldPos = DataFieldPosition;
            var dataFieldPosHash = dataFieldPos.GetHashCode();
            int? dataFieldCatIdHash = DataFieldCategoryId;
            var dataFieldCatId = dataFieldCatIdHash.GetHashCode();
            var timeFormatHash = TimeFormat == null ? 0 : TimeFormat.GetHashCode();
            var hash = defIdHash ^ quailityIdHash ^ calHash ^ displayHash ^ dataFieldPosHash ^ dataFieldCatId ^ timeFormatHash;

            return hash;
        }
        #endregion
    }
}
