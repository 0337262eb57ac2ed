/*
 * Names a state by state_code and keeps the ports that refer to it. The constructor starts port as
 * an empty set so ports can be added at once.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class state
    {
        public state()
        {
            this.port = new HashSet<port>();
        }
    
        public string state_code { get; set; }
        public string state_name { get; set; }
    
        public virtual ICollection<port> port { get; set; }
    }
}
