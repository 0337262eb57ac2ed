/*
 * Network settings for a sensor interface, sharing its Guid: a protocol id, an IP address string
 * and a port number.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class network_interface
    {
        public System.Guid sensor_interface_id { get; set; }
        public int network_protocol_id { get; set; }
        public string ip_address { get; set; }
        public int port_no { get; set; }
    
        public virtual network_protocol network_protocol { get; set; }
        public virtual sensor_interface sensor_interface { get; set; }
    }
}
