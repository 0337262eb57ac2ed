/*
 * Signals that no processor was available; it requires a message and is catchable through
 * CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NoProcessorAvailableException : CALLARELException
    {
        public NoProcessorAvailableException(string mess) : base(mess) { }
        public NoProcessorAvailableException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
