/*
 * Groups named time-server data points into a series identified by a Guid. Each datum repeats the
 * series name and stores its time span as a double and its timestamp as a string.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.QAQCModel
{
    public class TimeServerSeries
    {
        /// <summary>
        /// The list starts empty, so data can be added right after construction without a null
        /// check.
        /// </summary>
        public TimeServerSeries()
        {
            TimeserverSeriesData = new List<TimeServerSeriesDatum>();
        }
        public Guid ID { get; set; }
        public string SeriesName { get; set; }
        public List<TimeServerSeriesDatum> TimeserverSeriesData { get; set; }
    }

    public class TimeServerSeriesDatum
    {
        public string SeriesName { get; set; }
        public double TimeSpan { get; set; }
        public string Timestamp { get; set; }
    }
}
