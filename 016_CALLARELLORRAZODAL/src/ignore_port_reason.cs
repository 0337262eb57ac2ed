/*
 * A lookup row giving a reason, with a description, for ignoring a com port, along with the
 * ignored port rows that cite it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class ignore_port_reason
    {
        public ignore_port_reason()
        {
            this.ignored_com_port = new HashSet<ignored_com_port>();
        }
    
        public int ignore_port_reason_id { get; set; }
        public string ignore_reason { get; set; }
        public string ignore_reason_desc { get; set; }
    
        public virtual ICollection<ignored_com_port> ignored_com_port { get; set; }
    }
}
