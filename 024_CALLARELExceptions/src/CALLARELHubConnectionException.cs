using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Signals a failed hub connection; catchable with other CALLAREL errors through CALLARELException.
    /// </summary>
    public class CALLARELHubConnectionException : CALLARELException
    {
        public CALLARELHubConnectionException() : base()
        {
        }
        public CALLARELHubConnectionException(string message) : base(message)
        {
        }
        public CALLARELHubConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
