/*
 * Schedules a daily TSG submission of the previous UTC day through the shared dissemination
 * repository. The first timer firing waits until SubmissionTime, and later ones come every 24
 * hours. LoadConfig runs from the constructor after the timer is created and applies the stored
 * run time and the TSG.Enabled config flag through the property setters. Unlike the SAMOS and NCEI
 * managers, IsEnabled changes the state and the timer before it persists, so a failed write is
 * only logged.
 */
using NLog;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.TemplateRespositories;
using System;
using System.Configuration;
using Timer = System.Timers.Timer;

namespace CALLAREL.DataDisseminator.TSG
{
    public class TSGManager : IDisposable
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private Timer _tsgTimer;

        /// <summary>
        /// The default run time is 04:00 UTC, and LoadConfig replaces it.
        /// </summary>
        private TimeSpan _submissionTime = TimeSpan.FromHours(4);

        private bool _isEnabled;
        private readonly IAppSettingsRepository _appSettings;

        public TimeSpan SubmissionTime
        {
            get => _submissionTime;
            set
            {
                // A day or more is rejected because the next run is at most one day past today's
                // midnight.
                if (value >= TimeSpan.FromDays(1))
                {
                    _logger.Warn($"Cannot set TSG.SubmissionTime to a value larger than 1 day: {value}.");
                    return;
                }

                // The setting is persisted first. If that throws, the field and the timer keep
                // their old values.
                try
                {
                    _appSettings.SetApplicationSetting("TSG.SubmissionTime", value.ToString());
                }
                catch (Exception)
                {
                    _logger.Warn("Something went wrong updating TSG.SubmissionTime. Check logs for details.");
                    return;
                }
                _submissionTime = value;
                // Time until the next run: today's submission time if it is still ahead, else
                // tomorrow's. For example, at 22:00 with a 04:00 submission time this gives 6 hours,
                // and at 03:00 it gives 1 hour.
                var now = DateTime.UtcNow;
                var nextTime = now.Date.Add(_submissionTime);
                _tsgTimer.Interval = ((nextTime > now ? nextTime : nextTime.AddDays(1)) - now).TotalMilliseconds;
                _logger.Info($"TSG submission time updated. Set to run at {_submissionTime} UTC daily.");
                // Assigning Interval restarts a running timer's countdown, while a stopped timer
                // waits for Start.
                if (_tsgTimer.Enabled)
                {
                    _logger.Info($"TSG submission set to run in {_tsgTimer.Interval} ms.");
                }
            }
        }


        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Requests are dropped, with no broadcast, unless SubsystemEnabled_TSG is exactly
                // "true".
                if (!IsSubsystemEnabled())
                {
                    _logger.Warn("Cannot set TSG subsystem auto-submission value when subsystem is disabled");
                    return;
                }

                // The field starts false, so a false value at startup changes nothing and
                // broadcasts nothing.
                if (_isEnabled == value)
                    return;
                _isEnabled = value;
                _logger.Info("TSG Submission: " + (_isEnabled ? "enabled" : "disabled"));
                if (IsEnabled)
                {
                    var now = DateTime.UtcNow;
                    var nextTime = now.Date.Add(SubmissionTime);
                    _tsgTimer.Interval = ((nextTime > now ? nextTime : nextTime.AddDays(1)) - now).TotalMilliseconds;
                    _tsgTimer.Start();
                    _logger.Info($"TSG submission enabled. Next run in {_tsgTimer.Interval} ms.");
                    
                }
                else
                {
                    _tsgTimer?.Stop();
                    _logger.Info("TSG submission disabled.");
                }

                // The setting is persisted after the change is applied. A failed write leaves the
                // in-memory state and the timer changed, and only logs a warning.
                if (!AppSettingsManager.TryAddUpdateAppSetting("TSG.Enabled", value))
                    _logger.Warn($"Unable to update app setting TSG.Enabled to value {value}");

                Disseminator.DisseminationHub?.SendIsTsgEnabled(IsEnabled);
            }
        }

        public TSGManager(IAppSettingsRepository appSettings)
        {
            _appSettings = appSettings;
            // The timer is created before LoadConfig because both setters that LoadConfig runs use
            // it.
            _tsgTimer = new Timer();
            _tsgTimer.Elapsed += _tsgTimer_Elapsed;
            LoadConfig();
        }


        public void LoadConfig()
        {
            string tsgSetting = _appSettings.GetApplicationSetting("TSG.SubmissionTime");
            if (string.IsNullOrEmpty(tsgSetting))
                tsgSetting = "04:00:00";
            // An empty setting uses "04:00:00", and unparseable text falls back to four hours.
            if (!TimeSpan.TryParse(tsgSetting, out TimeSpan ts))
                ts = TimeSpan.FromHours(4);
            SubmissionTime = ts;
            // Convert.ToBoolean turns a missing key (null) into false and accepts "true" or
            // "false" in any case. Any other text throws FormatException, which escapes the
            // constructor.
            IsEnabled = Convert.ToBoolean(ConfigurationManager.AppSettings["TSG.Enabled"]);
        }

        internal void Enable(object sender, bool? enable)
        {
            // A null request changes nothing and only re-sends the current state.
            if (enable.HasValue)
                IsEnabled = enable.Value;
            else
            {
                Disseminator.DisseminationHub?.SendIsTsgEnabled(IsEnabled);
            }
        }

        private void _tsgTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The interval switches to 24 hours after the first firing, before the enabled check,
            // so the daily time holds while submission is disabled. A disabled run returns without
            // logging.
            if (_tsgTimer.Interval != TimeSpan.FromDays(1).TotalMilliseconds)
                _tsgTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;
            if (!IsEnabled)
                return;

            //Send data from the previous day
            DateTime dayToSend = DateTime.UtcNow.AddSeconds(10).Date.AddDays(-1);
            // dayToSend adds 10 seconds before taking the date, so a firing a few seconds early
            // still counts as the new day. The call runs synchronously on the timer thread.
            Disseminator.DisseminationRepo.SendDayToTSG(dayToSend);
        }

        public bool IsSubsystemEnabled()
        {
            return _appSettings.GetApplicationSetting("SubsystemEnabled_TSG") == "true";
        }

        public void Dispose()
        {
            // Stops, unsubscribes and disposes the timer, nulling it even if that throws.
            // _isEnabled is left as it was.
            if(_tsgTimer != null)
            {
                try
                {
                    _tsgTimer.Stop();
                    _tsgTimer.Elapsed -= _tsgTimer_Elapsed;
                    _tsgTimer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of TSG timer");
                }
                finally
                {
                    _tsgTimer = null;
                }
            }
        }

    }
}
