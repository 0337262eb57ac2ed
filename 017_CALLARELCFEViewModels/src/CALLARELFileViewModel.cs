namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CFEModel.Models;

    /// <summary>View model that represents the file associated with a DeviceCallibration.</summary>
    public class CallarelFileViewModel
    {
        /// <summary>Initializes a new instance of the <see cref="CallarelFileViewModel" /> class. </summary>
        public CallarelFileViewModel()
        {
            // Defaults stand for a placeholder with no data: FileSize stays 0, so IsEmpty is true
            // until real data is assigned.
            this.FileName = "No file";
            this.FileStore = CallarelFileStore.None;
            // An empty string rather than null keeps IsVesselFile false until a vessel file type
            // is set.
            this.VesselFileTypeString = string.Empty;
        }
        
        /// <summary>Gets or sets the primary key to the file.</summary>
        [Required]
        public Guid CallarelFileID { get; set; }

        /// <summary>Gets or sets file name.</summary>
        [Required]
        public string FileName { get; set; }

        /// <summary>Gets or sets size in bytes.</summary>
        [Required]
        public int FileSize { get; set; }

        /// <summary>Gets or sets 40-charater SHA-1 hash of the file.</summary>
        public string Sha1Hash { get; set; }

        /// <summary>Gets or sets  indicates where the file is stored in the file system.</summary>
        [Required]
        public CallarelFileStore FileStore { get; set; }

        /// <summary>Gets or sets a value indicating whether the file is image-only.</summary>
        public bool IsImageOnly { get; set; }

        /// <summary>Gets or sets a value indicating whether the owner is a CallarelModel</summary>
        public bool OwnerIsConfigModel { get; set; }

        /// <summary>Gets or sets the owner ID.</summary>
        public Guid OwnerID { get; set; }

        /// <summary>Gets or sets the property of the model that owns this file.</summary>
        public FileProperty OwnerFileProperty { get; set; }

        /// <summary>Gets a value indicating whether the file is empty, indicating only a default file entry was created, not data.</summary>
        public bool IsEmpty => this.FileSize == 0;

        /// <summary>Gets or sets the string idication the type of commissioning information this file holds if any.</summary>
        public string VesselFileTypeString { get; set; }

        /// <summary>Gets a value indicating whether calculates its value by evaluating whether a VesselFileType is not empty.</summary>
        public bool IsVesselFile
        {
            get
            {
                // Any non-empty type string, even whitespace, marks the file as a vessel file.
                return !string.IsNullOrEmpty(this.VesselFileTypeString);
            }
        }
    }
}
