/*
 * A severity level by id and name; two severities are equal when their ids match, whatever their
 * names.
 */
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualitySeverity
    {
        #region Properties

        public int? QualitySeverityId { get; set; }
        public string QualitySeverityName { get; set; }

        #endregion

        #region Custom Methods

        public override bool Equals(object y)
        {
            if (!(y is QualitySeverity)) return false;

            // Two null ids count as equal, and a null id hashes to 0.
            return ReferenceEquals(this, y) ? true
                : QualitySeverityId == (y as QualitySeverity).QualitySeverityId;
        }

        public override int GetHashCode()
        {
            var qualitySeverityIdHash = QualitySeverityId == null ? 0
               : QualitySeverityId.GetHashCode();

            return qualitySeverityIdHash;
        }

        #endregion
    }
}
