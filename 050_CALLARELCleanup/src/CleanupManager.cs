using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using CALLAREL.Common.Interfaces;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Cleanup;
using CALLAREL.DataManagerRepositories;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.NetCdf;

namespace CALLAREL.Cleanup
{
    /// <summary>
    /// This class manages the cleanup of data from CALLAREL data sources.
    /// When adding targets for cleanup operation, add the target instance
    /// to the _cleanupTargets attribute in the constructor.
    /// Also, define the target names and descriptions
    /// as constants in this class as shown below.
    /// </summary>
    public class CleanupManager : ICleanupData
    {
        /// <summary>
        /// These names also serve as the display names of the targets, so they are public for code
        /// that looks targets up by name.
        /// </summary>
        public const string DatabaseSensorDataTargetName = "Database Sensor Data";
        public const string RawDataFileTargetName = "Raw Data Files";
        public const string DataExportTargetName = "Data Exports";
        public const string EventDataTargetName = "Event Data";

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly List<Target> _cleanupTargets = new List<Target>();

        /// <summary>
        /// The CleanupManager maintains a list of targets that can be cleaned up.
        /// A reference to these targets can be obtained from the
        /// Targets property. This can be used for display (e.g., to a combo box)
        /// or to set which targets will be cleaned.
        ///
        /// If adding a new target to the cleanup manager, create the new target
        /// in the constructor and add it to the _cleanupTargets collection.  Then, all
        /// places that use the Targets collection (or the CleanupManager through
        /// the ICleanupData interface) will be able to manage the new target.
        /// </summary>
        public CleanupManager(IMessageRepository messageRepo, IAppSettingsRepository appSettingsRepo, INetCdfExportRepository netCdfExportRepo, NetCdfExportFileHandler netCdfFileHandler, IEventLoggerRepository eventLoggerRepo)
        {
            // IDs 1 to 4 follow the order the targets are added, which is also the order they
            // appear in Targets. Every target starts unselected.
            _cleanupTargets.Add(new Target { ID = 1, Name = DatabaseSensorDataTargetName, Description = "Sensor message data in the database", DeleteData = false, TargetInterface = messageRepo as ICleanupData });
            _cleanupTargets.Add(new Target { ID = 2, Name = RawDataFileTargetName, Description = "Raw data files in the file system", DeleteData = false, TargetInterface = new RawDataFileTarget(appSettingsRepo) });
            _cleanupTargets.Add(new Target { ID = 3, Name = DataExportTargetName, Description = "Data export files", DeleteData = false, TargetInterface = new DataExportFileTarget(netCdfExportRepo, netCdfFileHandler) });
            _cleanupTargets.Add(new Target { ID = 4, Name = EventDataTargetName, Description = "Event data", DeleteData = false, TargetInterface = eventLoggerRepo as ICleanupData });
        }

        /// <summary>
        /// Gets a list of targets that can be selected to be cleaned.
        /// </summary>
        public List<Target> Targets => _cleanupTargets;

        /// <summary>
        /// For every target that has the DeleteData flag set to true,
        /// delete the data in the target that is prior to the cutoffDate.
        /// Return true if no errors were encoutnered, false otherwise.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CleanupDataPriorTo(DateTime cutoffDate)
        {
            try
            {
                // This query is lazy and is evaluated again below, so DeleteData flags must not
                // change while a cleanup is running.
                var targetsToClean = Targets.Where(t => t.DeleteData);
                foreach (var target in targetsToClean)
                {
                    // Every selected target is started before any is awaited, so the targets clean
                    // up concurrently.
                    target.CleanupTask = target.TargetInterface.CleanupDataPriorTo(cutoffDate);
                }

                // With no target selected, WhenAll completes with an empty array, All returns true
                // on it, and the method reports success.
                var allTask = Task.WhenAll(targetsToClean.Select(t => t.CleanupTask));
                try
                {
                    // A target reports an error by returning false rather than throwing. One false
                    // is enough to fail the whole run.
                    if (!(await allTask).All(r => r == true))
                    {
                        _logger.Warn($"One or more cleanup targets experienced an error cleaning data up for {Targets.Count(t => t.DeleteData)} targets prior to {cutoffDate}.  See logs for details.");
                        return false;
                    }

                    return true;
                }
                //Catch each exception that occurred in the tasks in order to log it.
                catch (Exception)
                {
                    // Awaiting rethrows only the first fault, while the aggregate exception holds
                    // one entry for each failed target.
                    if (allTask.Exception != null)
                    {
                        foreach(var innerException in allTask.Exception.InnerExceptions)
                            _logger.Error(innerException, $"Error in data cleanup task.");
                    }

                    // The rethrow is caught by the outer handler, which logs again and returns
                    // false, so callers never receive an exception.
                    throw;
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, $"An error was encountered cleaning data up for {Targets.Count(t => t.DeleteData)} targets prior to {cutoffDate}");
                return false;
            }
        }
    }
}
