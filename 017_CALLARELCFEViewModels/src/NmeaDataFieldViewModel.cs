namespace CALLAREL.CFEViewModels
{
    /// <summary>Model representing a NMEA message field.</summary>
    public class NmeaDataFieldViewModel
    {
        /// <summary>Gets or sets a value indicating whether this message should be defined for custom configurations.</summary>
        public bool IncludeInMessageDef { get; set; }

        /// <summary>Gets or sets the position of this field in a message.</summary>
        public int DataFieldPosition { get; set; }

        /// <summary>Gets or sets a human readable name of the datafield.</summary>
        public string DisplayName { get; set; }

        /// <summary>Gets or sets the data field category for classifying logged data.</summary>
        public string Category { get; set; }

        /// <summary>Gets or sets the measurement units for a single data value from a device.</summary>
        public string Units { get; set; }
    }
}
