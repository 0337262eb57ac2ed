using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Raised when no published configuration exists; catchable through the CALLARELException base.
    /// </summary>
    public class NoPublishedConfigurationsException : CALLARELException
    {
        public NoPublishedConfigurationsException() : base()
        {
        }
        public NoPublishedConfigurationsException(string message) : base(message)
        {
        }
        public NoPublishedConfigurationsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
