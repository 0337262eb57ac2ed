/*
 * A timestamped string output value for one event, keyed by event_id and event_output_id, with a
 * reference back to event_data_store.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class event_output_value
    {
        public decimal event_output_value_id { get; set; }
        public System.Guid event_id { get; set; }
        public System.Guid event_output_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public string value { get; set; }
    
        public virtual event_data_store event_data_store { get; set; }
    }
}
