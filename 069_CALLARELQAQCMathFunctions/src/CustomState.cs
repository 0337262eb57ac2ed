/*
 * Stores a quality severity and reports whether a newly supplied severity differs from it,
 * replacing the stored value on each check.
 */
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    public class CustomState
    {
        private QualitySeverities _qualitySeverity;

        public CustomState()
        {
        }

        public CustomState(QualitySeverities qualitySeverity)
        {
            _qualitySeverity = qualitySeverity;
        }

        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;

        }

        public bool CheckValue(QualitySeverities severity)
        {
            // The comparison runs before the overwrite, so the result is true only on a change.
            // For example, Warning after Normal returns true, and a second Warning returns false.
            var returnVal = severity != _qualitySeverity;
            _qualitySeverity = severity;
            return returnVal;
        }
    }
}
