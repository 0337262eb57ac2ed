/*
 * A GIS trigger for one ship. It has a type, a name and a radius in nautical miles around a port
 * or a user geographic point. It also has an active flag and its set of actions.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class gis_trigger_def
    {
        public gis_trigger_def()
        {
            this.gis_trigger_def_action = new HashSet<gis_trigger_def_action>();
        }
    
        public System.Guid gis_trigger_def_id { get; set; }
        public int ship_id { get; set; }
        public int gis_trigger_type_id { get; set; }
        public string trigger_name { get; set; }
        public double radius_nautical_miles { get; set; }
        /// <summary>
        /// Both this and user_geographic_point_id are nullable, and nothing here requires exactly
        /// one of them to be set.
        /// </summary>
        public Nullable<int> port_id { get; set; }
        public Nullable<System.Guid> user_geographic_point_id { get; set; }
        public string trigger_desc { get; set; }
        public bool is_active { get; set; }
    
        public virtual ICollection<gis_trigger_def_action> gis_trigger_def_action { get; set; }
        public virtual gis_trigger_type gis_trigger_type { get; set; }
        public virtual ship ship { get; set; }
        public virtual user_geographic_point user_geographic_point { get; set; }
        public virtual port port { get; set; }
    }
}
