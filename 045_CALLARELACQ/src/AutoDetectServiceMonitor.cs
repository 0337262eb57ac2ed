/*
 * Polls every ten seconds whether the AutoDetect WCF service is running and publishes the answer
 * in a public static volatile flag. The constructor starts the polling timer, and Dispose stops it
 * and clears the static reference.
 */
using System;
using System.Timers;
using NLog;

namespace CALLAREL.ACQ
{
    /// <summary>
    /// Instance wrapper over static state: every instance shares one flag and timer, so creating a
    /// second monitor replaces the first one's timer.
    /// </summary>
    public class AutoDetectServiceMonitor : IDisposable
    {
        /// <summary>
        /// Stays false until the first tick, which comes at least ten seconds after construction.
        /// </summary>
        public static volatile bool IsAutoDetectServiceEnabled = false;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static Timer _timer;

        public AutoDetectServiceMonitor()
        {
            // AutoReset makes Elapsed fire repeatedly on thread-pool threads, which is why the
            // flag is volatile.
            _timer = new Timer()
            {
                AutoReset = true,
                Interval = TimeSpan.FromSeconds(10).TotalMilliseconds
            };
            _timer.Elapsed += OnCheckStatusElapsed;
            _timer.Enabled = true;
        }

        private static void OnCheckStatusElapsed(object source, ElapsedEventArgs e)
        {
            bool serviceStatus = CALLAREL.AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning();
            if (serviceStatus != IsAutoDetectServiceEnabled)
            {
                IsAutoDetectServiceEnabled = serviceStatus;
            }
        }

        #region Disposable Pattern

        /// <inheritdoc />
        public void Dispose()
        {
            try
            {
                if (_timer != null)
                {
                    _timer.Elapsed -= OnCheckStatusElapsed;
                    _timer.Enabled = false;
                    _timer.Dispose();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error stopping AutoDetectServiceMonitor");
            }
            finally
            {
                // This runs in finally, so the field is cleared even if stopping throws, and a
                // repeated Dispose then does nothing.
                _timer = null;
            }
        }
        #endregion Disposable Pattern
    }
}
