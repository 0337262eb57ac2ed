/*
 * Holds a port number for a sensor interface, sharing that interface's Guid as its id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class manual_interface
    {
        public System.Guid sensor_interface_id { get; set; }
        public int port_no { get; set; }
    
        public virtual sensor_interface sensor_interface { get; set; }
    }
}
