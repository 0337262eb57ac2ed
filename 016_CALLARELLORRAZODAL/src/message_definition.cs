/*
 * Configures one message stream for a ship and a sensor interface. The settings cover type,
 * display text, log folder, enable and log flags, termination character, UDP relay, polling and
 * record size. It owns data field definitions, and nmea_message_def and derived_message_def
 * extensions share its Guid.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class message_definition
    {
        public message_definition()
        {
            // ascii_character1 is a second relationship to ascii_character, apart from the single
            // ascii_character reference.
            this.ascii_character1 = new HashSet<ascii_character>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public System.Guid message_definition_id { get; set; }
        public int message_type_id { get; set; }
        public System.Guid sensor_interface_id { get; set; }
        public int ship_id { get; set; }
        public string display_name { get; set; }
        public string log_folder_path { get; set; }
        public bool is_enabled { get; set; }
        public bool is_logged { get; set; }
        public int termination_character_id { get; set; }
        public bool is_relay_via_udp_broadcast { get; set; }
        /// <summary>
        /// Nullable and not tied to is_relay_via_udp_broadcast, so the flag can be true with no
        /// port set.
        /// </summary>
        public Nullable<int> udp_broadcast_port_no { get; set; }
        public string polled_command_prompt { get; set; }
        public Nullable<int> polled_queue_order { get; set; }
        public Nullable<int> record_size { get; set; }
        public short display_order { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
    
        public virtual ascii_character ascii_character { get; set; }
        public virtual derived_message_def derived_message_def { get; set; }
        public virtual nmea_message_def nmea_message_def { get; set; }
        public virtual message_type message_type { get; set; }
        public virtual sensor_interface sensor_interface { get; set; }
        public virtual ICollection<ascii_character> ascii_character1 { get; set; }
        public virtual ship ship { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
