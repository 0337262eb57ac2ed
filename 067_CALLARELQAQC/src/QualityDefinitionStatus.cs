/*
 * Tracks one quality definition's severity and can run a countdown that, when it expires, calls
 * the supplied update callback once with the last observation given. StartTimer restarts the
 * countdown and StopTimer cancels it.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC
{
    public class QualityDefinitionStatus
    {
        private Func<QualityMessageObservation, Task<bool>> _updateMessageStatus;
        private readonly Timer _timer = new Timer();
        private QualityMessageObservation _observation;

        public QualityDefinitionStatus(Func<QualityMessageObservation, Task<bool>> updateMessageStatus)
        {
            Severity = QualitySeverities.Initialized;
            _updateMessageStatus = updateMessageStatus;
        }

        /// <summary>
        /// timerElapsed is in seconds, e.g. 30 becomes 30000 ms. With zero or less, no Elapsed
        /// handler is attached, so StartTimer never triggers the callback.
        /// </summary>
        public QualityDefinitionStatus(int timerElapsed, Func<QualityMessageObservation, Task<bool>> updateMessageStatus)
        {
            Severity = QualitySeverities.Initialized;
            _updateMessageStatus = updateMessageStatus;

            if (timerElapsed > 0)
            {
                _timer.Elapsed += TimerElapsed;
                _timer.Enabled = false;
                _timer.Interval = timerElapsed * 1000;
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping here makes the auto-resetting timer fire only once per StartTimer; the
            // returned task is neither awaited nor checked.
            _timer.Stop();
#pragma warning disable 4014
            _updateMessageStatus(_observation);
#pragma warning restore 4014
        }

        /// <summary>
        /// Stop followed by Start resets the countdown, so calls spaced closer than the interval
        /// keep postponing the callback.
        /// </summary>
        public void StartTimer(QualityMessageObservation observation)
        {
            _observation = observation;
            _timer.Stop();
            _timer.Start();
        }

        public void StopTimer()
        {
            _observation = null;
            _timer.Stop();
        }

        public Guid QualityDefinitionId { get; set; }
        public QualitySeverities Severity { get; set; }
    }
}
