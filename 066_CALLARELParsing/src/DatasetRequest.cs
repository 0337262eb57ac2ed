using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Data.Entity;

namespace CALLAREL.Parsing
{
    /// <summary>
    /// Requested window of data: StartTime is included and EndTime is excluded, so back-to-back
    /// requests never overlap.
    /// </summary>
    public class DatasetRequest
    {
        /// <summary>
        /// Inclusive
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Exclusive
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 0 for the readings themselves, else the BoxDuration of the quartile boxes (1 one minute,
        /// 2 ten minutes, 3 thirty minutes, 4 hour, 5 day, 6 week, 7 month).
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Sources whose readings are wanted for the window.
        /// </summary>
        public SourceId[] FieldIds { get; set; }
    }
}
