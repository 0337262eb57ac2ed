using System.Threading.Tasks;
using CALLAREL.Common.Interfaces;
namespace CALLAREL.Cleanup
{
    /// <summary>
    /// This class is used to manage which targets will be cleaned
    /// when the CleanupManager is told to cleanup targets.
    /// </summary>
    public class Target
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Set by the caller to choose the targets for the next CleanupDataPriorTo call.
        /// </summary>
        public bool DeleteData { get; set; }

        internal ICleanupData TargetInterface { get; set; }
        /// <summary>
        /// Holds the task from the most recent run. It is replaced each time the target is
        /// selected.
        /// </summary>
        internal Task<bool> CleanupTask { get; set; }
    }
}
