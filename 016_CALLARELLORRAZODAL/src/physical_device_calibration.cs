namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class physical_device_calibration
    {
        /// <summary>
        /// One calibration event for one device, optionally with an attached file.
        /// </summary>
        public System.Guid device_calibration_id { get; set; }
        public System.Guid physical_device_id { get; set; }
        public System.DateTime calibration_date { get; set; }
        /// <summary>
        /// Null means no calibration file is attached, so callarel_file stays unset.
        /// </summary>
        public Nullable<System.Guid> calibration_file_id { get; set; }
        public string notes { get; set; }
    
        public virtual physical_device physical_device { get; set; }
        public virtual callarel_file callarel_file { get; set; }
    }
}
