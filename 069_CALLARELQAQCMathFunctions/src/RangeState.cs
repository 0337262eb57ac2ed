using CALLAREL.QAQCModel.Definitions;
using System.Collections.Generic;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the status of the Range quality test
    /// </summary>
    public class RangeState
    {
        private List<RangeArgument> _arguments;
        /// <summary>
        /// Holds the enum's default value until the first CheckValue.
        /// </summary>
        private QualitySeverities _qualitySeverity;

        public RangeState()
        {
        }

        /// <summary>
        /// Class constructor for the Range quality test state container
        /// </summary>
        /// <param name="arguments">All the range limits that need to be evaluated</param>
        public RangeState(List<RangeArgument> arguments)
        {
            _arguments = arguments;
        }

        /// <summary>
        /// Returns the current severity state of the Range time source quality test
        /// </summary>
        /// <returns></returns>
        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;
        }

        /// <summary>
        /// Returns the result of the severity state check
        /// </summary>
        public bool CheckValue(double value)
        {
            // Get the severity state before performing the quality test
            var oldSeverity = _qualitySeverity;

            // Assume that the value is acceptable, to keep the channel in its acceptable state
            _qualitySeverity = QualitySeverities.Normal;

            // Run trough every argument configured to test
            foreach (var range in _arguments)
            {
                // Every argument is tested, and when several fail, the last one in the list sets
                // the severity. A NaN value fails no comparison and is rated Acceptable.
                if (value < range.RangeLow || value > range.RangeHigh)
                {
                    _qualitySeverity = range.QualitySeverity;
                }
            }

            // Check if the current state is different from the previous state
            var returnValue = _qualitySeverity != oldSeverity;

            // True only when the severity differs from the previous check, not whenever a value is
            // out of range.
            return returnValue;
        }
    }
}
