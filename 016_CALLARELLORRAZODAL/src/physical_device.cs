/*
 * Describes one device on a ship. It holds type, manufacturer and model ids, each paired with an
 * other_ text field, plus a serial number, an optional location, a measurement reference system,
 * an x/y/z position, and flags for calibration and external use. Virtual properties link the
 * device to its ship, its lookups, images, calibrations, tests, installations and other devices of
 * the same class. The constructor fills each collection with an empty HashSet, while single
 * references such as ship, model or location start null.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class physical_device
    {
        public physical_device()
        {
            this.device_image = new HashSet<device_image>();
            this.physical_device_calibration = new HashSet<physical_device_calibration>();
            // physical_device1 and physical_device2 both refer back to physical_device itself, one
            // as a set and one as a single reference, so a device can be related to other devices.
            this.physical_device1 = new HashSet<physical_device>();
            this.physical_device_test = new HashSet<physical_device_test>();
            this.device_installation = new HashSet<device_installation>();
        }
    
        public System.Guid physical_device_id { get; set; }
        public int ship_id { get; set; }
        public string display_name { get; set; }
        public int physical_device_type_id { get; set; }
        public string other_physical_device_type { get; set; }
        public int manufacturer_id { get; set; }
        public string other_manufacturer { get; set; }
        public int model_id { get; set; }
        public string other_model { get; set; }
        public string serial_no { get; set; }
        public Nullable<int> location_id { get; set; }
        public Nullable<System.Guid> parent_physical_device_id { get; set; }
        /// <summary>
        /// A short, so display_order holds values from -32768 to 32767.
        /// </summary>
        public short display_order { get; set; }
        public bool is_no_calibration { get; set; }
        public Nullable<int> meas_ref_system_id { get; set; }
        /// <summary>
        /// Each coordinate is nullable on its own, so a device can have x_location set while
        /// y_location and z_location stay null.
        /// </summary>
        public Nullable<double> x_location { get; set; }
        public Nullable<double> y_location { get; set; }
        public Nullable<double> z_location { get; set; }
        public string cd_number { get; set; }
        public bool is_external { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
        public Nullable<System.Guid> time_source_device_id { get; set; }
        public virtual ICollection<device_image> device_image { get; set; }
        public virtual location location { get; set; }
        public virtual manufacturer manufacturer { get; set; }
        public virtual meas_ref_system meas_ref_system { get; set; }
        public virtual model model { get; set; }
        public virtual ICollection<physical_device_calibration> physical_device_calibration { get; set; }
        public virtual ICollection<physical_device> physical_device1 { get; set; }
        public virtual physical_device physical_device2 { get; set; }
        public virtual ICollection<physical_device_test> physical_device_test { get; set; }
        public virtual time_server time_server { get; set; }
        public virtual physical_device_type physical_device_type { get; set; }
        public virtual ship ship { get; set; }
        public virtual ICollection<device_installation> device_installation { get; set; }
    }
}
