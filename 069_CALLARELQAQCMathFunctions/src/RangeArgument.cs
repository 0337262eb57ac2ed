using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the two limits to be compared for the Range quality test
    /// </summary>
    public class RangeArgument
    {
        /// <summary>
        /// A value passes only within RangeLow..RangeHigh, both ends inclusive; 0..100 accepts 100
        /// and rejects 100.1.
        /// </summary>
        public double RangeLow { get; set; }
        public double RangeHigh { get; set; }

        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }

    }

}
