/*
 * Maps an int id to a time zone id string and lists the ports using that zone.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class ms_time_zone
    {
        public ms_time_zone()
        {
            this.port = new HashSet<port>();
        }
    
        public int ms_time_zone_id { get; set; }
        public string time_zone_info_id { get; set; }
    
        public virtual ICollection<port> port { get; set; }
    }
}
