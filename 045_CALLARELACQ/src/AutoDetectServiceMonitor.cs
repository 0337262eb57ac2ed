using System;
using System.ServiceProcess;
using System.Timers;
using NLog;

namespace CALLAREL.ACQ
{
    /// <summary>
    /// Instance wrapper over static state: every instance shares one flag, controller and timer, so
    /// creating a second monitor replaces the first one's controller and timer.
    /// </summary>
    public class AutoDetectServiceMonitor : IDisposable
    {
        public static volatile bool IsAutoDetectServiceEnabled = false;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static ServiceController _seviceController;
        private static Timer _timer;

        public AutoDetectServiceMonitor()
        {
            _seviceController = new ServiceController("CALLAREL Sensor Auto-Detector");
            // AutoReset with a 10000 ms interval fires every ten seconds on a thread-pool thread
            // until disabled.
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
            // Status is cached by ServiceController; without Refresh every tick would report the
            // first value read.
            bool serviceStatus;
            try
            {
                _seviceController.Refresh();
                serviceStatus = _seviceController.Status == ServiceControllerStatus.Running;
            }
            catch (NotImplementedException)
            {
                // Mono has no service control manager; the auto-detector's endpoint tells instead.
                serviceStatus = CALLAREL.AutoDetect.WCF.AutoDetectCommandClient.IsServiceRunning();
            }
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
                    // Unhooking before disabling stops a tick already queued from running the
                    // handler after disposal begins.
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
                // Cleared even when stopping throws, so a second Dispose does nothing.
                _timer = null;
            }
        }
        #endregion Disposable Pattern
    }
}
