/*
 * A named, described interface type that sensor interfaces refer to; the constructor starts its
 * sensor_interface collection as an empty HashSet.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class sensor_interface_type
    {
        public sensor_interface_type()
        {
            this.sensor_interface = new HashSet<sensor_interface>();
        }
    
        public int sensor_interface_type_id { get; set; }
        public string sensor_interface_type_name { get; set; }
        public string sensor_interface_type_desc { get; set; }
    
        public virtual ICollection<sensor_interface> sensor_interface { get; set; }
    }
}
