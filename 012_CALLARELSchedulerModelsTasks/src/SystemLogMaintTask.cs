using NLog;
using System;
using System.IO;

using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LogRepositories;

namespace CALLAREL.Scheduler.Models.Tasks
{
    /// <summary>
    /// Deletes database log rows older than _daysToKeepDB days and log files older than
    /// _daysToKeepFile days by the date in the file name.
    /// </summary>
    public class SystemLogMaintTask : BaseScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly LogRepository _logRepo;
        private readonly string _logsFolder;
        private readonly int _daysToKeepFile = 14;
        private readonly int _daysToKeepDB = 5;

        public override byte Target => 7;
        public override TimeSpan Interval { get; } = TimeSpan.FromDays(1);
        public override ScheduledTime ScheduledTime { get; } = new ScheduledTime(5);

        public SystemLogMaintTask(IAppSettingsRepository appSettingsRepo, LogRepository logRepo) : base("SystemLogMaint")
        {
            //Get the callarel data folder.  We will add the backup folder below.
            string callarelFolder = appSettingsRepo.GetApplicationSetting("DefaultCALLARELFolder");
            if(string.IsNullOrEmpty(callarelFolder))
            {
                _logger.Warn("SystemLogMaintTask cannot run because required app setting 'DefaultCALLARELFolder' is missing or empty.");
                State = ScheduledTaskState.Error;
            }

            //Read settings to override defaults
            if(AppSettingsManager.TryReadSetting("Tasks.SystemLogMaint.Time", out string timeString))
                if(ScheduledTime.TryParse(timeString, out ScheduledTime time))
                    ScheduledTime = time;

            if(AppSettingsManager.TryReadSetting("Tasks.SystemLogMaint.Interval", out string intervalString))
                if(TimeSpan.TryParse(intervalString, out TimeSpan interval))
                    Interval = interval;

            if(AppSettingsManager.TryReadSetting("Tasks.SystemLogMaint.File.DaysToKeep", out string daysFileString))
                if(Int32.TryParse(daysFileString, out int daysFile))
                    _daysToKeepFile = daysFile;

            if(AppSettingsManager.TryReadSetting("Tasks.SystemLogMaint.DB.DaysToKeep", out string daysDbString))
                if(Int32.TryParse(daysDbString, out int daysDb))
                    _daysToKeepDB = daysDb;

            // Reached even when DefaultCALLARELFolder is missing. The logs folder is then left
            // null and the task stays in the Error state.
            _logsFolder = string.IsNullOrEmpty(callarelFolder) ? null : Path.Combine(callarelFolder, "Logs");
            _logRepo = logRepo;
        }

        /// <summary>
        /// For now just clear out logs in db and files on a schedule.  Eventually I ficture we
        /// will add the ability to synchronize failed messages to the alert system for maintenance.
        /// But not tonight.  For now there is a button on the log page to reprocess first 500 all
        /// failed messages, option to clear log message.
        /// </summary>
        public override void Run_Internal()
        {
            if(State == ScheduledTaskState.Error)
            {
                _logger.Warn("Task " + Name + " invoked but cannot run due to configuration issues.  App settings may be missing.");
                return;
            }

            //Database
            _logger.Info(string.Format("Task {0} deleting system log records in the database older than {1} days.", this.Name, _daysToKeepDB));
            _logRepo.DeleteLogs(_daysToKeepDB);

            //Files
            _logger.Info(string.Format("Task {0} deleting system log files older than {1} days.", this.Name, _daysToKeepFile));
            cleanupFileLogs(_daysToKeepFile);
        }


        /// <summary>
        /// Clean up actual log files synchronously..  Should look into sharing code.  This method is also in the data management project.
        /// The database management is in the log repository.  Hmm... I'll look into some ideas here soon. 
        /// </summary>
        private void cleanupFileLogs(int daysToKeep)
        {
            DirectoryInfo directory = new DirectoryInfo(_logsFolder);
            // The UTC date is compared with file dates that are parsed as local. A file dated
            // exactly on deleteDate is kept. For example, keeping 14 days on 03/20 deletes files
            // dated 03/05 and earlier.
            DateTime deleteDate = DateTime.UtcNow.Date.AddDays(daysToKeep * -1);
            foreach(var file in directory.GetFiles())
            {
                //Look for the embedded date and convert it to a date -- Hmm... I'm sure there is a cleaner way to get this done.
                DateTime? fileDate = parseDate(file.Name);
                if(fileDate.HasValue && fileDate.Value < deleteDate)
                    file.Delete();
            }
        }

        private DateTime? parseDate(string fileName)
        {
            try
            {
                // Takes the 10 characters just before the last dot, such as "2024-03-05" in
                // "app.2024-03-05.log". A short name or a name with no dot gives a negative index,
                // and the catch turns that into null.
                string yyyyMMdd = fileName.Substring(fileName.LastIndexOf(".") - 10, 10);
                DateTime date;
                // Parsed with the current culture, so the accepted date order depends on the
                // machine locale.
                if(DateTime.TryParse(yyyyMMdd, out date))
                    return date;
            }
            catch
            { }
            return null;
        }
    }
}
