/*
 * Models a quality data field definition as a derived data field, created either fresh with a new
 * identifier or from a data-access row. Equality compares the field's identifier, its definition
 * identifier and its two names.
 */
using CALLAREL.LORRAZO.DAL;
using System;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    public class QualityDatafield : DerivedDataFieldDefModel
    {

        public QualityDatafield()
        {
            DataFieldPosition = 1;
            // The same new Guid becomes both the base ID and QualityDatafieldId, so the two match.
            QualityDatafieldId = ID = Guid.NewGuid();
        }

        public QualityDatafield(quality_data_field_def d)
        {
            DataFieldPosition = 1;

            // A null row leaves everything but the position unset. A non-null row must carry its
            // related quality definition, because the ship id is read through it.
            if (d != null)
            {
                QualityDatafieldId = ID = d.quality_data_field_def_id;
                QualityDefinitionId = d.quality_definition_id;
                ShipID = d.quality_definition.ship_id;
                CalcResultName = d.calc_result_name;
                DisplayName = d.display_name;
            }
        }

        public Guid QualityDatafieldId { get; set; }
        public Guid QualityDefinitionId { get; set; }

        public override ConfigModel GetCopy()
        {
            throw new NotImplementedException();
        }

        public override XElement GetXml()
        {
            throw new NotImplementedException();
        }

        public override void LoadXml(XElement xml)
        {
            throw new NotImplementedException();
        }

        public override bool Equals(object y)
        {
            // The type test also rejects null. ShipID and DataFieldPosition play no part in
            // equality.
            if (!(y is QualityDatafield)) return false;
            else if (this == y) return true;
            else if (y == null) return false;
            else
            {
                var ret = QualityDatafieldId == (y as QualityDatafield).QualityDatafieldId &&
                        QualityDefinitionId == (y as QualityDatafield).QualityDefinitionId&&
                        CalcResultName == (y as QualityDatafield).CalcResultName &&
                        DisplayName == (y as QualityDatafield).DisplayName;
                return ret;
            }
        }

        public override int GetHashCode()
        {
            // Each hashed field is also compared in Equals, so objects that are equal hash alike.
            int h1 = QualityDatafieldId.GetHashCode();
            int h2 = QualityDatafieldId.GetHashCode();
            int h4 = CalcResultName == null ? 0 : CalcResultName.GetHashCode();
            int h5 = DisplayName == null ? 0 : DisplayName.GetHashCode();

            var ret = h1 ^ h2 ^ h4 ^ h5;
            return ret;
        }
    }
}
