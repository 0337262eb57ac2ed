/*
 * A lookup row for a parity setting with a name, description and short priority, referenced by
 * com_interface and detected_message rows.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class parity
    {
        public parity()
        {
            // Both sets start empty, so rows can be added without a null check.
            this.com_interface = new HashSet<com_interface>();
            this.detected_message = new HashSet<detected_message>();
        }
    
        public int parity_id { get; set; }
        public string parity_name { get; set; }
        public string parity_desc { get; set; }
        public short priority { get; set; }
    
        public virtual ICollection<com_interface> com_interface { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
    }
}
