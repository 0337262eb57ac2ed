/*
 * A named reason that history rows refer to through ref_data_source_setting_reason_id. The
 * constructor gives its ref_data_source_history collection an empty HashSet.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class ref_data_source_setting_reason
    {
        public ref_data_source_setting_reason()
        {
            this.ref_data_source_history = new HashSet<ref_data_source_history>();
        }
    
        public int ref_data_source_setting_reason_id { get; set; }
        public string setting_reason_name { get; set; }
    
        public virtual ICollection<ref_data_source_history> ref_data_source_history { get; set; }
    }
}
