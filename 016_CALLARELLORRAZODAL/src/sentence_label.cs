/*
 * A sentence label value with a description, referred to by derived_message_def and
 * nmea_message_def rows, config model templates, detected messages and physical device types. The
 * constructor starts all five collections as empty HashSets, so any of them can be added to at
 * once.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class sentence_label
    {
        public sentence_label()
        {
            this.derived_message_def = new HashSet<derived_message_def>();
            this.nmea_message_def = new HashSet<nmea_message_def>();
            this.config_model_template = new HashSet<config_model_template>();
            this.detected_message = new HashSet<detected_message>();
            this.physical_device_type = new HashSet<physical_device_type>();
        }
    
        public int sentence_label_id { get; set; }
        /// <summary>
        /// Stored as a string, and this class does not check its format.
        /// </summary>
        public string sentence_label_value { get; set; }
        public string sentence_label_desc { get; set; }
    
        public virtual ICollection<derived_message_def> derived_message_def { get; set; }
        public virtual ICollection<nmea_message_def> nmea_message_def { get; set; }
        public virtual ICollection<config_model_template> config_model_template { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
        public virtual ICollection<physical_device_type> physical_device_type { get; set; }
    }
}
