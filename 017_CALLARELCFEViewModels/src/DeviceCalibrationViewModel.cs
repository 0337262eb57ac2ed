namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CustomAttributes.Validation;

    /// <summary>View model used to process post for a DeviceCalibration.</summary>
    public class DeviceCalibrationViewModel
    {
        /// <summary>Gets or sets the unique key of the device calibration.</summary>
        [Required]
        public Guid DeviceCalibrationID { get; set; }

        /// <summary>Gets or sets timestamp of the calibration.</summary>
        [Required]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:u}")]
        public DateTime CalibrationDate { get; set; }

        /// <summary>Gets or sets notes about the calibration</summary>
        [CriticalStringLength(256, ErrorMessage = "Notes cannot be more than 256 characters.")]
        public string Notes { get; set; }

        /// <summary>Gets or sets primary key to the device which this calibration refers to.</summary>
        [Required]
        public Guid ParentID { get; set; }

        /// <summary>Gets or sets file data for the file associated with the model.</summary>
        public CalibrationFileViewModel CalibrationFile { get; set; }
    }
}
