using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;
using RENVARIA.Common.NTP;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the status of the Timesource quality test
    /// </summary>
    public class TimesourceState
    {
        private string _serverIp;
        private DateTime _previousTimeStamp;
        private QualitySeverities _qualitySeverity = QualitySeverities.Normal;
        private List<TimesourceArgument> _arguments = new List<TimesourceArgument>();


        /// <summary>
        /// Class constructor for the Timesource quality test state container
        /// </summary>
        /// <param name="arguments">All the datetime limits that need to be evaluated</param>
        /// <param name="serverIp">IP address of the NTP server</param>
        public TimesourceState(string serverIp, List<TimesourceArgument> arguments)
        {
            _serverIp = serverIp;
            _arguments = arguments;
            foreach (var argument in _arguments)
            {
                // Changes the argument objects in place, reading TimeLapseLimit as minutes.
                argument.TimeDifferenceLimit = new TimeSpan(0, 0, argument.TimeLapseLimit, 0);
            }

            _previousTimeStamp = DateTime.UtcNow;
        }

        public TimesourceState()
        {
        }

        /// <summary>
        /// Returns the current severity state of the Timesource time source quality test
        /// </summary>
        /// <returns></returns>
        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;
        }

        /// <summary>
        /// Returns the result of the severity state check
        /// </summary>
        public bool CheckValue(out TimeSpan timeSpan)
        {
            var returnValue = new object();
            lock (returnValue)
            {
                try
                {
                    // Queries the NTP server on every call. timeSpan is local minus server time,
                    // so a positive value means the local clock is ahead.
                    var current = DateTime.UtcNow;
                    var ntp = new NtpConnection(_serverIp);
                    var remote = ntp.GetUtc();
                    timeSpan = current - remote;
                    _qualitySeverity = QualitySeverities.Normal;

                    foreach (var argument in _arguments)
                    {
                        // A local clock ahead of or behind the server by more than the limit is
                        // rated. The last exceeded argument wins.
                        if (timeSpan.Duration() > argument.TimeDifferenceLimit)
                        {
                            _qualitySeverity = argument.QualitySeverity;
                        }
                    }

                    // True means the query succeeded, not that the severity changed.
                    return true;
                }
                catch (Exception)
                {
                    timeSpan = TimeSpan.Zero;
                    // On any failure the severity keeps its previous value and the reported
                    // difference is zero.
                    return false;
                }
            }
        }
    }
}
