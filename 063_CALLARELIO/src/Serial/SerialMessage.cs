using System;

namespace CALLAREL.IO.Serial
{
    /// <summary>
    /// An aggregate of all important information received by serial port. Includes indication when it was received, which serial port, and message itself.
    /// </summary>
    public class SerialMessage
    {
        /// <summary>
        /// The port name as reported by the serial port that produced the message.
        /// </summary>
        public string ComPort { get; }
        public DateTime Timestamp { get; }
        /// <summary>
        /// Includes the trailing end-of-message character.
        /// </summary>
        public string Message { get; }

        public SerialMessage(string comPort, DateTime timestamp, string message)
        {
            (ComPort, Timestamp, Message) = (comPort, timestamp, message);
        }

        /// <summary>
        /// Shows the timestamp in braces, which is why they are doubled in the format string.
        /// </summary>
        public override string ToString() => string.Format(@"[{0}] {{{1:MM\/dd\/yyyy HH:mm:ss.fff}}}: {2}", ComPort, Timestamp, Message);
    }
}
