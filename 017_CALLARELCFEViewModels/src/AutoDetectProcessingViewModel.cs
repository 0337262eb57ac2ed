namespace CALLAREL.CFEViewModels
{
    using System.Collections.Generic;

    /// <summary>View model used to track the processing progress and list of processed auto-detect messages.</summary>
    public class AutoDetectProcessingViewModel
    {
        /// <summary>Gets or sets processed messages.</summary>
        public List<DetectedMessageViewModel> Messages { get; set; }

        /// <summary>Gets or sets the list of ignored interfaces.</summary>
        public List<IgnoredItemViewModel> IgnoredItems { get; set; }
    }
}
