using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the status of the Sync quality test
    /// </summary>
    public class SyncState
    {
        private List<SyncArgument> _arguments;
        /// <summary>
        /// Starts at Warning, so a channel reads Warning until its first value is checked.
        /// </summary>
        private QualitySeverities _qualitySeverity = QualitySeverities.Warning;

        /// <summary>
        /// Class constructor for the Sync quality test state container
        /// </summary>
        /// <param name="arguments">All the sync strings that need to be evaluated</param>
        public SyncState(List<SyncArgument> arguments)
        {
            _arguments = arguments;
        }

        public SyncState()
        {
        }

        /// <summary>
        /// Returns the current severity state of the Sync time source quality test
        /// </summary>
        /// <returns></returns>
        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;
        }

        /// <summary>
        /// Returns the result of the severity state check
        /// </summary>
        public bool CheckValue(string value)
        {

            // Assume that the value is acceptable, to keep the channel in its acceptable state
            _qualitySeverity = QualitySeverities.Normal;

            // Run trough every argument configured to test
            foreach (var sync in _arguments)
            {
                // A null or too-short value fails at the first argument, before Substring could
                // throw.
                if (value == null || value.Length < sync.SyncPosition)
                {
                    _qualitySeverity = sync.QualitySeverity;
                    return true;
                }
                var syncValue = value.Substring(sync.SyncPosition);
                // Checking stops at the first failing argument, whose severity is kept. Example:
                // position 2 and string "GP" accept "$$GPGGA".
                if (!syncValue.StartsWith(sync.SyncString))
                {
                    _qualitySeverity = sync.QualitySeverity;
                    return true;
                }
            }
            // Unlike the other checks, the result says whether any argument failed, not whether
            // the severity changed.
            return false;
        }
    }
}
