/*
 * A lookup row naming a GIS trigger type, with a description and the set of GIS trigger
 * definitions of that type.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class gis_trigger_type
    {
        public gis_trigger_type()
        {
            this.gis_trigger_def = new HashSet<gis_trigger_def>();
        }
    
        public int gis_trigger_type_id { get; set; }
        public string gis_trigger_type_name { get; set; }
        public string gis_trigger_type_desc { get; set; }
    
        public virtual ICollection<gis_trigger_def> gis_trigger_def { get; set; }
    }
}
