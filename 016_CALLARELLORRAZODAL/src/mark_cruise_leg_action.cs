/*
 * Extends a trigger action, sharing its Guid, with a flag for a cruise leg start.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class mark_cruise_leg_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_cruise_leg_start { get; set; }
    
        public virtual trigger_action trigger_action { get; set; }
    }
}
