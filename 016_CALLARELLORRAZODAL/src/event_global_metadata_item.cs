/*
 * Describes one global metadata item: its datatype, name and description. It also holds the set of
 * values recorded against it, linked by Guid keys.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class event_global_metadata_item
    {
        public event_global_metadata_item()
        {
            this.event_global_metadata_value = new HashSet<event_global_metadata_value>();
        }
    
        public System.Guid event_global_metadata_item_id { get; set; }
        /// <summary>
        /// Kept apart from the event_global_metadata_datatype reference; setting one does not
        /// update the other.
        /// </summary>
        public int event_global_metadata_datatype_id { get; set; }
        public string metadata_item_name { get; set; }
        public string metadata_item_description { get; set; }
    
        public virtual event_global_metadata_datatype event_global_metadata_datatype { get; set; }
        public virtual ICollection<event_global_metadata_value> event_global_metadata_value { get; set; }
    }
}
