/*
 * Defines one quality check on a ship, with a quality function, an expression string, a display
 * name and system, enabled and logged flags. Alerts, result field definitions, function arguments,
 * parameters and log rows all refer back to it through quality_definition_id. The constructor
 * starts all five of those collections as empty HashSets.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class quality_definition
    {
        public quality_definition()
        {
            this.quality_alert = new HashSet<quality_alert>();
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.quality_function_argument = new HashSet<quality_function_argument>();
            this.quality_log = new HashSet<quality_log>();
            this.quality_parameter = new HashSet<quality_parameter>();
        }
    
        public System.Guid quality_definition_id { get; set; }
        public int quality_function_id { get; set; }
        public string quality_expression { get; set; }
        public string display_name { get; set; }
        public int ship_id { get; set; }
        /// <summary>
        /// The three flags are independent, so a definition can be enabled but not logged, or
        /// logged while disabled, because nothing in this class ties them together.
        /// </summary>
        public bool is_system { get; set; }
        public bool is_enabled { get; set; }
        public bool is_logged { get; set; }
        public short display_order { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
    
        public virtual ICollection<quality_alert> quality_alert { get; set; }
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<quality_function_argument> quality_function_argument { get; set; }
        public virtual ICollection<quality_log> quality_log { get; set; }
        public virtual ICollection<quality_parameter> quality_parameter { get; set; }
        public virtual quality_function quality_function { get; set; }
        public virtual ship ship { get; set; }
    }
}
