/*
 * Signals that an event failed validation; it carries only a message and an optional inner
 * exception, catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class EventValidationException : CALLARELException
    {
        public EventValidationException() : base()
        {
        }
        public EventValidationException(string message) : base(message)
        {
        }
        public EventValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

}
