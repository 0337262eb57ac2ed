using System;

using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.AutoDetectModel
{
	/// <summary>
	/// Singular message detected by AutoDetect, with internal ID and insert timestamp fields.
	/// </summary>
	public class DetectedMessage : ReceivedMessage, IComPort
	{
		public DetectedMessage() : base() { }
		public DetectedMessage(string message) : base(message) { }
		/// <summary>
		/// ID and InsertTimestamp are set only once the message is stored.
		/// </summary>
		public decimal ID { get; set; }
		public DateTime InsertTimestamp { get; set; }
		/// <summary>
		/// NMEA = message case-sensitively matches a known NMEA message heading.
		/// Unknown = message did not case-sensitively match a known NMEA message heading.
		/// </summary>
		public DetectedMessageType MessageType
		{
			get
			{
				// The type depends only on whether a sentence label was assigned; the text itself
				// is not checked here.
				return IsKnownNmeaMessage ? DetectedMessageType.NMEA : DetectedMessageType.Unknown;
			}
		}
		public int ComPort { get; set; }
		public int BaudRate { get; set; }
		public RefModel Parity { get; set; }
		/// <summary>
		/// DataBits value.  Database default of -1 means value is unknown, otherwise assume it should be 7 or 8.
		/// </summary>
		public int DataBits { get; set; }
		public RefModel StopBits { get; set; }
		public RefModel FlowControl { get; set; }
		public ComInterfaceModel ComInterface { get; set; }
		/// <summary>
		/// Nullable IgnoreUntil field is expected to be null most of the time.  This field is populated for time-sensitive COM
		/// port commands such as LockPort and UnlockPort, at which time IgnoreUntil is the DateTime of the command-send with an
		/// added few seconds to ensure the command is received at the server.
		/// </summary>
		public DateTime? IgnoreUntil { get; set; }
	}
}
