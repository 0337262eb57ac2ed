/*
 * Numbers the alert kinds, from SMS as 1 to TCP as 6.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    public enum QualityAlertTypes
    {
        SMS = 1,
        Email = 2,
        PopUp = 3,
        Audible = 4,
        Visual = 5,
        TCP = 6
    }
}
