/*
 * Plain data holder for an alert type's numeric id, name and description.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityAlertType
    {
        public int QualityAlertTypeId { get; set; }

        public string QualityAlertTypeName { get; set; }

        public string Description { get; set; }
    }
}
