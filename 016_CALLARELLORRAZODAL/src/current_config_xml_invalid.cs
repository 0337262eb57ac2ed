/*
 * Pairs a ship and its current XML release id with an HTML message meant for the user.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class current_config_xml_invalid
    {
        public int ship_id { get; set; }
        public string user_message_html { get; set; }
        public System.Guid current_xml_release_id { get; set; }
    }
}
