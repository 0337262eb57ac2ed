/*
 * Lifecycle states a message listener reports through its open state.
 */
namespace CALLAREL.AutoDetectModel
{
	public enum OpenStates
	{
		Opening,
		Open,
		Closing,
		Closed
	}
}
