/*
 * Declares an internal QualityAlertLog class that has no members or behaviour.
 */
namespace CALLAREL.QAQCModel.Logging
{
    class QualityAlertLog
    {
    }
}
