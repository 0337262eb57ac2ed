/*
 * Lookup of time server protocols by id, name and description. time_server starts as an empty set
 * for the servers that use each protocol.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class time_server_protocol
    {
        public time_server_protocol()
        {
            this.time_server = new HashSet<time_server>();
        }
    
        public int time_server_protocol_id { get; set; }
        public string time_server_protocol_name { get; set; }
        public string time_server_protocol_desc { get; set; }
    
        public virtual ICollection<time_server> time_server { get; set; }
    }
}
