/*
 * Links a trigger action to a template, with a flag telling whether the action starts a custom
 * message.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class custom_message_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_custom_message_start { get; set; }
        public System.Guid template_id { get; set; }

        public virtual trigger_action trigger_action { get; set; }
        public virtual template template { get; set; }
    }
}
