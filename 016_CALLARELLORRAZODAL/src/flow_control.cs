/*
 * A lookup row of flow control settings with a name, description and priority, referenced by
 * com_interface and detected_message rows.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class flow_control
    {
        public flow_control()
        {
            this.com_interface = new HashSet<com_interface>();
            this.detected_message = new HashSet<detected_message>();
        }
    
        public int flow_control_id { get; set; }
        public string flow_control_name { get; set; }
        public string flow_control_desc { get; set; }
        /// <summary>
        /// Held as a short, with range -32768 to 32767; no ordering rule is enforced here.
        /// </summary>
        public short priority { get; set; }
    
        public virtual ICollection<com_interface> com_interface { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
    }
}
