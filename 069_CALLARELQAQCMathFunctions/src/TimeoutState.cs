using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;
using NLog;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the status of the Timeout quality test
    /// </summary>
    public class TimeoutState
    {
        private DateTime _lastReceivedMessage;
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
        private TimeSpan _timeoutLimit;
        private QualitySeverities _qualitySeverity;

        /// <summary>
        /// Instructs how to rate the quality of the measurement
        /// </summary>
        private List<TimeoutArgument> _arguments = new List<TimeoutArgument>();

        public TimeSpan TimeoutLimit
        {
            get => _timeoutLimit;
            set => _timeoutLimit = value;
        }

        /// <summary>
        /// Class constructor for the Timeout quality test state container
        /// </summary>
        /// <param name="arguments">All the timeout limits that need to be evaluated</param>
        public TimeoutState(List<TimeoutArgument> arguments)
        {
            // The argument objects are changed in place, with TimeoutLimit recomputed from
            // TimeoutLimitSeconds.
            _arguments = arguments;
            foreach (var argument in _arguments)
            {
                argument.TimeoutLimit = new TimeSpan(0, 0, 0, argument.TimeoutLimitSeconds);
            }

            // Starting the clock here lets a channel that never sends a message still time out.
            _lastReceivedMessage = DateTime.UtcNow;
        }

        public TimeoutState()
        {
        }

        /// <summary>
        /// Returns the current severity state of the Timeout time source quality test
        /// </summary>
        /// <returns></returns>
        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;
        }

        /// <summary>
        /// Returns the result of the severity state check
        /// </summary>
        /// <param name="value">Time Stamp</param>
        /// <param name="isMessage">Refreshes the last received message with the current time stamp</param>
        public bool CheckValue(DateTime value, bool isMessage)
        {
            var returnValue = new object();
            lock (returnValue)
            {
                var oldSeverity = _qualitySeverity;

                TimeSpan timePassed;

                if (isMessage)
                {
                    // The last-received time is the local receive time, not the message time
                    // stamp.
                    _lastReceivedMessage = DateTime.UtcNow;
                    _qualitySeverity = QualitySeverities.Normal;
                    timePassed = _lastReceivedMessage.Subtract(value);

                    foreach (var argument in _arguments)
                    {
                        // A message stamped older than a limit is rated Information, not the
                        // argument's own severity, and the first exceeded limit returns at once.
                        if (timePassed > argument.TimeoutLimit)
                        {
                            _qualitySeverity = QualitySeverities.Warning;
                            return _qualitySeverity != oldSeverity;
                        }
                    }
                    return _qualitySeverity != oldSeverity;
                }
                else
                {
                    // Between messages, value is the check time: last message at 12:00:00 and a
                    // check at 12:00:45 exceed a 30-second limit. The last exceeded argument wins,
                    // and only a message resets to Acceptable.
                    timePassed = value.Subtract(_lastReceivedMessage);

                    foreach (var argument in _arguments)
                    {
                        if (timePassed > argument.TimeoutLimit)
                        {
                            _qualitySeverity = argument.QualitySeverity;
                        }
                    }

                    return _qualitySeverity != oldSeverity;
                }
            }
        }
    }
}
