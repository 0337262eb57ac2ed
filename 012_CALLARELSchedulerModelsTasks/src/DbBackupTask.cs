/*
 * Backs up the MySQL database behind the callarelEntities connection into a dated zip and can
 * mirror the backup folder to another location. Run_Internal first deletes backup files dated
 * seven or more days back. dump then writes two mysqldump files plus optional support files into a
 * temporary dated folder, zips that folder into the backup folder and removes it, and sync copies
 * the backup folder to the configured output. The constructor reads the schedule, the folders and
 * the connection once, while the dump and sync programs are read from settings on each run. An
 * exception thrown by dump escapes Run_Internal to BaseScheduledTask.Run, which logs it, so sync
 * is skipped for that run.
 */
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public class DbBackupTask : BaseScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Folder that holds the dated zips; it is null when DefaultCALLARELFolder is missing.
        /// </summary>
        private readonly string _backupFolder;
        /// <summary>
        /// MySQL settings taken from the provider part of the callarelEntities connection string;
        /// Server, Database, UserID and Password feed both dumps.
        /// </summary>
        private readonly MySqlConnectionStringBuilder _connection;
        /// <summary>
        /// Mirror destination; null means sync is skipped.
        /// </summary>
        private readonly string _targetOutput;
        private readonly string _callarelFolder;


        public override byte Target => 5;
        /// <summary>
        /// Runs daily at 02:00:00 by default; the constructor can replace both values from the
        /// Tasks.Backup.Time and Tasks.Backup.Interval settings.
        /// </summary>
        public override ScheduledTime ScheduledTime { get; } = new ScheduledTime(2);
        public override TimeSpan Interval { get; } = TimeSpan.FromDays(1);

        /// <summary>
        /// A setting replaces a default only when it parses. "03:30:00" moves the run to 03:30,
        /// while "3:30" has two parts, fails ScheduledTime.TryParse and leaves 02:00:00.
        /// </summary>
        public DbBackupTask(IAppSettingsRepository appSettings) : base("Backup")
        {
            //Read settings overriding class defaults
            if(AppSettingsManager.TryReadSetting("Tasks.Backup.Time", out string timeString))
                if(ScheduledTime.TryParse(timeString, out ScheduledTime time))
                    ScheduledTime = time;

            // TimeSpan text such as "12:00:00" gives twelve hours, and "2.00:00:00" gives two
            // days.
            if(AppSettingsManager.TryReadSetting("Tasks.Backup.Interval", out string intervalString))
                if(TimeSpan.TryParse(intervalString, out TimeSpan interval))
                    Interval = interval;

            _callarelFolder = appSettings.GetApplicationSetting("DefaultCALLARELFolder");
            // The default Backup\db is relative, so Path.Combine places it under the
            // DefaultCALLARELFolder.
            string backupFolder = AppSettingsManager.ReadSetting("BackupFolder", "Backup\\db");
            // A missing DefaultCALLARELFolder leaves the task in Error instead of failing to construct.
            if(string.IsNullOrEmpty(_callarelFolder))
            {
                _logger.Warn("DbBackupTask cannot run because required app setting 'DefaultCALLARELFolder' is missing or empty.");
                State = ScheduledTaskState.Error;
            }
            else
            {
                _backupFolder = Path.Combine(_callarelFolder, backupFolder);
                // Creating the folder here means clearOldBackups and dump can assume it exists.
                if(!Directory.Exists(_backupFolder))
                    Directory.CreateDirectory(_backupFolder);
            }

            //Read connection
            string connectioNString = ConnectionStringManager.Get("callarelEntities");
            EntityConnectionStringBuilder entities = new EntityConnectionStringBuilder(connectioNString);
            // callarelEntities is an Entity Framework connection string; its
            // ProviderConnectionString is the plain MySQL one that this builder parses.
            _connection = new MySqlConnectionStringBuilder(entities.ProviderConnectionString);

            //Read target folder for mirroring
            if(!AppSettingsManager.TryReadSetting("Tasks.Backup.Output", out _targetOutput))
            {
                _logger.Warn("DbBackupTask does not have an app setting for 'Tasks.Backup.Output'. This means it will only dump and not perform the sync.");
                // Set explicitly so Run_Internal sees null whatever the failed read left in the
                // out value.
                _targetOutput = null;
            }
        }

        /// <summary>
        /// Old files are cleared before today's zip is created, so after a normal run the folder
        /// holds the zips of the last seven days, today included.
        /// </summary>
        public override void Run_Internal()
        {
            //must have app settings file location for the sync to work.
            if(State == ScheduledTaskState.Error)
            {
                _logger.Warn("Task " + Name + " invoked but cannot run due to configuration issues. Likely app setting 'Tasks.Backup.Output' is missing or empty");
                return;
            }

            //1. Back up database
            clearOldBackups();
            dump();

            //2. Synchronize to storage
            if(_targetOutput != null)
                sync();
        }

        /// <summary>
        /// Only top-level files starting with backup_ are considered. The temporary dated folder
        /// used by dump has no such prefix and is never touched here.
        /// </summary>
        private void clearOldBackups()
        {
            _logger.Info("Clearing DB backups older than one week old...");

            try
            {
                DirectoryInfo folder = new DirectoryInfo(_backupFolder);
                FileInfo[] files = folder.GetFiles("backup_*", SearchOption.TopDirectoryOnly);
                // Example: on a run on day D, oneWeekAgo is midnight of D-7, so a zip named for
                // D-7 (parsed as midnight) is deleted and one named for D-6 is kept.
                DateTime oneWeekAgo = DateTime.Now.Date.AddDays(-7);  
                foreach(FileInfo file in files)
                {
                    DateTime backupDate;
                    // Characters 7 to 16 follow the 7-character backup_ prefix and hold the
                    // MM_dd_yyyy date of a zip written by dump. A name that does not parse is left
                    // alone. A name shorter than 17 characters makes Substring throw, which the
                    // catch below logs and which ends the pass over the remaining files.
                    if(DateTime.TryParseExact(file.Name.Substring(7, 10), 
                                                "MM_dd_yyyy", CultureInfo.InvariantCulture, 
                                                DateTimeStyles.None, out backupDate))
                    {
                        if(oneWeekAgo >= backupDate)
                        {
                            file.Delete();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error deleting database backups older than one week.");
            }            
        }

        private void createTextFile(string fileName, string contents)
        {
            using(StreamWriter sw = File.CreateText(fileName))
            {
                sw.WriteLine(contents);
            }
        }

        //Note:  Okay to overwrite file.  Should not impact any other app, no separation of concerns for this file needed.
        private void createDefaultsFile(string fileName, string userName, string pwd)
        {
            // Writes the [client] option group that --defaults-extra-file points mysqldump at,
            // with both values wrapped in single quotes.
            string contents = "[client]" + Environment.NewLine
                            + "user='" + userName + "'" + Environment.NewLine
                            + "password='" + pwd + "'" + Environment.NewLine;
            createTextFile(fileName, contents);
        }

        private void dump()
        {
            // A relative name, so the file lands in the current directory. The child process
            // inherits that directory because no WorkingDirectory is set, so --defaults-extra-file
            // finds the file.
            const string defaultsFile = "mysqldump.ini";
            string today = DateTime.Now.ToString("MM_dd_yyyy");
            // Temporary folder named MM_dd_yyyy inside the backup folder. Everything that goes
            // into the zip is gathered here, and the folder is deleted in the finally.
            string backupFolder = Path.Combine(_backupFolder, today);

            _logger.Info("Dumping the database and creating a database backup zip file for " + today);
            try
            {
                createDefaultsFile(defaultsFile, _connection.UserID, _connection.Password);  //Avoids password on the command line.

                // Off Windows, Tasks.Backup.DumpApp names the platform's mysqldump.
                string dumpApp = AppSettingsManager.ReadSetting("Tasks.Backup.DumpApp", "C:\\Program Files\\MySQL\\MySQL Server 8.0\\bin\\mysqldump.exe");

                if(!Directory.Exists(backupFolder))
                    Directory.CreateDirectory(backupFolder);

                /* Dump while ignoring table data.  Struture only. Why?  Hmmm... A lot of logging.  We'll see
                   what the needs are in the future.  For now this is clean and shrink to size. */
                List<string> logTables = new List<string>
                {
                    "message",
                    "app_error_log",
                    "app_log"
                };

                //1st create a backup in which we ignore selected tables.

                /* Backup for structure plus data */
                string backup1FileName = $"backup_{today}_1_with_data.sql";
                string backup1File = Path.Combine(backupFolder, backup1FileName);
                // The first dump covers the whole database with routines and events in one
                // consistent transaction, skipping the three log tables listed above.
                string backup1Dump = "--defaults-extra-file=" + defaultsFile + " --single-transaction -h" + _connection.Server
                               + " --databases " + _connection.Database
                               + " --no-tablespaces"
                               + " --routines"
                               + " --events"
                               + " --result-file=\"" + backup1File + "\"";

                foreach(string table in logTables)
                {
                    // Each ignored table must be qualified with the database name, for example
                    // --ignore-table=db.app_log.
                    backup1Dump = backup1Dump + " --ignore-table=" + _connection.Database + "." + table;
                }

                performDump(dumpApp, backup1Dump, backup1File);


                //Then create a backup of ignored tables structure and no data.

                /* Backup for structure only, no database info, no data -- Just to add back the tables that were not backed up with data. */
                string backup2FileName = $"backup_{today}_2_ignored_tbl_struct_only.sql";
                string backup2File = Path.Combine(backupFolder, backup2FileName);
                // The second dump holds only CREATE TABLE statements for the three skipped tables.
                // Restoring both files gives the full schema, with data in every table except the
                // log tables.
                string backup2Dump = "--defaults-extra-file=" + defaultsFile + " --single-transaction -h" + _connection.Server + " " + _connection.Database
                               + " --no-data"
                               + " --no-tablespaces"
                               + " --result-file=\"" + backup2File + "\"" + " --tables";

                foreach(string table in logTables)
                {
                    // After --tables, the remaining words are read as table names within the
                    // database named before the options.
                    backup2Dump = backup2Dump + " " + table;
                }

                performDump(dumpApp, backup2Dump, backup2File);


                //Copy the 'create_callarel_users.sql' file to the backup folder.
                string callarelFolder = this._callarelFolder + "\\Services\\Scheduler";
                
                /* create_callarel_users.sql contains the script to create the application login */
                string fileName = "create_callarel_users.sql";
                // A missing support file is logged but does not stop the backup; the zip is made
                // without it.
                if(File.Exists(callarelFolder + "\\" + fileName))
                {
                    File.Copy(callarelFolder + "\\" + fileName, backupFolder + "\\" + fileName);
                }
                else
                {
                    _logger.Error("File " + callarelFolder + "\\" + fileName + " not found!  Backup zip file will be created without the user creation script.");
                }
  

                /* callarel_db_restoration_instructions.txt contains a copy of the database restoration instructions */
                fileName = "callarel_db_restoration_instructions.txt";
                if(File.Exists(callarelFolder + "\\" + fileName))
                {
                    string fileText = File.ReadAllText(callarelFolder + "\\" + fileName);

                    // The placeholders in the instructions template are replaced with this run's
                    // two dump file names.
                    fileText = fileText.Replace("[backup_1_file_name]", backup1FileName);
                    fileText = fileText.Replace("[backup_2_file_name]", backup2FileName);

                    File.WriteAllText(backupFolder + "\\" + fileName, fileText);
                }
                else
                {
                    _logger.Error("File " + callarelFolder + "\\" + fileName + " not found!  Backup zip file will be created without restoration instructions.");
                }

                //Create zip archive of the database dump.
                string backupZipFile = Path.Combine(_backupFolder, "backup_" + today + ".zip");
                _logger.Trace("Zipping the database backup files to " + backupZipFile);
                // CreateFromDirectory throws if backup_<date>.zip already exists, so a second run
                // on the same day stops here; the finally still removes the temporary folder.
                ZipFile.CreateFromDirectory(backupFolder, backupZipFile);

                _logger.Info("Database backup for " + today +  " completed successfully.  Backup file is " + backupZipFile);
            }
            finally
            {
                //Delete the crafted 'defaults' file used for dump.
                if(File.Exists(defaultsFile))
                    File.Delete(defaultsFile);
                // The temporary folder is removed on success and on failure, so only the zip
                // remains in the backup folder.
                if(Directory.Exists(backupFolder))
                    Directory.Delete(backupFolder, true);
            }
        }

        /// <summary>
        /// Runs one mysqldump invocation and logs each line it writes to stderr as an error.
        /// </summary>
        private void performDump(string command, string arguments, string outputFile)
        {
            ProcessStartInfo info = new ProcessStartInfo(command, arguments)
            {
                RedirectStandardError = true,
                CreateNoWindow = true,
                UseShellExecute = false,
                ErrorDialog = false
            };

            _logger.Info("Starting DB backup dump to file " + outputFile);
            // Only stderr is redirected. Reading it to the end before the using block closes also
            // waits for mysqldump to close its stream. A non-zero exit code throws, so no zip is
            // created from a failed dump.
            using(Process p = Process.Start(info))
            {
                using(StreamReader errOut = p.StandardError)
                {
                    string message = null;
                    // ReadLine returns null only when the process closes stderr, which normally
                    // happens as it exits.
                    while((message = errOut.ReadLine()) != null)
                    {
                        _logger.Error(message);
                    }
                    if((message = errOut.ReadToEnd()) != string.Empty)
                    {
                        _logger.Error(message);
                    }
                }
                p.WaitForExit();
                if(p.ExitCode != 0)
                    throw new InvalidOperationException("mysqldump exited with code " + p.ExitCode + " while dumping to file " + outputFile);
            }
            _logger.Trace("DB backup dump tofile " + outputFile + " complete");
        }

        /// <summary>
        /// Wraps a path in double quotes for the sync command line. A trailing backslash is doubled
        /// so it does not escape the closing quote: C:\out\ becomes "C:\out\\".
        /// </summary>
        private static string quoteArgument(string value)
        {
            if(value.EndsWith("\\"))
                value += "\\";
            return "\"" + value + "\"";
        }

        private void sync()
        {
            // Off Windows, Tasks.Backup.SyncApp and Tasks.Backup.SyncArguments name the platform's
            // copy ({0} the backup folder, {1} the target).
            string syncApp = AppSettingsManager.ReadSetting("Tasks.Backup.SyncApp", "robocopy");
            // With the default arguments, a backup folder D:\bk and an output E:\mirror give
            // "D:\bk" "E:\mirror" /mir /w:5 /r:10. Robocopy then mirrors the folder, so zips
            // deleted by clearOldBackups are also removed at the target, waiting 5 seconds between
            // up to 10 retries.
            string arguments = string.Format(AppSettingsManager.ReadSetting("Tasks.Backup.SyncArguments", "{0} {1} /mir /w:5 /r:10"), quoteArgument(_backupFolder), quoteArgument(_targetOutput));

            ProcessStartInfo info = new ProcessStartInfo(syncApp, arguments)
            {
                RedirectStandardError = true,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                ErrorDialog = false
            };

            _logger.Info("Starting DB backup robocopy synchronization...");
            using(Process p = Process.Start(info))
            {
                // Standard output is drained first and logged at Trace; standard error is then
                // logged at Error.
                using(StreamReader stdOut = p.StandardOutput)
                {
                    string message = null;
                    while((message = stdOut.ReadLine()) != null)
                    {
                        _logger.Trace(message);
                    }
                    if((message = stdOut.ReadToEnd()) != string.Empty)
                    {
                        _logger.Trace(message);
                    }
                }
                using(StreamReader errOut = p.StandardError)
                {
                    string message = null;
                    while((message = errOut.ReadLine()) != null)
                    {
                        _logger.Error(message);
                    }
                    if((message = errOut.ReadToEnd()) != string.Empty)
                    {
                        _logger.Error(message);
                    }
                }
            }
            _logger.Trace("DB backup synchronization complete");
        }
    }
}
