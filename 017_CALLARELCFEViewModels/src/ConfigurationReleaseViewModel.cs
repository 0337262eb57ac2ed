namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CustomAttributes.Validation;

    /// <summary>
    /// Provides basic information about a XmlConfigurationRelease.
    /// </summary>
    public class ConfigurationReleaseViewModel
    {
        /// <summary>Gets or sets primary key to the XmlConfigurationRelease table.</summary>
        public Guid XmlReleaseID { get; set; }

        /// <summary>Gets or sets timestamp of release.</summary>
        public DateTime ReleaseTimestamp { get; set; }

        /// <summary>Gets or sets user that performed the release.</summary>
        public string ReleasedByUser { get; set; }

        /// <summary>Gets or sets description of the release.</summary>
        public string ReleaseDescription { get; set; }
    }
}
