/*
 * Schedules and runs daily submissions of the previous UTC day's data to NCEI, and reports their
 * progress to the dissemination hub. A daily timer fires at SubmissionTime, switches itself to a
 * 24-hour interval and calls SendDayToNCEI. That call records a job in the static, day-keyed
 * dictionary and drives it through packaging and transmission, updating the job's state after each
 * stage. A second timer pushes every job requested in the last month to the hub every two seconds.
 * Settings come from both the injected repository and the application config, and manual and timed
 * submissions need SubsystemEnabled_NCEI to read "true".
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataDisseminator.NCEI.Transmitter;
using CALLAREL.WCF.Helpers;
using Timer = System.Timers.Timer;

namespace CALLAREL.DataDisseminator.NCEI
{
    public class NCEIManager : IDisposable
    {
        private static readonly string NCEI_ENABLED_SETTING_KEY = "NCEI.Enabled";
        private static readonly bool DEFAULT_NCEI_ENABLED_SETTING = false;
        /// <summary>
        /// Jobs are keyed by the exact DateTime passed to SendDayToNCEI, with at most one job per
        /// key. The field is static, so every NCEIManager instance reads and writes the same jobs,
        /// and timer threads and callers use it concurrently.
        /// </summary>
        private static ConcurrentDictionary<DateTime, NceiSubmissionJob> _submissionJobs = new ConcurrentDictionary<DateTime, NceiSubmissionJob>();

        private enum ExtractionResult
        {
            Complete,
            Cancelled,
            Error
        }

        private readonly Logger _logger =  LogManager.GetCurrentClassLogger();
       
        private readonly INceiPackager _nceiDataPackager;
        private readonly INceiTransmitter _nceiDataTransmitter;
        private readonly IVesselProfileSyncer _vesselProfileSyncer;
        private readonly IAppSettingsRepository _appSettings;

        private Timer _nceiTimer;

        private Timer _jobNotificationTimer;

        /// <summary>
        /// Time of day in UTC for the daily run. The setter keeps it below one day.
        /// </summary>
        private TimeSpan _submissionTime = TimeSpan.FromHours(1);

        private WcfProxy<NetCdf.WCF.NetCdfCommandClient,NetCdf.Models.WCF.INetCdfCommand> _netcdfProxy;

        /// <summary>
        /// Backing flag for IsEnabled. It starts false, so a false value loaded by LoadConfig is a
        /// no-op that neither persists nor broadcasts.
        /// </summary>
        private bool _isEnabled;

        public TimeSpan SubmissionTime
        {
            get => _submissionTime;
            set
            {
                // A day or more is rejected because the next-run computation below adds at most
                // one day to today's midnight.
                if (value >= TimeSpan.FromDays(1))
                {
                    _logger.Warn($"Cannot set NCEI.SubmissionTime to a value larger than 1 day: {value}.");
                    return;
                }
                
                // The setting is persisted first. If that throws, neither the field nor the timer
                // changes.
                try
                {
                    _appSettings.SetApplicationSetting("NCEI.SubmissionTime", value.ToString());
                }
                catch (Exception)
                {
                    _logger.Warn("Something went wrong updating NCEI.SubmissionTime. Check logs for details.");
                    return;
                }
                _submissionTime = value;
                // The next run is today's time if it is still ahead, otherwise tomorrow's. At
                // 22:30 with 01:00 the interval is 2.5 hours (9,000,000 ms), and at 00:15 it is 45
                // minutes. An exact match rolls to tomorrow, a full day away.
                var now = DateTime.UtcNow;
                var nextTime = now.Date.Add(SubmissionTime);
                if (nextTime > now)
                    _nceiTimer.Interval = (nextTime - now).TotalMilliseconds;
                else
                    _nceiTimer.Interval = (nextTime.AddDays(1) - now).TotalMilliseconds;
                _logger.Info($"NCEI submission time updated. Set to run at {_submissionTime} UTC daily.");
                // Assigning Interval above restarts a running timer's countdown, so the logged
                // value is the real wait. A stopped timer keeps the value until Start.
                if (_nceiTimer.Enabled)
                {
                    _logger.Info($"NCEI submission set to run in {_nceiTimer.Interval} ms.");
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Auto-submission can only change while SubsystemEnabled_NCEI reads "true".
                // Otherwise the request is dropped without a hub broadcast.
                if (!IsSubsystemEnabled())
                {
                    _logger.Warn("Cannot set NCEI subsystem auto-submission when subsystem is disabled");
                    return;
                }


                _logger.Trace($"Setting NCEIManager.IsEnabled. Was {_isEnabled} setting to {value}");
                if (_isEnabled == value)
                    return;
                
                // The config value is written before the field changes, so a failed write leaves
                // both the flag and the timer as they were.
                if (!AppSettingsManager.TryAddUpdateAppSetting(NCEI_ENABLED_SETTING_KEY, value))
                {
                    _logger.Warn($"Unable to update app setting {NCEI_ENABLED_SETTING_KEY} to value {value}");
                    return;
                }
                
                _isEnabled = value;
                _logger.Info("NCEI Submission: " + (_isEnabled ? "enabled" : "disabled"));
                if (IsEnabled)
                {
                    // The interval is recomputed from the current clock so the first firing lands
                    // on the next SubmissionTime.
                    var now = DateTime.UtcNow;
                    var nextTime = now.Date.Add(SubmissionTime);
                    if (nextTime > now)
                        _nceiTimer.Interval = (nextTime - now).TotalMilliseconds;
                    else
                        _nceiTimer.Interval = (nextTime.AddDays(1) - now).TotalMilliseconds;
                    _nceiTimer.Start();
                    _logger.Info($"NCEI submission enabled. Next run in {_nceiTimer.Interval} ms.");
                   
                }
                else
                {
                    _nceiTimer?.Stop();
                    _logger.Info("NCEI submission disabled.");
                }
                // This broadcast happens only after a real change. Enable with a null argument is
                // the path for re-sending an unchanged state.
                Disseminator.DisseminationHub?.SendIsNceiEnabled(IsEnabled);
            }
        }

        public NCEIManager(INceiPackager nceiPackager, INceiTransmitter nceiTransmitter,
            IVesselProfileSyncer vesselProfileSyncer, IAppSettingsRepository appSettings)
        {
            _logger.Trace("Creating NCEIManager");

            _nceiDataPackager = nceiPackager;
            _nceiDataTransmitter = nceiTransmitter;
            _vesselProfileSyncer = vesselProfileSyncer;
            _appSettings = appSettings;
            // The timer is created before LoadConfig because the SubmissionTime and IsEnabled
            // setters that LoadConfig runs set its interval and start it.
            _nceiTimer = new Timer();
            _nceiTimer.Elapsed += NCEITimer_Elapsed;
            _netcdfProxy = new WcfProxy<NetCdf.WCF.NetCdfCommandClient, NetCdf.Models.WCF.INetCdfCommand>(10000);
            LoadConfig();
            // Status pushes start here and run every 2 seconds, whether or not auto-submission is
            // enabled.
            _jobNotificationTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);
            _jobNotificationTimer.Elapsed += JobNotificationTimer_Elapsed;
            _jobNotificationTimer.Start();
        }


        /// <summary>
        /// A null minDate becomes DateTime.MinValue, which returns every job. Only the date parts
        /// are compared. Each match is cloned and the list is built before returning, so the filter
        /// runs once, at call time.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DateInProgress> GetAllJobs(DateTime? minDate)
        {
            minDate = minDate ?? DateTime.MinValue;

            return (from j in _submissionJobs.Values where j.RequestedOn.Date >= minDate.Value.Date select j.Clone()).ToList();
        }


        public void LoadConfig()
        {
            // The time comes from the settings repository. An empty or missing value falls back to
            // "01:00:00", and text that TimeSpan cannot parse falls back to one hour.
            string nceiSetting = _appSettings.GetApplicationSetting("NCEI.SubmissionTime");
            if (string.IsNullOrEmpty(nceiSetting))
                nceiSetting = "01:00:00";
            if (!TimeSpan.TryParse(nceiSetting, out TimeSpan ts))
                ts = TimeSpan.FromHours(1);
            SubmissionTime = ts;
            var isEnabled = DEFAULT_NCEI_ENABLED_SETTING;
            // The enabled flag comes from the application config file, not the repository. A
            // missing key keeps false, and an unparseable value also ends as false because
            // bool.TryParse sets its out argument to false on failure.
            var isEnabledConfigValue = ConfigurationManager.AppSettings[NCEI_ENABLED_SETTING_KEY];
            if (isEnabledConfigValue == null)
            {
                _logger.Warn($"No app setting found with key: {NCEI_ENABLED_SETTING_KEY}!" +
                             $" Using default value: {DEFAULT_NCEI_ENABLED_SETTING}");
            }
            else
            {
                if(!bool.TryParse(isEnabledConfigValue, out isEnabled))
                    _logger.Warn("Could not parse expected boolean value isEnabled from " + isEnabledConfigValue);
            }

            // This goes through the setter, so the subsystem check applies, and a true value is
            // persisted, starts the timer and is broadcast.
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// A null request changes nothing and only re-sends the current state to the hub.
        /// </summary>
        internal void Enable(object sender, bool? enable)
        {
            if (enable.HasValue)
                IsEnabled = enable.Value;
            else
            {
                Disseminator.DisseminationHub?.SendIsNceiEnabled(IsEnabled);
            }
        }

        private void NCEITimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Trace("_nceiTimer elapsed invoking");
            // The first firing uses the offset to SubmissionTime. After it the interval becomes 24
            // hours, so later runs land at the same time each day. This is set before the enabled
            // check so the cadence holds even while submission is disabled.
            if (_nceiTimer.Interval != TimeSpan.FromDays(1).TotalMilliseconds)
                _nceiTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;

            //Send data from the previous day
            DateTime dayToSend = DateTime.UtcNow.Date.AddDays(-1);
            if (!IsEnabled)
            {
                _logger.Info($"NCEI daily submission will not be sent for day" +
                             $" {dayToSend} because NCEI submissions are disabled.");
                return;
            }

            _logger.Info($"NCEI daily submission starting for day: {dayToSend}");
            // The whole submission runs on this timer thread.
            SendDayToNCEI(dayToSend);
        }

        private void JobNotificationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Covers jobs requested on or after the date one month back.
            var jobs = GetAllJobs(DateTime.UtcNow.AddMonths(-1)).ToList();
            Disseminator.DisseminationHub?.SendSubmissionStatusUpdates(jobs);
        }

        public void SendDayToNCEI(DateTime dayToSend)
        {
            if (!IsSubsystemEnabled())
            {
                _logger.Warn("Cannot send submission when subsystem is disabled.");
                return;
            }
            _logger.Trace($"Submitting day {dayToSend} to NCEI");
            var tokenSource = new CancellationTokenSource();
            // A second request for the same day cancels the running job's token and removes its
            // entry before the new one is added.
            if (_submissionJobs.TryGetValue(dayToSend, out NceiSubmissionJob job))
            {
                job.CancelToken.Cancel(); // If there's already a job running for the day we want to stop it.
                _submissionJobs.TryRemove(dayToSend, out NceiSubmissionJob _);
            }
           
            // New jobs start in Extracting at 0 percent, with RequestedOn set to today's UTC date,
            // which is the value GetAllJobs filters on.
            _submissionJobs.TryAdd(dayToSend, new NceiSubmissionJob()
            {
                CancelToken = tokenSource,
                CurrentState = DateInProgress.PackageState.Extracting,
                Date = dayToSend,
                PercentOfStateComplete = 0,
                RequestedOn = DateTime.UtcNow.Date
            });
            // Extraction, packaging and transmission all run synchronously inside this call.
            // Exceptions the later stages don't catch land here and are recorded as an Error with
            // the operation SendDayToNCEI.
            try
            {
                
                ExtractDataForNCEI(dayToSend, tokenSource.Token);
            }
            catch (Exception e)
            {
                _logger.Error(e, "error extracting data for ncei");
                HandleSubmissionError(dayToSend);
            }
            // The vessel profile sync gets the job's token, so cancelling this day's job also
            // cancels the sync.
            _vesselProfileSyncer.SendVesselProfileToShoreAsync(tokenSource.Token);
        }

        /// <summary>
        /// Leads straight into DayExtracted, which does the packaging and transmission.
        /// </summary>
        private void ExtractDataForNCEI(DateTime dayToSend, CancellationToken token)
        {
            _logger.Trace($"Extracting data for day {dayToSend}");
            DayExtracted(dayToSend);
        }

        /// <summary>
        /// This only signals the token. The job stays in the dictionary and becomes Cancelled when
        /// the packager or transmitter reacts to the signal. An unknown day does nothing.
        /// </summary>
        public void CancelActiveSubmission(DateTime dayToCancel)
        {
            if (!IsSubsystemEnabled())
            {
                _logger.Warn("Cannot cancel active submission when subsystem is disabled.");
                return;
            }
            if (_submissionJobs.TryGetValue(dayToCancel, out NceiSubmissionJob job))
                job.CancelToken.Cancel();
        }

        private void DayExtracted(DateTime dayToSend)
        {
            // This is the job SendDayToNCEI just added for this day, and its token is passed to
            // both stages below.
            _submissionJobs.TryGetValue(dayToSend, out NceiSubmissionJob job);
            
            Disseminator.DisseminationHub.SendNceiDayExtracted(dayToSend, true);
            UpdateJobStatus(dayToSend, DateInProgress.PackageState.Packaging, 0);
            string packagePath = null;
            //Package..
            try
            {
                // DayPackaging receives progress updates. A trailing backslash is added so the
                // transmitter is handed a directory path.
                packagePath = _nceiDataPackager.BuildPackage(dayToSend, -1,DayPackaging, job.CancelToken.Token, true);
                if(!packagePath.EndsWith(@"\"))
                    packagePath += @"\";
                UpdateJobStatus(dayToSend, DateInProgress.PackageState.Transferring, 0);
            }
            catch (OperationCanceledException)
            {
                // A cancellation seen by the packager ends the job as Cancelled, without the
                // failure email.
                HandleSubmissionCancellation(dayToSend);
                return;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error building submission package for sending to NCEI");
                HandleSubmissionError(dayToSend);
                return;
            }
            // The switch has no default branch. A result outside these three cases leaves the job
            // in Transferring.
            NceiTransmissionResult result = NceiTransmissionResult.Cancelled;
            // DayTransmitted receives progress updates, and the returned result decides the final
            // state.
            result = _nceiDataTransmitter.Transmit(dayToSend, packagePath, DayTransmitted, job.CancelToken.Token, true);
            switch(result)
            {
                case NceiTransmissionResult.Complete:
                    _logger.Info($"NCEI submission for day {dayToSend} completed successfully!");
                    UpdateJobStatus(dayToSend, DateInProgress.PackageState.Complete, 100);
                    _logger.Warn($"Not submitting SDAT data for {dayToSend} because the " +
                                 $"SDAT site is not configured for it yet. This needs to be fixed prior to production release.");
                    break;
                case NceiTransmissionResult.Cancelled:
                    HandleSubmissionCancellation(dayToSend);
                    break;
                case NceiTransmissionResult.Error:
                    HandleSubmissionError(dayToSend);
                    break;
            }
            
        }

        /// <summary>
        /// CallerMemberName fills operation with the calling method's name, for example
        /// DayExtracted, so the log shows which stage stopped.
        /// </summary>
        private void HandleSubmissionCancellation(DateTime dayToSend, [CallerMemberName] string operation = "")
        {
            _logger.Info($"NCEI submission for {dayToSend} has been cancelled. Operation: {operation}");
            UpdateJobStatus(dayToSend, DateInProgress.PackageState.Cancelled, 0);
        }

        /// <summary>
        /// Besides marking the job as Error, this sends a failure email to the ship through the
        /// shared repository.
        /// </summary>
        private void HandleSubmissionError(DateTime dayToSend, [CallerMemberName] string operation = "")
        {
            _logger.Warn($"NCEI submission for {dayToSend} has errored. Operation: {operation}");
            UpdateJobStatus(dayToSend, DateInProgress.PackageState.Error, 0);
            Disseminator.DisseminationRepo.SendEmailToShip(new CALLARELEmailModel()
            {
                Subject = "NCEI Submission Failure!", 
                Body = "Error submitting " + dayToSend.ToShortDateString() + " to NCEI.  See CALLAREL logs for more information."
            });
        }

        /// <summary>
        /// Progress goes only to the hub, and the job's stored percentage is left unchanged.
        /// </summary>
        private void DayPackaging(DateTime day, int percentPackaged)
        {
            Disseminator.DisseminationHub.SendNceiDayPackagingUpdate(day, percentPackaged);
            
        }
        private void DayTransmitted(DateTime day, int percentTransmitted)
        {
            Disseminator.DisseminationHub.SendNceiDayTransmittingUpdate(day, percentTransmitted);

        }

        /// <summary>
        /// Changes the stored job in place, then calls TryUpdate with that same object as both the
        /// new and the comparison value, which succeeds while the key still holds that object. It
        /// returns false when the day has no job or the entry was swapped out, and in the latter
        /// case the old object has still been changed. A null percentage keeps the previous value.
        /// </summary>
        private bool UpdateJobStatus(DateTime day, DateInProgress.PackageState state, int? percentage = null)
        {
            var successful = false;
            if (_submissionJobs.TryGetValue(day, out NceiSubmissionJob value))
            {
                if (percentage != null)
                    value.PercentOfStateComplete = (int) percentage;
                value.CurrentState = state;
               successful =  _submissionJobs.TryUpdate(day, value, value);
            }

            return successful;
        }

        public bool IsSubsystemEnabled()
        {
            // The comparison is exact and case-sensitive: only "true" enables the subsystem, while
            // "True" or a missing setting counts as disabled.
            return _appSettings.GetApplicationSetting("SubsystemEnabled_NCEI") == "true";
        }

        public void Dispose()
        {
            _logger.Trace("Disposing of NCEIManager...");
            // The flag is cleared directly rather than through IsEnabled, so nothing is persisted
            // or broadcast on shutdown.
            _isEnabled = false;
            //Disposing of ncei timer
            if (_nceiTimer != null)
            {
                // Each resource is released in its own try block so one failure doesn't stop the
                // rest, and the field is nulled either way.
                try
                {
                    _nceiTimer.Stop();
                    _nceiTimer.Elapsed -= NCEITimer_Elapsed;
                    _nceiTimer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of _nceiTimer");
                }
                finally
                {
                    _nceiTimer = null;
                }
            }

            //Disposing of job notification timer
            if (_jobNotificationTimer != null)
            {
                try
                {
                    _jobNotificationTimer.Stop();
                    _jobNotificationTimer.Elapsed -= JobNotificationTimer_Elapsed;
                    _jobNotificationTimer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of _jobNotificationTimer");
                }
                finally
                {
                    _jobNotificationTimer = null;
                }
            }
            // Because the dictionary is static, this cancels jobs started through any NCEIManager.
            // Cancel(false) runs every registered callback even if one throws, collecting the
            // exceptions. The entries stay in the dictionary.
            foreach (var job in _submissionJobs.Values)
                job.CancelToken.Cancel(false);
            if (_netcdfProxy != null)
            {
                try
                {
                    _netcdfProxy.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of _netcdfProxy");
                }
                finally
                {
                    _netcdfProxy = null;
                }
            }
        }
    }
}
