/*
 * Rotates MySQL's slow-query log and error log, every 30 days by default, by writing a short
 * script, running it and deleting it. The script moves each current log to a .old name and runs
 * mysqladmin flush-logs so the server reopens its log files. It then puts the old file back if no
 * new one appeared. The constructor checks DefaultCALLARELFolder and the mysqladmin path and works
 * out the data folder. On every run, getBatFileContents and runMaintenance each read the
 * callarelEntities connection again, one for the user name and one for the password.
 */
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Data.Entity.Core.EntityClient;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;


namespace CALLAREL.Scheduler.Models.Tasks
{
    public class MySqlLogMaintTask : BaseScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A relative name, so the script is written to and run from the process's current
        /// directory.
        /// </summary>
        private string _batFileName = "MySqlLogMaint.bat";
        private readonly string _mysqlDataFolder;
        /// <summary>
        /// Read in the field initializer, before the constructor body checks that the file exists.
        /// </summary>
        private readonly string _mysqlAdmin = AppSettingsManager.ReadSetting("Tasks.MySqlLogMaint.MySqlAdmin", @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqladmin.exe");
        /// <summary>
        /// Off Windows the same steps are written as a POSIX shell script and run by /bin/sh.
        /// </summary>
        private static readonly bool _isWindows = Path.DirectorySeparatorChar == '\\';

        public override byte Target => 7;
        /// <summary>
        /// Runs every 30 days at 04:00:00 by default; the Time and Interval settings below replace
        /// these values only when they parse.
        /// </summary>
        public override TimeSpan Interval { get; } = TimeSpan.FromDays(30);
        public override ScheduledTime ScheduledTime { get; } = new ScheduledTime(4);

        public MySqlLogMaintTask(IAppSettingsRepository appSettings) : base("MySqlLogMaint")
        {
            string callarelFolder = appSettings.GetApplicationSetting("DefaultCALLARELFolder");
            // The two checks are independent, so both warnings may be logged and either one sets
            // Error.
            if(string.IsNullOrEmpty(callarelFolder))
            {
                _logger.Warn("MySqlLogMaintTask cannot run because required app setting 'DefaultCALLARELFolder' is missing or empty.");
                State = ScheduledTaskState.Error;
            }

            if(!File.Exists(_mysqlAdmin))
            {
                _logger.Warn("MySqlLogMaintTask cannot run because application mysqladmin was not found."); 
                State = ScheduledTaskState.Error;
            }

            //Read settings to override defaults
            if(AppSettingsManager.TryReadSetting("Tasks.MySqlLogMaint.Time", out string timeString))
                if(ScheduledTime.TryParse(timeString, out ScheduledTime time))
                    ScheduledTime = time;

            if(AppSettingsManager.TryReadSetting("Tasks.MySqlLogMaint.Interval", out string intervalString))
                if(TimeSpan.TryParse(intervalString, out TimeSpan interval))
                    Interval = interval;

            // Reached even in Error. A missing DefaultCALLARELFolder leaves no default folder and
            // the task stays in Error.
            _mysqlDataFolder = AppSettingsManager.ReadSetting("Tasks.MySqlLogMaint.DataFolder", string.IsNullOrEmpty(callarelFolder) ? null : Path.Combine(callarelFolder, @"MySqlData\Data"));
        }

        /// <summary>
        /// createBatFile must run before runMaintenance because the process starts the file it
        /// writes. File.Delete does not throw when the file is absent, so the finally also works if
        /// creating the file failed.
        /// </summary>
        public override void Run_Internal()
        {
            if(State == ScheduledTaskState.Error)
            {
                _logger.Warn("Task " + Name + " invoked but cannot run due to configuration issues. Either app settings are missing or mysqladmin.exe could not be found.");
                return;
            }

            try
            {
                createBatFile();
                runMaintenance();
            }
            finally
            {
                // Deleting the batch file in finally keeps it from lingering after a failure.
                File.Delete(_batFileName);
            }
        }

        //The raw password reaches mysqladmin in MYSQL_PWD (see runMaintenance), never in the batch file.
        //Bat file:
        //    IF EXIST C:\CALLAREL_Data\MySqlData\Data\MACHINE-slow.log.old (del C:\CALLAREL_Data\MySqlData\Data\MACHINE-slow.log.old)
        //    IF EXIST C:\CALLAREL_Data\MySqlData\Data\MACHINE.err.old (del C:\CALLAREL_Data\MySqlData\Data\MACHINE.err.old)
        //    rename C:\CALLAREL_Data\MySqlData\Data\MACHINE-slow.log MACHINE-slow.log.old
        //    rename C:\CALLAREL_Data\MySqlData\Data\MACHINE.err MACHINE.err.old
        //    "C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqladmin.exe" --user=USER flush-logs
        //    IF NOT EXIST C:\CALLAREL_Data\MySqlData\Data\MACHINE-slow.log (rename C:\CALLAREL_Data\MySqlData\Data\MACHINE-slow.log.old MACHINE-slow.log)
        //    IF NOT EXIST C:\CALLAREL_Data\MySqlData\Data\MACHINE.err (rename C:\CALLAREL_Data\MySqlData\Data\MACHINE.err.old MACHINE.err)
        private void createBatFile()
        {
            // File.CreateText overwrites any script left by an earlier run.
            using(StreamWriter sw = File.CreateText(_batFileName))
            {
                sw.WriteLine(getBatFileContents());
            }
        }

        private string getBatFileContents()
        {
            //Get the connection from selected xml file.  Retrieve the user name.
            string connectioNString = ConnectionStringManager.Get("callarelEntities");
            EntityConnectionStringBuilder entities = new EntityConnectionStringBuilder(connectioNString);
            // callarelEntities is an Entity Framework connection string; its
            // ProviderConnectionString holds the MySQL settings, from which only UserID is used
            // here.
            MySqlConnectionStringBuilder connection = new MySqlConnectionStringBuilder(entities.ProviderConnectionString);

            string logOldSlow = Environment.MachineName + "-slow.log.old";
            string logOldErr = Environment.MachineName + ".err.old";

            // Both branches follow the same four steps. They remove any previous .old files, move
            // the current HOST-slow.log and HOST.err to .old and run flush-logs. A .old file is
            // moved back only when the flush did not create a new file under the original name, so
            // a log is never left missing.
            string dir = _mysqlDataFolder + "/", host = Environment.MachineName;
            // The shell branch uses / as the separator and [ -e ] || mv for the restore; rm -f
            // tolerates absent .old files the way IF EXIST does below.
            if(!_isWindows)
                return "rm -f " + dir + logOldSlow + " " + dir + logOldErr + Environment.NewLine
                     + "mv " + dir + host + "-slow.log " + dir + logOldSlow + Environment.NewLine
                     + "mv " + dir + host + ".err " + dir + logOldErr + Environment.NewLine
                     + "\"" + _mysqlAdmin + "\" --user=" + connection.UserID + " flush-logs" + Environment.NewLine
                     + "[ -e " + dir + host + "-slow.log ] || mv " + dir + logOldSlow + " " + dir + host + "-slow.log" + Environment.NewLine
                     + "[ -e " + dir + host + ".err ] || mv " + dir + logOldErr + " " + dir + host + ".err" + Environment.NewLine;

            // cmd's rename takes a bare new name, not a path, so only the source carries the
            // folder.
            return "IF EXIST " + _mysqlDataFolder + "\\" + logOldSlow + " (del " + _mysqlDataFolder + "\\" + logOldSlow + ")" + Environment.NewLine
                 + "IF EXIST " + _mysqlDataFolder + "\\" + logOldErr + " (del " + _mysqlDataFolder + "\\" + logOldErr + ")" + Environment.NewLine
                 + "rename " + _mysqlDataFolder + "\\" + Environment.MachineName + "-slow.log " + logOldSlow + Environment.NewLine
                 + "rename " + _mysqlDataFolder + "\\" + Environment.MachineName + ".err " + logOldErr + Environment.NewLine
                 + "\"" + _mysqlAdmin + "\" --user=" + connection.UserID + " flush-logs" + Environment.NewLine
                 + "IF NOT EXIST " + _mysqlDataFolder + "\\" + Environment.MachineName + "-slow.log (rename " + _mysqlDataFolder + "\\" + logOldSlow + " " + Environment.MachineName + "-slow.log)" + Environment.NewLine
                 + "IF NOT EXIST " + _mysqlDataFolder + "\\" + Environment.MachineName + ".err (rename " + _mysqlDataFolder + "\\" + logOldErr + " " + Environment.MachineName + ".err)" + Environment.NewLine;
        }

        private void runMaintenance()
        {
            // On Windows the script file itself is started; elsewhere /bin/sh gets it as its
            // argument, so no execute permission is needed.
            ProcessStartInfo info = new ProcessStartInfo(_isWindows ? _batFileName : "/bin/sh", _isWindows ? "" : _batFileName)
            {
                RedirectStandardError = true,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                ErrorDialog = false,
                // mysqladmin reads the password from MYSQL_PWD, so it is on no command line and in no file.
                EnvironmentVariables = { ["MYSQL_PWD"] = new MySqlConnectionStringBuilder(new EntityConnectionStringBuilder(ConnectionStringManager.Get("callarelEntities")).ProviderConnectionString).Password }
            };

            _logger.Info("Starting MySql log maintenance...");
            // The environment variable set above is inherited by the script and, through it, by
            // mysqladmin.
            using(Process p = Process.Start(info))
            {
                using(StreamReader errOut = p.StandardError)
                {
                    string message = null;
                    while((message = errOut.ReadLine()) != null)
                    {
                        // Stderr is logged line by line as errors, except lines ending with
                        // mysqladmin's insecure-password warning, which are dropped.
                        if(!message.TrimEnd().EndsWith("[Warning] Using a password on the command line interface can be insecure."))
                            _logger.Error(message);
                    }
                    string errors = errOut.ReadToEnd()?.Trim();
                    if(!string.IsNullOrEmpty(errors))
                        _logger.Error(errOut.ReadToEnd());
                }
                //The mysqladmin command in the .bat file have no valid output.
            }

            _logger.Info("MySql log maintenance complete");
        }
    }
}
