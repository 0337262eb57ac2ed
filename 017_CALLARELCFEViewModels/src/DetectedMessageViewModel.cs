namespace CALLAREL.CFEViewModels
{
    using System;
    using CALLAREL.AutoDetectModel;

    /// <summary>View model that reprents a processed auto-detect message of any type.</summary>
    public class DetectedMessageViewModel
    {
        /// <summary>Gets or sets unique identifier based on the service's generation time.</summary>
        public decimal ID { get; set; }

        /// <summary>Gets or sets the local-computer's Com Port number that received this message.</summary>
        public string ComPort { get; set; }

        /// <summary>Gets or sets unique ID of the SensorInterfaceType for NMEA messages.</summary>
        public int? SentenceLabelID { get; set; }

        /// <summary>Gets or sets the NMEA SentenceLabel for NMEA messages.</summary>
        public string SentenceLabel { get; set; }

        /// <summary>Gets or sets custume display text in place of the message.</summary>
        public string DisplayText { get; set; }

        /// <summary>Gets or sets tThe timestamp that this message was read by the local CFE Server.</summary>
        public DateTime DetectedTimestamp { get; set; }

        /// <summary>Gets or sets the full text of a detected message.</summary>
        public string Message { get; set; }

        /// <summary>Gets or sets message detections type.</summary>
        public DetectedMessageType MessageType { get; set; }

        /// <summary>Gets or sets the string representation of the MessageType of of detected message</summary>
        public string MessageTypeAsString { get; set; }

        /// <summary>Gets or sets unique ID of the SensorInterface the instance is associated with if any.</summary>
        public Guid? SensorInterfaceID { get; set; }

        /// <summary>Gets or Sets timestamp that the message will be ignored until.</summary>
        public DateTime? IgnoreUntil { get; set; }

        /// <summary>Gets or Sets ComPort Number as an integer.</summary>
        public int ComPortNo { get; set; }

        /// <summary>Gets or Sets ParityId.</summary>
        public int ParityID { get; set; }

        /// <summary>Gets or Sets SensorInterfaceModel StopBitsId.</summary>
        public int StopBitsID { get; set; }

        /// <summary>Gets or sets BaudRate.</summary>
        public int BaudRate { get; set; }

        /// <summary>Gets or sets DataBits.</summary>
        public int DataBits { get; set; }

        /// <summary>Gets or sets FlowControlID.</summary>
        public int FlowControlID { get; set; }

        /// <summary>Gets or sets a display string containing the current setting</summary>
        public string SettingsDisplay { get;  set; }
    }
}
