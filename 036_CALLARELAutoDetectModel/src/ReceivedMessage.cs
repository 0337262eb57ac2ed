/*
 * Stores received text and an optional sentence label; a set label marks the message as known
 * NMEA.
 */
using CALLAREL.CFEModel.Models;

namespace CALLAREL.AutoDetectModel
{
	public class ReceivedMessage
	{
		public const int MaxLength = 4096;	//Relational DB string max size.
		public ReceivedMessage() : base() { }
		public ReceivedMessage(string message)
		{
			// A 5000-character message keeps its first 4096; null throws.
			string msg = message.Length <= MaxLength ? message : message.Substring(0, MaxLength);
			Message = msg;
		}

		public string Message { get; private set; }

		public UERefModel SentenceLabel { get; set; }
		public bool IsKnownNmeaMessage { get { return SentenceLabel != null; } }
	}
}
