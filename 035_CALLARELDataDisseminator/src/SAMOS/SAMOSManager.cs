/*
 * Runs a daily timer that hands the previous UTC day to the shared dissemination repository for
 * SAMOS submission, and keeps the hub informed of whether auto-submission is on. The constructor
 * creates the timer and then calls LoadConfig. LoadConfig reads the run time from the settings
 * repository and the enabled flag from the application config, and applies both through the
 * property setters. Those setters persist each change before applying it, and IsEnabled only
 * accepts changes while SubsystemEnabled_SAMOS reads "true".
 */
using System;
using System.Configuration;
using NLog;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationRepositories;
using Timer = System.Timers.Timer;

namespace CALLAREL.DataDisseminator.SAMOS
{
    public class SAMOSManager : IDisposable
    {
        private static readonly string SAMOS_ENABLED_SETTING_KEY = "SAMOS.Enabled";
        private static readonly bool DEFAULT_SAMOS_ENABLED_SETTING = false;
        
        private readonly Logger _logger =  LogManager.GetCurrentClassLogger();
        private Timer _samosTimer;
        
        /// <summary>
        /// The default run time is 00:05 UTC, and LoadConfig replaces it.
        /// </summary>
        private TimeSpan _submissionTime = TimeSpan.FromMinutes(5);

        private bool _isEnabled;
        private readonly IAppSettingsRepository _appSettings;

        public TimeSpan SubmissionTime
        {
            get => _submissionTime;
            set
            {
                // A day or more is rejected because the next-run computation adds at most one day
                // to today's midnight.
                if (value >= TimeSpan.FromDays(1))
                {
                    _logger.Warn($"Cannot set SAMOS.SubmissionTime to a value larger than 1 day: {value}.");
                    return;
                }

                // The setting is persisted first. If that throws, the field and the timer keep
                // their old values.
                try
                {
                    _appSettings.SetApplicationSetting("SAMOS.SubmissionTime", value.ToString());
                }
                catch (Exception)
                {
                    _logger.Warn("Something went wrong updating SAMOS.SubmissionTime. Check logs for details.");
                    return;
                }
                _submissionTime = value;
                // Time until the next run: today's submission time if it is still ahead, else
                // tomorrow's. For example, at 23:00 with a 00:05 submission time this gives 65
                // minutes, and at 00:01 it gives 4 minutes.
                var now = DateTime.UtcNow;
                var nextTime = now.Date.Add(_submissionTime);
                _samosTimer.Interval = ((nextTime > now ? nextTime : nextTime.AddDays(1)) - now).TotalMilliseconds;
                _logger.Info($"SAMOS submission time updated. Set to run at {_submissionTime} UTC daily.");
                // Assigning Interval restarts a running timer's countdown, while a stopped timer
                // waits for Start.
                if (_samosTimer.Enabled)
                {
                    _logger.Info($"SAMOS submission set to run in {_samosTimer.Interval} ms.");
                }
            }
        }


        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Requests are dropped, without a hub broadcast, while SubsystemEnabled_SAMOS is
                // not exactly "true".
                if (!IsSubsystemEnabled())
                {
                    _logger.Warn("Cannot set SAMOS subsystem auto-submission value when subsystem is disabled");
                    return;
                }

                _logger.Trace($"Setting SAMOSManager.IsEnabled. Was {_isEnabled} setting to {value}");
                // The field starts false, so loading false at startup neither persists nor
                // broadcasts.
                if (_isEnabled == value)
                    return;

                // The config value is written before the field changes. On failure the flag and
                // the timer stay as they were.
                if (!AppSettingsManager.TryAddUpdateAppSetting(SAMOS_ENABLED_SETTING_KEY, value))
                {
                    _logger.Warn($"Unable to update app setting {SAMOS_ENABLED_SETTING_KEY} to value {value}");
                    return;
                }

                _isEnabled = value;
                _logger.Info("SAMOS Submission: " + (_isEnabled ? "enabled" : "disabled"));
                if (IsEnabled)
                {
                    // The interval is recomputed from the current clock so the first firing lands
                    // on the next SubmissionTime.
                    var now = DateTime.UtcNow;
                    var nextTime = now.Date.Add(SubmissionTime);
                    _samosTimer.Interval = ((nextTime > now ? nextTime : nextTime.AddDays(1)) - now).TotalMilliseconds;
                    _samosTimer.Start();
                    _logger.Info($"SAMOS submission enabled. Next run in {_samosTimer.Interval} ms.");

                }
                else
                {
                    _samosTimer?.Stop();
                    _logger.Info("SAMOS submission disabled.");
                }

