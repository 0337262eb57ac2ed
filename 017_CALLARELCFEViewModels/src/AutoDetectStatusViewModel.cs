namespace CALLAREL.CFEViewModels
{
    using System;

    /// <summary>Represents the current auto-detect status for a single COM port.</summary>
    public class AutoDetectStatusViewModel
    {
        /// <summary>Gets or sets the COM port number.</summary>
        public int ComPortNo { get; set; }

        /// <summary>Gets or sets the name of the COM port (i.e. "COM1").</summary>
        public string ComPort { get; set; }

        /// <summary>Gets or sets a value indicating whether teh port is currently being detected.</summary>
        public bool IsDetecting { get; set; }

        /// <summary>Gets or sets the current status.</summary>
        public string Status { get; set; }

        /// <summary>Gets or sets the current status details.</summary>
        public string StatusDetails { get; set; }

        /// <summary>Gets or sets the time the detection was completed.</summary>
        public DateTime? DetectionComplete { get; set; }
    }
}
