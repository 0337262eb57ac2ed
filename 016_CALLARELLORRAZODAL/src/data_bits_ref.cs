/*
 * Lists one allowed data bits value with a priority, linked to the com interfaces and detected
 * messages that use it.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class data_bits_ref
    {
        public data_bits_ref()
        {
            this.com_interface = new HashSet<com_interface>();
            this.detected_message = new HashSet<detected_message>();
        }

        /// <summary>
        /// data_bits is a byte with no separate id, matching the byte data_bits fields in
        /// com_interface and detected_message.
        /// </summary>
        public byte data_bits { get; set; }
        public short priority { get; set; }
        public virtual ICollection<com_interface> com_interface { get; set; }
        public virtual ICollection<detected_message> detected_message { get; set; }
    }
}
