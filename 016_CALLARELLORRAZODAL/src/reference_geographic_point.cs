/*
 * A latitude and longitude pair stored as doubles and shared by the ports that name it; its port
 * collection starts empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class reference_geographic_point
    {
        public reference_geographic_point()
        {
            this.port = new HashSet<port>();
        }
    
        public int reference_geographic_point_id { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    
        public virtual ICollection<port> port { get; set; }
    }
}
