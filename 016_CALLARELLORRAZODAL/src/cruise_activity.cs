/*
 * Logs one cruise activity for a ship at a port and time, typed by cruise_activity_type and
 * optionally tied to a user geographic point.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class cruise_activity
    {
        public System.Guid cruise_activity_id { get; set; }
        public int ship_id { get; set; }
        public int cruise_activity_type_id { get; set; }
        public System.DateTime timestamp { get; set; }
        /// <summary>
        /// user_geographic_point_id is nullable while port_id is not, so every activity carries a
        /// port id but may lack a point.
        /// </summary>
        public Nullable<System.Guid> user_geographic_point_id { get; set; }
        public int port_id { get; set; }

        public virtual cruise_activity_type cruise_activity_type { get; set; }
        public virtual port port { get; set; }
        public virtual ship ship { get; set; }
        public virtual user_geographic_point user_geographic_point { get; set; }
    }
}
