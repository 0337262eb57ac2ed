/*
 * One latitude and longitude pair under a Guid key, shared by gis trigger definitions and cruise
 * activities. Both of those collections start empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class user_geographic_point
    {
        public user_geographic_point()
        {
            this.gis_trigger_def = new HashSet<gis_trigger_def>();
            this.cruise_activity = new HashSet<cruise_activity>();
        }
    
        public System.Guid user_geographic_point_id { get; set; }
        /// <summary>
        /// Plain doubles with no range check here, so values outside -90..90 or -180..180 are
        /// stored as given.
        /// </summary>
        public double latitude { get; set; }
        public double longitude { get; set; }
    
        public virtual ICollection<gis_trigger_def> gis_trigger_def { get; set; }
        public virtual ICollection<cruise_activity> cruise_activity { get; set; }
    }
}
