using System;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;
using RENVARIA.Common.NTP;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Quality test functions
    /// </summary>
    public abstract class QAQCFunctions
    {
        /// <summary>
        /// Returns the latest of defaultTime and the stamps, or defaultTime when none are given.
        /// Example: default 10:00, stamps 09:00 and 10:05 give 10:05.
        /// </summary>
        protected DateTime GetTimeStamp(DateTime defaultTime, params DateTime[] timeStamps)
        {
            // Preload with the default time
            var timeStamp = defaultTime;

            foreach (var time in timeStamps)
            {
                // Select the latest time stamp
                if (time > timeStamp) timeStamp = time;
            }
            return timeStamp;
        }
    }
}
