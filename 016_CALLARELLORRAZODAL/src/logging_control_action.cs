/*
 * Extends a trigger action, sharing its Guid, with a single is_start flag.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class logging_control_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_start { get; set; }
    
        public virtual trigger_action trigger_action { get; set; }
    }
}
