/*
 * An expected string value at a short field position, attached to the nmea_message_def with the
 * same message_definition_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class label_extender
    {
        public System.Guid label_extender_id { get; set; }
        public System.Guid message_definition_id { get; set; }
        public short field_position { get; set; }
        public string expected_value { get; set; }
    
        public virtual nmea_message_def nmea_message_def { get; set; }
    }
}
