/*
 * Records a trigger against an event: the trigger id, the time and the user name, with a link back
 * to event_data_store.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class event_trigger_record
    {
        public decimal event_trigger_record_id { get; set; }
        public System.Guid event_id { get; set; }
        public System.Guid trigger_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public string user_name { get; set; }
    
        public virtual event_data_store event_data_store { get; set; }
    }
}
