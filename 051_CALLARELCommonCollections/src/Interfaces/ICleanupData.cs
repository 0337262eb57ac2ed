using System;
using System.Threading.Tasks;

namespace CALLAREL.Common.Interfaces
{
    /// <summary>
    /// A store whose old data the cleanup can remove.
    /// </summary>
    public interface ICleanupData
    {
        /// <summary>
        /// Deletes the data older than cutoffDate; true when that succeeded.
        /// </summary>
        Task<bool> CleanupDataPriorTo(DateTime cutoffDate);
    }
}
