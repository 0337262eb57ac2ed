/*
 * A named measurement reference system with a description and the set of physical devices that use
 * it, empty at construction.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class meas_ref_system
    {
        public meas_ref_system()
        {
            this.physical_device = new HashSet<physical_device>();
        }
    
        public int meas_ref_system_id { get; set; }
        public string system_name { get; set; }
        public string system_desc { get; set; }
    
        public virtual ICollection<physical_device> physical_device { get; set; }
    }
}
