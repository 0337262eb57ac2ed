/*
 * A named location with the set of physical devices at it, started empty by the constructor.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class location
    {
        public location()
        {
            this.physical_device = new HashSet<physical_device>();
        }
    
        public int location_id { get; set; }
        public string location_name { get; set; }
    
        public virtual ICollection<physical_device> physical_device { get; set; }
    }
}
