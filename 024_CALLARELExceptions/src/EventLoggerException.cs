/*
 * Logging error that can carry the Guid of the event involved, so a handler can tell which event
 * failed to log.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class EventLoggerException : CALLARELException
    {
        /// <summary>
        /// Only the Guid constructor sets this; the other constructors leave it at the default Guid
        /// value.
        /// </summary>
        public Guid EventID { get; set; }

        public EventLoggerException() : base()
        {
        }

        public EventLoggerException(string message) : base(message)
        {
        }

        public EventLoggerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Because innerException is optional, new EventLoggerException(msg, id) binds here and not
        /// to the (string, Exception) overload.
        /// </summary>
        public EventLoggerException(string message, Guid eventID, Exception innerException = null) : base(message, innerException)
        {
            this.EventID = eventID;
        }
    }
}
