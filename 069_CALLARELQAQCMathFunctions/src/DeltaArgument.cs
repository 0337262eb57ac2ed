using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the two limits to be compared for the Delta quality test
    /// </summary>
    public class DeltaArgument
    {
        /// <summary>
        /// The absolute change between successive values must lie within DeltaLow..DeltaHigh, both
        /// ends inclusive.
        /// </summary>
        public double DeltaLow { get; set; }
        public double DeltaHigh { get; set; }

        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }

    }

}
