using CALLAREL.QAQCModel.Definitions;
using System;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the date and time to be compared for the Timeout quality test
    /// </summary>
    public class TimeoutArgument
    {
        /// <summary>
        /// Configured limit in seconds; TimeoutState overwrites TimeoutLimit from it, so 90 becomes
        /// 00:01:30.
        /// </summary>
        public int TimeoutLimitSeconds { get; set; }

        public TimeSpan TimeoutLimit { get; set; }
        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }

    }

}
