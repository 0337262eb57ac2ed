using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Container for the status of the Delta quality test
    /// </summary>
    public class DeltaState
    {
        private double _previousValue;
        private List<DeltaArgument> _arguments;
        private QualitySeverities _qualitySeverity;

        public DeltaState()
        {
        }

        /// <summary>
        /// Class constructor for the Delta quality test state container
        /// </summary>
        /// <param name="arguments">All the delta limits that need to be evaluated</param>
        public DeltaState(List<DeltaArgument> arguments)
        {
            _arguments = arguments;
            // NaN makes the first delta NaN, and NaN fails every comparison, so the first value is
            // always rated Acceptable.
            _previousValue = double.NaN;
        }

        /// <summary>
        /// Returns the current severity state of the Delta time source quality test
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

            // Direction is ignored: 10 then 13.5 and 10 then 6.5 both give a delta of 3.5.
            var messageDelta = Math.Abs(value - _previousValue);

            // Stored before the limits are checked, so an out-of-limit value still becomes the
            // reference for the next delta.
            _previousValue = value;

            // Get the severity state before performing the quality test
            var oldSeverity = _qualitySeverity;

            // Assume that the value is acceptable, to keep the channel in its acceptable state
            _qualitySeverity = QualitySeverities.Normal;

            // Run trough every argument configured to test
            foreach (var delta in _arguments)
            {
                // When several arguments fail, the last one in the list sets the severity.
                if (messageDelta < delta.DeltaLow || messageDelta > delta.DeltaHigh)
                {
                    _qualitySeverity = delta.QualitySeverity;
                }
            }

            // Check if the current state is different from the previous state
            var returnValue = _qualitySeverity != oldSeverity;

            return returnValue;
        }
    }
}
