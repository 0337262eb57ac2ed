/*
 * A timestamped string value of one metaitem for one event. It is reached from event_data_store
 * and holds its summary source entries.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class event_metaitem_value
    {
        public event_metaitem_value()
        {
            // Starts as an empty set, so sources can be added without a null check.
            this.event_metaitem_summary_source = new HashSet<event_metaitem_summary_source>();
        }
    
        public decimal event_metaitem_value_id { get; set; }
        public System.Guid event_id { get; set; }
        public System.Guid event_metaitem_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public string value { get; set; }
    
        public virtual ICollection<event_metaitem_summary_source> event_metaitem_summary_source { get; set; }
        public virtual event_data_store event_data_store { get; set; }
    }
}
