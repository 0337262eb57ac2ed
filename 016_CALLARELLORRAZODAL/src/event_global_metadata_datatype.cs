/*
 * A named datatype record that global metadata items refer to through
 * event_global_metadata_datatype_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class event_global_metadata_datatype
    {
        public event_global_metadata_datatype()
        {
            // Starts as an empty set, so items can be added at once without a null check.
            this.event_global_metadata_item = new HashSet<event_global_metadata_item>();
        }
    
        public int event_global_metadata_datatype_id { get; set; }
        public string datatype_name { get; set; }
    
        public virtual ICollection<event_global_metadata_item> event_global_metadata_item { get; set; }
    }
}
