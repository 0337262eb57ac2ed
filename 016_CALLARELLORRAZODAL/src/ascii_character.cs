/*
 * Describes one ASCII character by name and short code, and links it to message definitions
 * through two separate collections of the same type.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class ascii_character
    {
        public ascii_character()
        {
            // Both collections start as empty sets so related message definitions can be added at
            // once without a null check; the two sets are kept apart from each other.
            this.message_definition = new HashSet<message_definition>();
            this.message_definition1 = new HashSet<message_definition>();
        }

        public int ascii_character_id { get; set; }
        public string character_name { get; set; }
        public short char_ascii_code { get; set; }
        public virtual ICollection<message_definition> message_definition { get; set; }
        public virtual ICollection<message_definition> message_definition1 { get; set; }
    }
}
