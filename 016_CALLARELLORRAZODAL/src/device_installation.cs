/*
 * Records one installation of a physical device on a sensor interface, with installer, comment and
 * installation date.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class device_installation
    {
        public System.Guid device_installation_id { get; set; }
        public System.Guid sensor_interface_id { get; set; }
        public System.Guid physical_device_id { get; set; }
        public System.DateTime installation_date { get; set; }
        /// <summary>
        /// removal_date is nullable, so a row can exist before any removal is recorded.
        /// </summary>
        public Nullable<System.DateTime> removal_date { get; set; }
        public string installer { get; set; }
        public string comment { get; set; }

        public virtual physical_device physical_device { get; set; }
        public virtual sensor_interface sensor_interface { get; set; }
    }
}
