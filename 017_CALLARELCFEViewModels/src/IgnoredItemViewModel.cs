namespace CALLAREL.CFEViewModels
{
    /// <summary>View model repressenting a detected interface that is not bieng processed.</summary>
    public class IgnoredItemViewModel
    {
        /// <summary>Gets or sets Unique identifier based on the service's generation time.</summary>
        public decimal ID { get; set; }

        /// <summary>Gets or sets device type.</summary>
        public string ItemType { get; set; }

        /// <summary>Gets or sets the local-computer's Com Port number that received this message.</summary>
        public int ComPortNo { get; set; }

        /// <summary>Gets or sets unique ID of the SensorInterfaceType for NMEA messages.</summary>
        public int? SentenceLabelID { get; set; }

        /// <summary>Gets or sets generic item name for display.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the text for when to ignore until UI friendly string.</summary>
        public string IgnoreUntil { get; set; }

        /// <summary>Gets or sets gets the last message for display supression.</summary>
        public string LastDetectedMessage { get; set; }

        /// <summary>Gets or sets the raw ignore reason.</summary>
        public string IgnoreReason { get; set; }

        /// <summary>Gets or sets the UI friendly ignore reason description.</summary>
        public string IgnoreReasonDescription { get; set; }

        /// <summary>Gets or sets a value indicating whether the message can be actively placed into a non-ignored status.</summary>
        public bool CanStopIgnoring { get; set; }

        /// <summary>Gets or sets status tooltip information for displaying the ignore status.</summary>
        public string StatusTooltip { get; set; }
    }
}
