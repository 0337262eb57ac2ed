/*
 * Holds one latitude and longitude pair under an integer id, plus the port and gis_trigger_def
 * objects linked to that point.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class geographic_point
    {
        public geographic_point()
        {
            // Both sets start empty, so a new point can take linked items without a null check.
            this.port = new HashSet<port>();
            this.gis_trigger_def = new HashSet<gis_trigger_def>();
        }
    
        public int geographic_point_id { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    
        public virtual ICollection<port> port { get; set; }
        public virtual ICollection<gis_trigger_def> gis_trigger_def { get; set; }
    }
}
