/*
 * Lists one allowed baud rate with a priority, and links it to the com interfaces and detected
 * messages that use it.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class baud_rate_ref
    {
        public baud_rate_ref()
        {
            this.com_interface = new HashSet<com_interface>();
            this.detected_message = new HashSet<detected_message>();
        }

        /// <summary>
        /// There is no separate id property; com_interface and detected_message each hold a
        /// matching int baud_rate next to their baud_rate_ref link.
        /// </summary>
        public int baud_rate { get; set; }
        public short priority { get; set; }
        public virtual ICollection<com_interface> com_interface { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
    }
}
