/*
 * A lookup row naming a network protocol, with a description and the network interfaces that use
 * it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class network_protocol
    {
        public network_protocol()
        {
            this.network_interface = new HashSet<network_interface>();
        }
    
        public int network_protocol_id { get; set; }
        public string network_protocol_name { get; set; }
        public string network_protocol_desc { get; set; }
    
        public virtual ICollection<network_interface> network_interface { get; set; }
    }
}
