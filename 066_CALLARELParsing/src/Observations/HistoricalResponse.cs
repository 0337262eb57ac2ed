/*
 * Plain holders pairing a base URL with a code; the subscribed variant also records when data last
 * arrived, stored in UTC.
 */
using System;

namespace CALLAREL.Parsing.Observations
{
    public class HistoricalResponse
    {
        public string BaseUrl { get; set; }
        public string Code { get; set; }
    }

    public class SubscribedHistoricalResponse : HistoricalResponse
    {
        DateTime _lastDataReceived;

        public DateTime LastDataReceived
        {
            get
            {
                return _lastDataReceived;
            }
            set
            {
                // ToUniversalTime treats Local and Unspecified values as local time; Utc values
                // stay as they are.
                _lastDataReceived = value.ToUniversalTime();
            }
        }
    }

}
