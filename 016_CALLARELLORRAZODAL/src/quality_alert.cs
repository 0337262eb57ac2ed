/*
 * Joins a quality definition to an alert type with one alert_parameter string, and gathers its log
 * entries in a set that the constructor creates empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class quality_alert
    {
        public quality_alert()
        {
            this.quality_alert_log = new HashSet<quality_alert_log>();
        }
    
        public System.Guid quality_alert_id { get; set; }
        public int quality_alert_type_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        /// <summary>
        /// Stored as plain text, and nothing in this class parses or checks it.
        /// </summary>
        public string alert_parameter { get; set; }
    
        public virtual ICollection<quality_alert_log> quality_alert_log { get; set; }
        public virtual quality_alert_type quality_alert_type { get; set; }
        public virtual quality_definition quality_definition { get; set; }
    }
}
