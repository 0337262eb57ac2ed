/*
 * Names one kind of cruise activity and collects the activities of that kind, starting with an
 * empty set so activities can be added at once.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class cruise_activity_type
    {
        public cruise_activity_type()
        {
            this.cruise_activity = new HashSet<cruise_activity>();
        }

        public int cruise_activity_type_id { get; set; }
        public string cruise_activity_type_name { get; set; }
        public string cruise_activity_type_desc { get; set; }
        public virtual ICollection<cruise_activity> cruise_activity { get; set; }
    }
}
