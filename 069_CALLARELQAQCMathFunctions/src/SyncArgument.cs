using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container to describe the string to match at the start of the raw message
    /// </summary>
    public class SyncArgument
    {
        /// <summary>
        /// Character position of the argument in the raw string
        /// </summary>
        public int SyncPosition { get; set; }

        /// <summary>
        /// String ytp evaluate at the specified character position in the raw string
        /// </summary>
        public string SyncString { get; set; }

        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }

    }

}
