namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CustomAttributes.Validation;

    /// <summary>View model used to process post for device tests.</summary>
    public class DeviceTestViewModel
    {
        /// <summary>Gets or sets the unique key referring to the instance.</summary>
        [Required]
        public Guid PhysicalDeviceTestID { get; set; }

        /// <summary>Gets or sets the date this test was performed.</summary>
        [Required]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:u}")]
        public DateTime TestDate { get; set; }

        /// <summary>Gets or sets who performed a device test.</summary>
        [Required]
        [CriticalStringLength(64, ErrorMessage = "Tester cannot be more than 64 characters.")]
        public string Tester { get; set; }

        /// <summary>Gets or sets the results of a test.</summary>
        [Required]
        [CriticalStringLength(4000, ErrorMessage = "Test Results cannot be more than 4000 characters.")]
        public string TestResults { get; set; }

        /// <summary>Gets or sets the PhysicalDevice that has been tested.</summary>
        [Required]
        public Guid ParentID { get; set; }
    }
}
