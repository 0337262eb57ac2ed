/*
 * A lookup row naming a GIS trigger direction, with a description and the set of definition
 * actions that use it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class gis_trigger_direction
    {
        public gis_trigger_direction()
        {
            this.gis_trigger_def_action = new HashSet<gis_trigger_def_action>();
        }
    
        public int gis_trigger_direction_id { get; set; }
        public string trigger_direction_name { get; set; }
        public string trigger_direction_desc { get; set; }
    
        public virtual ICollection<gis_trigger_def_action> gis_trigger_def_action { get; set; }
    }
}
