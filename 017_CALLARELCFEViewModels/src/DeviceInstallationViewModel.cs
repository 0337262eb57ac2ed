namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CustomAttributes.Validation;

    /// <summary>View model used to post information about a DeviceInstallation instance.</summary>
    public class DeviceInstallationViewModel
    {
        /// <summary>Gets or sets the unique key referring to a physical device installation.</summary>
        [Required]
        public Guid DeviceInstallationID { get; set; }

        /// <summary>Gets or sets the installed physical device.</summary>
        [Required]
        public ConfigModelPickerViewModel InstalledModel { get; set; }

        /// <summary>Gets or sets the date the device was installed on the vessel.</summary>
        [Required]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:yyyy-MM-ddTHH:mm:ss.fffZ}")]
        public DateTime InstallationDate { get; set; }

        /// <summary>Gets or sets the date the device was removed from the vessel</summary>
        [GreaterThanOrEqualTo("InstallationDate", ErrorMessage = "Removal date must be later than or equal to Installation date.")]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:yyyy-MM-ddTHH:mm:ss.fffZ}")]
        public DateTime? RemovalDate { get; set; }

        /// <summary>Gets or sets name(s) of who installed the device onto the boat</summary>
        [CriticalStringLength(64, ErrorMessage = "Installer cannot be more than 64 characters.")]
        public string Installer { get; set; }

        /// <summary>Gets or sets free-form comments about installing the device</summary>
        [CriticalStringLength(2000, ErrorMessage = "Comment cannot be more than 2000 characters.")]
        public string Comment { get; set; }

        /// <summary>Gets or sets the parent of the device installation. </summary>
        [Required]
        public Guid ParentID { get; set; }
    }
}
