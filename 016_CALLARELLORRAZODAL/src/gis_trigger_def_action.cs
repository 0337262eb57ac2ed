/*
 * Links a GIS trigger definition to a trigger action for a given direction, through three ids and
 * their matching references.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class gis_trigger_def_action
    {
        public System.Guid gis_trigger_def_id { get; set; }
        public System.Guid trigger_action_id { get; set; }
        public int gis_trigger_direction_id { get; set; }
    
        public virtual gis_trigger_direction gis_trigger_direction { get; set; }
        public virtual trigger_action trigger_action { get; set; }
        public virtual gis_trigger_def gis_trigger_def { get; set; }
    }
}
