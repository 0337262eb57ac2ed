/*
 * Error raised by the NMEA submission consumer; it has no parameterless constructor, so every
 * throw must supply a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NmeaSubmissionConsumerException : CALLARELException
    {
        public NmeaSubmissionConsumerException(string mess) : base(mess) { }
        public NmeaSubmissionConsumerException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
