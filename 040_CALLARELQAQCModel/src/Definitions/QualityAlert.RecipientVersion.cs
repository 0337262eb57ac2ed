/*
 * Holds one alert setting of a quality definition: whether it is enabled, the recipient role, user
 * and email fields, a custom message, and the alert type's id, name and description. The row
 * constructor copies a quality_alert row and reads the type's name and description through its
 * quality_alert_type navigation, so that object must be loaded.
 */
using System;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityAlert
    {
        #region Members

        private string _alertDesc;

        #endregion

        #region Properties

        public QualityAlert()
        {
            // A new alert starts with type 0, which no QualityAlertTypes member names.
            QualityAlertTypeId = 0;
        }

        public QualityAlert(quality_alert alert)
        {
            IsEnabled = alert.is_enabled;
            AlertToRoleId = alert.alert_to_role_id;
            AlertToUserId = alert.alert_to_user_id;
            AlertToEmail = alert.alert_to_email;
            Message = alert.custom_message;
            QualityDefinitionId = alert.quality_definition_id;
            QualityAlertTypeId = alert.quality_alert_type_id;
            QualityAlertOnId = alert.quality_alert_on_id;
            AlertName = alert.quality_alert_type.alert_type_name;
            AlertDesc = alert.quality_alert_type.alert_type_desc;
            QualityAlertId = alert.quality_alert_id;
            QualityAlertTypeId = alert.quality_alert_type_id;
        }

        public bool IsEnabled { get; set; }

        public short? AlertToRoleId { get; set; }

        public string AlertToEmail { get; set; }
        
        public short? AlertToUserId { get; set; }

        public string AlertName { get; set; }

        public string AlertDesc
        {
            // Reads return an empty string instead of null, so callers can use the description
            // without a null check.
            get { return (_alertDesc == null ? "" : _alertDesc); }
            set { _alertDesc = value; }
        }

        public string Message { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public short QualityAlertTypeId { get; set; }

        public short QualityAlertOnId { get; set; }

        public Guid QualityAlertId { get; set; }
        #endregion
    }
}
