/*
 * Labels a detected message as known NMEA or unknown.
 */
namespace CALLAREL.AutoDetectModel
{
	public enum DetectedMessageType
	{
		NMEA,
		Unknown
	}
}
