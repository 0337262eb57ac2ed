/*
 * Samples this process's CPU load and the machine's available physical memory every 5 s, and
 * raises ThresholdAlert when either comes close to its threshold. Each timer tick reads both
 * counters in parallel, and each reading takes two samples 1 s apart. A value is alerted once it
 * falls below threshold divided by 0.8. It counts as a warning while still above the threshold and
 * as an alarm at or below it. Warnings are raised at most once per 10 minutes per resource; alarms
 * are raised on every tick that finds them. SendResourceIssueNotifications is separate from the
 * timer: it sends a given message through the notification hub and, optionally, the data
 * dissemination hub.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace CALLAREL.ACQ
{
    public class ResourceManager : IDisposable
    {
        #region Enums
        public enum SystemResource
        {
            CPU,
            RAM
        }
        #endregion

        #region events

        /// <summary>
        /// Raised from a thread-pool task started by fireThresholdAlert, not from the timer thread.
        /// </summary>
        public event EventHandler<ResourceThresholdAlertArgs> ThresholdAlert; 

        #endregion

        #region properties
        /// <summary>
        /// The fraction of total CPU that should stay free, compared with 1 minus this process's
        /// usage. The setter accepts only values strictly between 0 and 0.99.
        /// </summary>
        public float CpuThreshold
        {
            get { return _cpuThreshold; }
            set
            {
                if(value <= 0 || value >= .99)
                    throw new ArgumentOutOfRangeException("CpuThreshold", value, "CPU Threshold must be between 0 and 0.99");
                
                _cpuThreshold = value;
            }
        }
        /// <summary>
        /// Compared with available memory in MB. The setter accepts only values strictly between 0
        /// and 0.99; the 512 default is set on the field directly and does not pass through it.
        /// </summary>
        public float MemoryThreshold
        {
            get { return _memThreshold; }
            set
            {
                if(value <= 0 || value >= .99)
                    throw new ArgumentOutOfRangeException("MemoryThreshold", value, "Memory Threshold must be between 0 and 0.99");

                _memThreshold = value;
            }
        } 
        #endregion

        #region nested classes
        public class ResourceThresholdAlertArgs : EventArgs
        {
            #region properties
            public SystemResource Resource { get; set; }
            public double CurrentValue { get; set; }
            /// <summary>
            /// True while the available value is still above the threshold, and false (an alarm)
            /// once it is at or below it. CurrentValue always holds an available amount, not a used
            /// one.
            /// </summary>
            public bool IsWarning
            {
                get
                {
                    switch (Resource)
                    {
                        case SystemResource.CPU:
                            return CurrentValue > Threshold;
                        case SystemResource.RAM:
                            return CurrentValue > Threshold;
                        default:
                            return false;
                    }
                }
                
            }
            public double Threshold { get; set; }
            #endregion

            #region overrides
            // ----- OVERRIDES -----
            public override string ToString()
            {
                // The "P" format shows a fraction as a percentage, so 0.11 is shown as about 11 %.
                // RAM values are truncated to whole MB.
                switch (Resource)
                {
                    case SystemResource.CPU:
                        if(IsWarning)
                            return string.Format("WARNING: Only {0} of CPU is available, threshold set at {1}", CurrentValue.ToString("P"), Threshold.ToString("P"));
                        else
                            return string.Format("*ALARM*: Only {0} of CPU is available which exceeds threshold of {1}", CurrentValue.ToString("P"), Threshold.ToString("P"));
                    
                    case SystemResource.RAM:
                        if(IsWarning)
                            return string.Format("WARNING: Only {0} MB of RAM is available, threshold set at {1} MB", (int)CurrentValue, (int)Threshold);
                        else
                            return string.Format("*ALARM*: Only {0} MB of RAM is available which exceeds threshold of {1} MB", (int)CurrentValue, (int)Threshold);
                    
                    default:
                        return base.ToString();
                }
            } 
            #endregion
        } 
        #endregion

        #region attributes
        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private float _cpuThreshold = .1f; 
        private float _memThreshold = 512f;
        /// <summary>
        /// Widens the alert band: with a CPU threshold of 0.1, alerts start below 0.125 free; with
        /// 512 MB, they start below 640 MB.
        /// </summary>
        private float _warningScalar = .8f;

        /// <summary>
        /// Starting at MinValue means the first warning for each resource is always raised.
        /// </summary>
        private DateTime _lastWarningCPU = DateTime.MinValue;
        private DateTime _lastWarningMEM = DateTime.MinValue;
        private TimeSpan _warnInterval = TimeSpan.FromMinutes(10);

        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _ramCounter;
        private System.Timers.Timer _checkCurrentLevelsTimer;
        private double _checkInterval = TimeSpan.FromSeconds(5).TotalMilliseconds;
        #endregion

        #region constructors
        public ResourceManager()
        {

            // A process "% Processor Time" counter adds up usage across all cores, which is why
            // getCurrentCpuUsage divides by the processor count.
            _cpuCounter = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName);
            // Mono has no "Memory" counters (it reads 0 MB); its "Mono Memory" category counts bytes.
            _ramCounter = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new PerformanceCounter("Memory", "Available MBytes")
                : new PerformanceCounter("Mono Memory", "Available Physical Memory");

            // Created disabled, so no readings are taken until Start. AutoReset repeats the tick
            // every 5 s.
            _checkCurrentLevelsTimer = new System.Timers.Timer()
            {
                AutoReset = true,
                Enabled = false,
                Interval = _checkInterval
            };

            _checkCurrentLevelsTimer.Elapsed += OnTimeToCheck;
        } 
        #endregion

        #region methods
        // ----- PUBLIC -----
        public void Start()
        {
            _checkCurrentLevelsTimer.Start();
        }

        public void Stop()
        {
            _checkCurrentLevelsTimer.Stop();
        }
        #endregion

        #region methods
        // ----- PRIVATE/INTERNAL -----
        private void OnTimeToCheck(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("Check resources timer raised at {0}", e.SignalTime);

            // Both readings sleep 1 s, so running them in parallel keeps a tick at about one
            // second rather than two.
            var cpuTask = Task.Run(() => getCurrentCpuUsage());
            var ramTask = Task.Run(() => getAvailableRAM());

            Task.WaitAll(cpuTask, ramTask);

            _logger.Debug("ACQ Resource Monitor - Current Usage Results - CPU: {0}   RAM: {1}", cpuTask.Result.ToString("P"), ramTask.Result);

            // Example: usage 0.9 leaves 0.1 free, which is below 0.1/0.8 = 0.125. The alert is
            // raised, and since 0.1 is not above the threshold it is an alarm. At 0.11 free it
            // would be a warning.
            if (1f - cpuTask.Result < CpuThreshold/_warningScalar)
                fireThresholdAlert(new ResourceThresholdAlertArgs() { CurrentValue = 1 - cpuTask.Result, Resource = SystemResource.CPU, Threshold = CpuThreshold });
            // Example: 600 MB free is below 640 MB and above 512 MB, so a warning is raised; 400
            // MB would be an alarm.
            if (ramTask.Result < MemoryThreshold/_warningScalar)
                fireThresholdAlert(new ResourceThresholdAlertArgs() { CurrentValue = ramTask.Result, Resource = SystemResource.RAM, Threshold = MemoryThreshold });
        }

        private float getCurrentCpuUsage()
        {
            //first call is always zero according to online resources that recommend doing it this way
            //get the current cpu usage by calling these twice with a little delay in there seems to be the most consistent 
            //way to get a proper reading
            _cpuCounter.NextValue();
            Thread.Sleep(1000);
            // Example: a reading of 200 on 4 cores gives 200 / 4 / 100 = 0.5, meaning half of
            // total CPU is in use.
            return (_cpuCounter.NextValue() / Environment.ProcessorCount) / 100f;
        }
        private float getAvailableRAM()
        {
            //first call is always zero according to online resources that recommend doing it this way
            //get the current available bytes by calling these twice with a little delay in there seems to be the most consistent 
            //way to get a proper reading
            _ramCounter.NextValue();
            Thread.Sleep(1000);
            // The Windows "Memory" counter already reports MB. Otherwise the value is in bytes, so
            // 2,147,483,648 bytes becomes 2048 MB.
            return _ramCounter.CategoryName == "Memory" ? _ramCounter.NextValue() : _ramCounter.NextValue() / (1024 * 1024);
        }

        private void fireThresholdAlert(ResourceThresholdAlertArgs alertArgs)
        {
            Task.Run(() =>
                {
                    // An alert that was queued after Stop, or after Dispose began, is dropped
                    // here.
                    if (!_checkCurrentLevelsTimer.Enabled)
                        return;

                    _logger.Warn(string.Format("System resource threshold alert - {0}", alertArgs.ToString()));

                    // check if a warning or alarm event
                    bool fireEventNeeded = false;
                    // Alarms bypass the 10-minute interval and are raised each time.
                    if (!alertArgs.IsWarning)
                        fireEventNeeded = true;

                    // if warning key off the warning interval set above
                    else
                    {
                        switch (alertArgs.Resource)
                        {
                            case SystemResource.CPU:
                                // The warning time is recorded only when an event is about to be
                                // raised, so suppressed warnings do not extend the wait.
                                if (alertArgs.IsWarning && DateTime.UtcNow - _lastWarningCPU > _warnInterval)
                                {
                                    _lastWarningCPU = DateTime.UtcNow;
                                    fireEventNeeded = true;
                                }
                                break;

                            case SystemResource.RAM:
                                if (alertArgs.IsWarning && DateTime.UtcNow - _lastWarningMEM > _warnInterval)
                                {
                                    _lastWarningMEM = DateTime.UtcNow;
                                    fireEventNeeded = true;
                                }
                                break;
                        }
                    }

                    //only raise the event if warning/alarm interval requirement are met
                    if (fireEventNeeded && ThresholdAlert != null)
                        ThresholdAlert(this, alertArgs);
                }
                );
        }

        #endregion

        #region asynchronous methods
        /// <summary>
        /// Each hub connection is opened for this one message and disposed afterwards. A failed
        /// connection is logged instead of thrown, and any other exception is caught and logged
        /// below. The hub base URL comes from the ACQ.HubBaseUrl app setting.
        /// </summary>
        public async Task SendResourceIssueNotifications(string issue, bool emailShip = false)
        {
            try
            {
                // create the signalR client connection to allow for sending notification
                string subject = "CALLAREL Server - Limited Resources Alert!";
                using (var notificationProvider = new DataManager.Client.Provider.NotificationProvider("ACQ.ResourceManager", System.Configuration.ConfigurationManager.AppSettings["ACQ.HubBaseUrl"], "NotificationHub"))
                {
                    await notificationProvider.Connect().ContinueWith(async (task) =>
                    {
                        if (task.IsFaulted)
                        {
                            _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Notification Hub.");
                        }
                        else
                        {
                            _logger.Trace("Connected to Notification Hub and sending resource issue alert email.");
                            await notificationProvider.SendNewNotificationAsync(subject, issue, CALLAREL.NotificationModel.NotificationDisplayStyle.AUDIO);
                        }
                    });
                }
                // The dissemination hub is used only when emailShip is true, after the
                // notification step.
                if (emailShip)
                {
                    using (var ddEmailProvider = new DataManager.Client.Provider.DataDisseminationProvider("ACQ.ResourceManager", System.Configuration.ConfigurationManager.AppSettings["ACQ.HubBaseUrl"], "DataDisseminationHub"))
                    {
                        await ddEmailProvider.Connect().ContinueWith(async (task) =>
                        {
                            if (task.IsFaulted)
                            {
                                _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                            }
                            else
                            {
                                _logger.Trace("Connected to Data Dissemination Hub and sending resource issue alert email.");
                                await ddEmailProvider.SendEmailToShip(subject, issue);
                            }
                        });
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error sending limited resource alerts to users!");
            }
        }
        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            try
            {
                if (_checkCurrentLevelsTimer != null)
                {
                    // The timer is stopped and unhooked before anything else, so no new tick
                    // starts while the counters are being disposed.
                    _checkCurrentLevelsTimer.Stop();
                    _checkCurrentLevelsTimer.Elapsed -= OnTimeToCheck;
                    _checkCurrentLevelsTimer.Dispose();
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error disposing of resource monitor timer.");
            }
            finally
            {
                _checkCurrentLevelsTimer = null;
            }

            // Gives a tick already in progress, whose readings each sleep 1 s, time to finish
            // before the counters it reads are disposed.
            Thread.Sleep(TimeSpan.FromMilliseconds(1250));

            try
            {
                // Each counter is disposed in its own try block, so a failure on one is logged and
                // the other is still disposed. The field is cleared either way.
                if (_cpuCounter != null)
                {
                    _cpuCounter.Dispose();
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error disposing of CPU performance counter.");
            }
            finally
            {
                _cpuCounter = null;
            }

            try
            {
                if (_ramCounter != null)
                {
                    _ramCounter.Dispose();
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error disposing of RAM performance counter.");
            }
            finally
            {
                _ramCounter = null;
            }
        }
        #endregion

    }
}
