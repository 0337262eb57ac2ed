/*
 * Represents one alert attached to a quality definition, built either fresh with a new Guid or
 * from a DAL quality_alert row. Equality needs a matching alert id, alert type id and alert
 * parameter. The hash XORs the same three values, and a null parameter or type contributes 0.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    using System;

    using CFEDAL = CALLAREL.LORRAZO.DAL;

    public class QualityAlert
    {

        public QualityAlert()
        {
            QualityAlertId = Guid.NewGuid();
        }

        /// <summary>
        /// Chains to the parameterless constructor, whose fresh Guid is then overwritten by the
        /// row's id. The alert type is created holding only its id, so its name and description
        /// stay null.
        /// </summary>
        public QualityAlert(CFEDAL.quality_alert alert) : this()
        {
            QualityAlertId = alert.quality_alert_id;
            QualityAlertType = new QualityAlertType { QualityAlertTypeId = alert.quality_alert_type_id };
            AlertParameter = alert.alert_parameter;
            QualityDefinitionId = alert.quality_definition_id;
        }

        public Guid QualityAlertId { get; set; }

        public string AlertParameter { get; set; }

        public QualityAlertType QualityAlertType { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public override bool Equals(object y)
        {

            if (!(y is QualityAlert))
                return false;

            if (this == y)
                return true;

            return QualityAlertId == (y as QualityAlert).QualityAlertId &&
               QualityAlertType.QualityAlertTypeId == (y as QualityAlert).QualityAlertType.QualityAlertTypeId &&
                AlertParameter == (y as QualityAlert).AlertParameter;
        }

        public override int GetHashCode()
        {
            int code1 = QualityAlertId.GetHashCode();
            int code2 = AlertParameter == null ? 0 : AlertParameter.GetHashCode();
            int code3 = QualityAlertType == null ? 0 : QualityAlertType.QualityAlertTypeId.GetHashCode();
            return code1 ^ code2 ^ code3;
        }
    }
}
