/*
 * Stores one named action for a ship, with a type id and a description. It has one single-object
 * navigation per action kind: custom message, email, event, service, logging control, REST API and
 * cruise-leg marking. Each of these starts null. gis_trigger_def_action starts as an empty set.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class trigger_action
    {
        public trigger_action()
        {
            this.gis_trigger_def_action = new HashSet<gis_trigger_def_action>();
        }
    
        /// <summary>
        /// Guid key; it is Guid.Empty on a new instance until set.
        /// </summary>
        public System.Guid trigger_action_id { get; set; }
        public int ship_id { get; set; }
        /// <summary>
        /// Nothing in this class checks that the filled action-kind navigation agrees with this
        /// type id.
        /// </summary>
        public int trigger_action_type_id { get; set; }
        public string action_name { get; set; }
        public string action_desc { get; set; }
    
        public virtual custom_message_action custom_message_action { get; set; }
        public virtual email_action email_action { get; set; }
        public virtual event_action event_action { get; set; }
        public virtual service_action service_action { get; set; }
        public virtual trigger_action_type trigger_action_type { get; set; }
        public virtual ICollection<gis_trigger_def_action> gis_trigger_def_action { get; set; }
        public virtual ship ship { get; set; }
        public virtual logging_control_action logging_control_action { get; set; }
        public virtual rest_api_action rest_api_action { get; set; }
        public virtual mark_cruise_leg_action mark_cruise_leg_action { get; set; }
    }
}
