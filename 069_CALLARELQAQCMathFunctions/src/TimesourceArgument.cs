using CALLAREL.QAQCModel.Definitions;
using System;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the two limits to be compared for the Timesource quality test
    /// </summary>
    public class TimesourceArgument
    {
        /// <summary>
        /// Limit in minutes; TimesourceState turns it into TimeDifferenceLimit, so 5 becomes
        /// 00:05:00.
        /// </summary>
        public int TimeLapseLimit { get; set; }
        public TimeSpan TimeDifferenceLimit { get; set; }
        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        public QualitySeverities QualitySeverity { get; set; }

    }

}
