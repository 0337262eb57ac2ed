/*
 * One timestamped log entry; quality_alert_id is nullable, so an entry can exist with no alert
 * attached.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class quality_alert_log
    {
        public int quality_alert_log_id { get; set; }
        public Nullable<System.Guid> quality_alert_id { get; set; }
        public System.DateTime timestamp { get; set; }
    
        public virtual quality_alert quality_alert { get; set; }
    }
}
