using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    public class NMEACheckArgument
    {
        /// <summary>
        /// Text that must occur somewhere in the message, matched by ordinal Contains.
        /// </summary>
        public string MessageLabel { get; set; }

        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }
    }
}
