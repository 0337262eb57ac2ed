/*
 * Names the reasons an auto-detection run can end.
 */
namespace CALLAREL.AutoDetectModel
{
	public enum DetectionCompleteReason
	{
		MessagesFound,
		DetectionStopped,
		TestFoundNoData,
		CommonSettingsExhausted,
		AllSettingsExhausted
	}
}
