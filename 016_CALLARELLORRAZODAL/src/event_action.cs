/*
 * Links a trigger action to a template, with flags for whether it starts an event and whether to
 * join after creating it.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class event_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_event_start { get; set; }
        public System.Guid template_id { get; set; }
        public bool is_join_after_create { get; set; }

        public virtual trigger_action trigger_action { get; set; }
        public virtual template template { get; set; }
    }
}