                Disseminator.DisseminationHub?.SendIsSamosEnabled(IsEnabled);
            }
        }

        
        public SAMOSManager(IAppSettingsRepository appSettings)
        {
            _logger.Trace("Creating SAMOSManager");
           
            _appSettings = appSettings;
            // The timer is created before LoadConfig because both setters that LoadConfig runs use
            // it.
            _samosTimer = new Timer();
            _samosTimer.Elapsed += SAMOSTimer_Elapsed;
            LoadConfig();
        }


        public void LoadConfig()
        {
            string samosSetting = _appSettings.GetApplicationSetting("SAMOS.SubmissionTime");
            if (string.IsNullOrEmpty(samosSetting))
                samosSetting = "00:05:00";
            // An empty setting uses "00:05:00", and unparseable text falls back to five minutes.
            if (!TimeSpan.TryParse(samosSetting, out TimeSpan ts))
                ts = TimeSpan.FromMinutes(5);
            SubmissionTime = ts;
            var isEnabled = DEFAULT_SAMOS_ENABLED_SETTING;
            // A missing key keeps false, and a failed bool.TryParse also leaves false.
            var isEnabledConfigValue = ConfigurationManager.AppSettings[SAMOS_ENABLED_SETTING_KEY];
            if (isEnabledConfigValue == null)
            {
                _logger.Warn($"No app setting found with key: {SAMOS_ENABLED_SETTING_KEY}!" +
                             $" Using default value: {DEFAULT_SAMOS_ENABLED_SETTING}");
            }
            else
            {
                if(!bool.TryParse(isEnabledConfigValue, out isEnabled))
                    _logger.Warn("Could not parse expected boolean value isEnabled from " + isEnabledConfigValue);
            }

            IsEnabled = isEnabled;
        }

        internal void Enable(object sender, bool? enable)
        {
            // A null request changes nothing and only re-sends the current state.
            if (enable.HasValue)
                IsEnabled = enable.Value;
            else
            {
                Disseminator.DisseminationHub?.SendIsSamosEnabled(IsEnabled);
            }
        }

        private void SAMOSTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Trace("_samosTimer elapsed invoking");
            // After the first firing the interval becomes 24 hours. It is set before the enabled
            // check so the daily cadence holds while submission is disabled.
            if (_samosTimer.Interval != TimeSpan.FromDays(1).TotalMilliseconds)
                _samosTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;

            //Send data from the previous day
            DateTime dayToSend = DateTime.UtcNow.AddSeconds(10).Date.AddDays(-1);
            // dayToSend adds 10 seconds before taking the date, which absorbs an early firing. A
            // timer meant for 00:00 that fires at 23:59:55 still lands on the new day, so the day
            // just ending is sent. At 00:05:00 the result is simply yesterday.
            if (!IsEnabled)
            {
                _logger.Info($"SAMOS daily submission will not be sent for day" +
                             $" {dayToSend} becuase SAMOS submissions are disabled.");
                return;
            }

            _logger.Info($"SAMOS daily submission starting for day: {dayToSend}");
            // The submission runs synchronously on the timer thread.
            Disseminator.DisseminationRepo.SendDayToSAMOS(dayToSend);
        }

        public bool IsSubsystemEnabled()
        {
            // The match is exact and case-sensitive on "true".
            return _appSettings.GetApplicationSetting("SubsystemEnabled_SAMOS") == "true";
        }

        public void Dispose()
        {
            // The flag is cleared directly, so nothing is persisted or broadcast. The timer is
            // then stopped, unsubscribed and disposed, and nulled even if that throws.
            _isEnabled = false;
            if (_samosTimer != null)
            {
                try
                {
                    _samosTimer.Stop();
                    _samosTimer.Elapsed -= SAMOSTimer_Elapsed;
                    _samosTimer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of SAMOS timer");
                }
                finally
                {
                    _samosTimer = null;
                }
            }
        }

    }
}
