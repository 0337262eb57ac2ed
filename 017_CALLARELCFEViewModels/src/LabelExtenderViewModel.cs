namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// A reference that indicates a certain value in a specified field that can be expected when an NMEA message with a given SentenceLabel is read.
    /// </summary>
    public class LabelExtenderViewModel
    {
        /// <summary>Gets or sets primary key field</summary>
        [Required]
        public Guid LabelExtenderID { get; set; }

        /// <summary>Gets or sets a field position that this extender applies to, or 0 for SentenceLabel.</summary>
        [Required]
        public short FieldPosition { get; set; }

        /// <summary>Gets or sets the string value that would be present in the specified field given an NMEA message with this SentenceLabel.</summary>
        [Required]
        public string ExpectedValue { get; set; }

        /// <summary>Gets or sets SensorInterfaceTypeID : required</summary>
        [Required]
        public Guid ParentID { get; set; }
    }
}
