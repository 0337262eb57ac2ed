using System;
using System.Diagnostics;
using System.Timers;
using NLog;
using CALLAREL.DataManagerModel;
using CALLAREL.QAQCModel.Messages;

namespace CALLAREL.QAQC
{
    public class DataMonitor
    {
        private CALLAREL.DataManagerModel.IDataManager DataManager { get; set; }

        /// <summary>
        /// Timer that is responsible for regular status checks, warning messages, etc
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// _lock is used to prevent rare overlap-conditions when there are timestamps that 
        /// occur within 1 second of one another.
        /// </summary>
        private object _lock = new object();

        private Stopwatch _stopwatch = Stopwatch.StartNew();

        private bool _isBuffering = false;
        private readonly InputManager _inputManager;

        //always have a minimum buffer time of 1 minute, no matter what
        private const int MaxWaitBuffer_ms = 60000;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DataMonitor(IDataManager dataManager, InputManager inputManager)
        {
            Logger.Debug("Initializing QAQC DataMonitor");
            DataManager = dataManager;

            _inputManager = inputManager;

            Logger.Debug("Initialized QAQC DataMonitor. Starting timers.");
            _timer = new Timer();
            _timer.Elapsed += TimerElapsed;
            _timer.Enabled = true;
            _timer.Interval = 5000;	//5 seconds
            _timer.Start();
            _stopwatch.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 5 seconds. Both success and failure restart the
        /// stopwatch and re-enable the timer, so an exception never stops the monitor.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock(_lock)
            {
                _stopwatch.Stop();
                // Disabling the timer stops further Elapsed events while CheckTimeouts runs, and
                // the lock serializes any event that was already queued. Without both, a slow pass
                // could overlap the next tick.
                _timer.Enabled = false;

                try
                {
                    //Do our routine periodic checks here
                    //QAQC aggregate messages may need updating, based on date buffers
                    CheckTimeouts();

                    _stopwatch.Reset();
                    _stopwatch.Start();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex,"QAQC Error");
                    _stopwatch.Reset();
                    _stopwatch.Start();
                }

                //processing complete, allow new timer events to fire
                _timer.Enabled = true;
            }
        }

        private void CheckTimeouts()
        {
            // A null collection is skipped and treated as having no pending messages.
            if (_inputManager.QualityMessages != null)
            {
                foreach (QualityMessage message in _inputManager.QualityMessages)
                {
                    // The time is read per message, so each timeout check uses the current UTC
                    // time rather than one snapshot taken at the start of the loop.
                    var now = DateTime.UtcNow;
                    message.CheckTimeout(now);
                }
            }
        }
    }
}
