/*
 * Samples the free CPU fraction and the available RAM every five seconds. When either falls within
 * the warning margin of its threshold, it raises an alert that may set the shared QAQC.QAQCStopped
 * flag. Each check reads both performance counters in parallel, and each read takes about a
 * second. Alerts are handled on the thread pool: an alarm sets the flag at once, while a warning
 * sets it at most once per ten minutes per resource. A check that raises no alert clears the flag.
 * Start and Stop only toggle the timer; Dispose releases the timer and both counters.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NLog;

namespace CALLAREL.QAQC
{
    public class ResourceManager : IDisposable
    {
        public class ResourceThresholdAlertArgs : EventArgs
        {
            public SystemResource Resource { get; set; }
            public double CurrentValue { get; set; }
            public double Threshold { get; set; }
            /// <summary>
            /// CPU values are the free fraction, so lower is worse; RAM values are free MB. A value
            /// still above the threshold counts as a warning; at or below it is an alarm.
            /// </summary>
            public bool IsWarning
            {
                get
                {
                    if (Resource == SystemResource.CPU)
                        return CurrentValue > Threshold; //more is warning for CPU
                    else if (Resource == SystemResource.RAM)
                        return CurrentValue > Threshold; //more is warning for RAM
                    else
                        return false;
                }
            }

            /// <summary>
            /// CPU values print in percent format; RAM values are cast to int, so 639.9 MB prints
            /// as 639.
            /// </summary>
            public override string ToString()
            {
                switch (Resource)
                {
                    case SystemResource.CPU:
                        if (IsWarning)
                            return string.Format("WARNING: Only {0} of CPU is available, threshold set at {1}", CurrentValue.ToString("P"), Threshold.ToString("P"));
                        else
                            return string.Format("*ALARM*: Only {0} of CPU is available which exceeds threshold of {1}", CurrentValue.ToString("P"), Threshold.ToString("P"));
                    case SystemResource.RAM:
                        if (IsWarning)
                            return string.Format("WARNING: Only {0} MB of RAM is available, threshold set at {1} MB", (int)CurrentValue, (int)Threshold);
                        else
                            return string.Format("*ALARM*: Only {0} MB of RAM is available which exceeds threshold of {1} MB", (int)CurrentValue, (int)Threshold);
                    default:
                        return base.ToString();
                }
            }
        }

        private Logger _logger = LogManager.GetCurrentClassLogger();
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _ramCounter;
        private System.Timers.Timer _checkCurrentLevelsTimer;

        /// <summary>
        /// Defaults alarm below 25% free CPU or 512 MB free RAM. Both are divided by _warningScalar
        /// to get the earlier alert trigger.
        /// </summary>
        private float _cpuThreshold = 0.25f;
        private float _memThreshold = 512f;
        private float _warningScalar = 0.8f;
        private DateTime _lastWarningCPU = DateTime.MinValue;
        private DateTime _lastWarningMEM = DateTime.MinValue;
        private TimeSpan _warnInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// 5000 ms timer period; _warnInterval sets the ten-minute gap between counted warnings for
        /// each resource.
        /// </summary>
        private double _checkInterval = TimeSpan.FromSeconds(5).TotalMilliseconds;

        public enum SystemResource
        {
            CPU,
            RAM
        }

        public float CpuThreshold
        {
            get { return _cpuThreshold; }
            set
            {
                // Both ends are excluded: 0 and 0.99 throw, while 0.5 is accepted.
                if (value <= 0 || value >= 0.99)
                    throw new ArgumentOutOfRangeException("CpuThreshold", value, "CPU Threshold must be between 0 and 0.99");

                _cpuThreshold = value;
            }
        }
        public float MemoryThreshold
        {
            get { return _memThreshold; }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("MemoryThreshold", value, "Memory Threshold must be greater than 0 MB");

                _memThreshold = value;
            }
        }


        public ResourceManager()
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // Mono has no "Memory" counters (it reads 0 MB); its "Mono Memory" category counts bytes.
            _ramCounter = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new PerformanceCounter("Memory", "Available MBytes")
                : new PerformanceCounter("Mono Memory", "Available Physical Memory");

            // AutoReset repeats the check every 5 s once started; Enabled false means nothing runs
            // until Start.
            _checkCurrentLevelsTimer = new System.Timers.Timer() { AutoReset = true, Enabled = false, Interval = _checkInterval };
            _checkCurrentLevelsTimer.Elapsed += OnTimeToCheck;
            QAQC.QAQCStopped = false;
        }

        public void Start()
        {
            _checkCurrentLevelsTimer.Start();
        }
        public void Stop()
        {
            _checkCurrentLevelsTimer.Stop();
        }

        private void OnTimeToCheck(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("Check resources timer raised at {0}", e.SignalTime);
            bool alertRaised = false;

            //start tasks
            Task<float> tCpu = Task.Run(() => getCurrentCpuUsage());
            Task<float> tRam = Task.Run(() => getAvailableRAM());

            Task.WaitAll(tCpu, tRam);

            _logger.Debug("QAQC Resource Monitor - Current Usage Results - CPU: {0}   RAM: {1}", tCpu.Result.ToString("P"), tRam.Result);

            // The trigger is the threshold divided by 0.8. With the defaults, CPU alerts below
            // 0.3125 free and RAM alerts below 640 MB. Example: 70% busy gives 0.30 free, an alert
            // that counts as a warning because 0.30 > 0.25. At 82% busy, 0.18 free is an alarm.
            if ((1 - tCpu.Result) < CpuThreshold / _warningScalar)
            {
                fireThresholdAlert(new ResourceThresholdAlertArgs() { CurrentValue = (1 - tCpu.Result), Resource = SystemResource.CPU, Threshold = CpuThreshold });
                alertRaised = true;
            }

            if (tRam.Result < MemoryThreshold / _warningScalar)
            {
                fireThresholdAlert(new ResourceThresholdAlertArgs() { CurrentValue = tRam.Result, Resource = SystemResource.RAM, Threshold = MemoryThreshold });
                alertRaised = true;
            }

            // Clearing uses only this check's synchronous result, so a single quiet check clears a
            // flag set by earlier alerts.
            if (QAQC.QAQCStopped && !alertRaised)
                QAQC.QAQCStopped = false;
        }

        /// <summary>
        /// The second NextValue, taken a second after the first, gives usage over that interval in
        /// percent, which is divided by 100 to a fraction, e.g. 70 becomes 0.70.
        /// </summary>
        private float getCurrentCpuUsage()
        {
            //must call once (will always be 0.0) second time returns actual value
            _cpuCounter.NextValue();
            Thread.Sleep(1000);//Sleeping for 1 second

            float cpuUsage = _cpuCounter.NextValue();

            return cpuUsage / 100f; // want percentage
        }

        private float getAvailableRAM()
        {
            _ramCounter.NextValue();
            Thread.Sleep(1000);//Sleeping for 1 second

            // The Windows Memory counter already reports MB. The Mono counter reports bytes, so it
            // is divided by 1024*1024, e.g. 1073741824 bytes gives 1024 MB.
            return _ramCounter.CategoryName == "Memory" ? _ramCounter.NextValue() : _ramCounter.NextValue() / (1024 * 1024);
        }



        /// <summary>
        /// Runs on the thread pool so the check is not held up. It does nothing once the timer is
        /// no longer enabled, so an alert from a check that finishes after Stop is dropped.
        /// </summary>
        private void fireThresholdAlert(ResourceThresholdAlertArgs alertArgs)
        {
            Task.Run(() =>
            {
                if (!_checkCurrentLevelsTimer.Enabled)
                    return;

                _logger.Warn(string.Format("System resource threshold alert - {0}", alertArgs.ToString()));

                bool stopQaqc = false;
                if (!alertArgs.IsWarning)
                {
                    stopQaqc = true;
                }
                else
                {
                    switch (alertArgs.Resource)
                    {
                        case SystemResource.CPU:
                            // A warning within ten minutes of the last counted warning for the
                            // same resource leaves the flag untouched.
                            if (alertArgs.IsWarning && DateTime.UtcNow - _lastWarningCPU > _warnInterval)
                            {
                                _lastWarningCPU = DateTime.UtcNow;
                                stopQaqc = true;
                            }
                            break;
                        case SystemResource.RAM:
                            if (alertArgs.IsWarning && DateTime.UtcNow - _lastWarningMEM > _warnInterval)
                            {
                                _lastWarningMEM = DateTime.UtcNow;
                                stopQaqc = true;
                            }
                            break;
                    }
                }

                if (stopQaqc)
                    QAQC.QAQCStopped = true;
            });
        }

        /// <summary>
        /// Each resource is released in its own try/finally, so a failure disposing one is logged,
        /// the field is still nulled, and disposal moves on to the next.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_checkCurrentLevelsTimer != null)
                {
                    _checkCurrentLevelsTimer.Stop();
                    _checkCurrentLevelsTimer.Elapsed -= OnTimeToCheck;
                    _checkCurrentLevelsTimer.Dispose();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing of resource monitor timer.");
            }
            finally
            {
                _checkCurrentLevelsTimer = null;
            }


            // Waits longer than the one-second sleep inside each counter read, giving a check
            // already in progress time to finish with the counters before they are disposed.
            Thread.Sleep(1250);
            try
            {
                if (_cpuCounter != null)
                    _cpuCounter.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error disposing of CPU performance counter.");
            }
            finally
            {
                _cpuCounter = null;
            }


            try
            {
                if (_ramCounter != null)
                    _ramCounter.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error disposing of RAM performance counter.");
            }
            finally
            {
                _ramCounter = null;
            }
        }
    }
}
