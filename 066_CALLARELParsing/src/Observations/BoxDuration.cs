/*
 * Seven durations numbered from 1, so the default value 0 matches no member.
 */
namespace CALLAREL.Parsing.Observations
{
	public enum BoxDuration
	{
		Minute1 = 1,
		Minute10 = 2,
		Minute30 = 3,
		Hour = 4,
		Day = 5,
		Week = 6,
		Month = 7
	}
}
