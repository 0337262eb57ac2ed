using CALLAREL.Extensions;
using CALLAREL.SystemConfigModel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.LogRepositories
{
    public interface ILogRepository
    {
        /// <summary>
        /// The caller owns the wrapper, which receives the database context, and must keep it alive
        /// until the returned query has been enumerated.
        /// </summary>
        IQueryable<LogEntryModel> GetErrorLogs(DeferredDisposable contextWrapper, string processName = null, DateTime? startDate = null);
        IQueryable<LogEntryModel> GetRunningLogs(DeferredDisposable contextWrapper, string processName = null, DateTime? startDate = null);
        /// <summary>
        /// It is important to remember that this method is asynchronous!
        /// </summary>
        Task DeleteAllLogs(string processName = null);
        /// <summary>
        /// Deletes any logs that are older than the number of days to keep.
        /// </summary>
        /// <param name="daysToKeep">The number of days worth of logs to keep</param>
        void DeleteLogs(int daysToKeep);
    }
}
