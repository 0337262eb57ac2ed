/*
 * Adds time-server details to a physical device, keyed by that device's Guid. It holds a protocol
 * id with its navigation, plus a protocol version and an IP address kept as strings.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class time_server
    {
        public System.Guid physical_device_id { get; set; }
        public int time_server_protocol_id { get; set; }
        public string protocol_version { get; set; }
        public string ip_address { get; set; }
    
        public virtual time_server_protocol time_server_protocol { get; set; }
        public virtual physical_device physical_device { get; set; }
    }
}
