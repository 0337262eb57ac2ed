/*
 * One string value for a global metadata item, tied to it by event_global_metadata_item_id, with a
 * flag marking the current selection.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class event_global_metadata_value
    {
        public System.Guid event_global_metadata_value_id { get; set; }
        public System.Guid event_global_metadata_item_id { get; set; }
        public string metadata_value { get; set; }
        public bool is_current_selection { get; set; }
    
        public virtual event_global_metadata_item event_global_metadata_item { get; set; }
    }
}
