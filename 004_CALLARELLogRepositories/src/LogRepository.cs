/*
 * Reads and purges application log records for the current ship. The two query methods build an
 * unexecuted, filtered and projected IQueryable over the error-log or running-log table, scoped to
 * the ship ID from application settings. The context they create is handed to the caller's
 * DeferredDisposable, which must keep it open until the results have been enumerated. The delete
 * methods each open their own short-lived context and call app_logs_cleanup: one by process name
 * on a background task, one by retention age synchronously. Failures are logged rather than
 * thrown.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Extensions;
using CALLAREL.SystemConfigModel;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.LogRepositories
{
    public class LogRepository : ILogRepository
    {
        #region Class variable declarations
        /// <summary>
        /// provides access to reference list data hard coded values 
        /// that do not need to be stored in database may be pulled from this repository
        /// </summary>
        IReferenceRepository _refRepo;
        /// <summary>
        /// provides access to application wide settings
        /// </summary>
        private readonly IAppSettingsRepository _appSettingsRepo;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors
        public LogRepository(IReferenceRepository refRepo, IAppSettingsRepository appSettingsRepo)
        {
            _refRepo = refRepo;
            _appSettingsRepo = appSettingsRepo;
        }
        #endregion

        public IQueryable<LogEntryModel> GetErrorLogs(DeferredDisposable contextWrapper, string processName = null, DateTime? startDate = null)
        {
            _logger.Trace("Call to GetErrorLogs made (process name: {0}", processName);

            // Default result if anything throws before output is assigned, so callers get an empty
            // sequence instead of an exception.
            IQueryable<LogEntryModel> output = Enumerable.Empty<LogEntryModel>().AsQueryable();
            callarelEntities context = null;
            try
            {
                context = new callarelEntities();
                // The context is handed to the wrapper before the query is built because the
                // returned query runs later against it; disposing it inside this method would
                // break enumeration.
                contextWrapper.ObjectToDispose = context;
                var shipID = _appSettingsRepo.GetCurrentShipID();
                // The ship filter is always applied; the optional filters below only narrow it
                // further.
                var rawLogs = context.app_error_log.Where(al => al.ship_id == shipID).Select(al => al);
                // A null or empty process name means no source filter.
                if (!string.IsNullOrEmpty(processName))
                {
                    rawLogs = rawLogs.Where(curAL => curAL.source_app == processName);
                }
                if (startDate.HasValue)
                {
                    // Inclusive lower bound: a log stamped exactly at startDate is included.
                    rawLogs = rawLogs.Where(curAL => curAL.timestamp >= startDate.Value);
                }
                output = rawLogs.Select(curAL => new LogEntryModel()
                {
                    Exception = curAL.exception,
                    ID = curAL.app_error_log_id,
                    LogLevel = curAL.log_level,
                    Message = curAL.message,
                    SourceApp = curAL.source_app,
                    Timestamp = curAL.timestamp,
                    Username = curAL.user_name
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetErrorLogs");
                try
                {
                    // Errors from Dispose are swallowed so they cannot replace the original
                    // exception, which has already been logged.
                    context?.Dispose();
                }
                catch
                {
                }
            }
            return output;
        }

        public IQueryable<LogEntryModel> GetRunningLogs(DeferredDisposable contextWrapper, string processName = null, DateTime? startDate = null)
        {
            _logger.Trace("Call to GetRunningLogs made (process name: {0}", processName);
            IQueryable<LogEntryModel> output = Enumerable.Empty<LogEntryModel>().AsQueryable();
            callarelEntities context = null;
            try
            {
                context = new callarelEntities();
                contextWrapper.ObjectToDispose = context;
                var shipID = _appSettingsRepo.GetCurrentShipID();
                // Same pipeline as GetErrorLogs, but reads app_log and maps app_log_id to ID.
                var rawLogs = context.app_log.Where(al => al.ship_id == shipID).Select(al => al);
                if (!string.IsNullOrEmpty(processName))
                {
                    rawLogs = rawLogs.Where(curAL => curAL.source_app == processName);
                }
                if (startDate.HasValue)
                {
                    rawLogs = rawLogs.Where(curAL => curAL.timestamp >= startDate.Value);
                }
                output = rawLogs.Select(curAL => new LogEntryModel()
                {
                    Exception = curAL.exception,
                    ID = curAL.app_log_id,
                    LogLevel = curAL.log_level,
                    Message = curAL.message,
                    SourceApp = curAL.source_app,
                    Timestamp = curAL.timestamp,
                    Username = curAL.user_name
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetRunningLogs");
                try
                {
                    context?.Dispose();
                }
                catch
                {
                }
            }
            return output;
        }

        public Task DeleteAllLogs(string processName = null)
        {
            _logger.Trace("Call to DeleteAllLogs made (process name: {0}", processName);
            // The cleanup runs on the thread pool, so a caller that does not await the returned
            // task may move on while the delete is still running.
            return Task.Run(() =>
            {
                try
                {
                    using (var context = new callarelEntities())
                    {
                        // Without a process name every stored log is purged.
                        context.app_logs_cleanup(null, processName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in call to DeleteAllLogs");
                }
            }).ContinueWith(task =>
            {
                // Because the inner catch already logs and swallows every exception, this branch
                // only fires if something escapes that catch.
                if (task.IsFaulted) _logger.Error(task.Exception.GetBaseException(), "There was an error cleaning up the system logs.");
            });
        }
        public void DeleteLogs(int daysToKeep)
        {
            _logger.Info(string.Format("Call to DeleteLogs made, keeping {0} days of log data in the database.", daysToKeep));
            try
            {
                using (var context = new callarelEntities())
                {
                    context.Database.CommandTimeout = 1800; //wait up to 30 minutes before timing out.
                    // Passes the retention age with a null process name, the reverse of the
                    // argument pattern used in DeleteAllLogs.
                    context.app_logs_cleanup(daysToKeep, null);
                }
                // Reached only when the cleanup call returned without throwing.
                _logger.Info(string.Format("Call to DeleteLogs complete.  System logs cleaned up, keeping the last {0} days of log data in the database.", daysToKeep));
            }
            catch (Exception ex)
            {
                // Errors, including command timeouts, are logged and swallowed, so the caller gets
                // no signal that the cleanup failed.
                _logger.Error(ex, "Error in call to DeleteLogs");
            }
        }
    }
}
