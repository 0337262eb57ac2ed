/*
 * Lookup row for a stop-bits setting, shared by com_interface and detected_message rows. Both
 * collections start as empty sets, so new instances can be filled without null checks.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class stop_bits
    {
        public stop_bits()
        {
            this.com_interface = new HashSet<com_interface>();
            this.detected_message = new HashSet<detected_message>();
        }
    
        public int stop_bits_id { get; set; }
        public string stop_bits_name { get; set; }
        public string stop_bits_desc { get; set; }
        /// <summary>
        /// A short, so it ranges from -32768 to 32767; it is 0 on a new instance until assigned.
        /// </summary>
        public short priority { get; set; }
    
        public virtual ICollection<com_interface> com_interface { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
    }
}
