/*
 * A port with a country, state code, city, address, time zone and geographic point. It is linked
 * to ships, cruise activities and gis_trigger_def rows through collections that the constructor
 * starts empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class port
    {
        public port()
        {
            this.gis_trigger_def = new HashSet<gis_trigger_def>();
            this.ship = new HashSet<ship>();
            this.cruise_activity = new HashSet<cruise_activity>();
        }
    
        public int port_id { get; set; }
        public int country_id { get; set; }
        public string state_code { get; set; }
        /// <summary>
        /// A non-nullable int, so every port names a reference_geographic_point, which holds its
        /// latitude and longitude as doubles.
        /// </summary>
        public int reference_geographic_point_id { get; set; }
        public string port_name { get; set; }
        public string address { get; set; }
        public string us_city { get; set; }
        public int ms_time_zone_id { get; set; }
    
        public virtual country country { get; set; }
        public virtual ICollection<gis_trigger_def> gis_trigger_def { get; set; }
        public virtual ms_time_zone ms_time_zone { get; set; }
        public virtual ICollection<ship> ship { get; set; }
        public virtual reference_geographic_point reference_geographic_point { get; set; }
        public virtual state state { get; set; }
        public virtual ICollection<cruise_activity> cruise_activity { get; set; }
    }
}
