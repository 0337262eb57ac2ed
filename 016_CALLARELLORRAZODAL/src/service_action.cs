/*
 * Settings for a trigger action on a named service, using is_service_start as its start flag and
 * timeout_ms as its timeout.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class service_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_service_start { get; set; }
        public string service_name { get; set; }
        public int timeout_ms { get; set; }
    
        public virtual trigger_action trigger_action { get; set; }
    }
}
