using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Signals a failed configuration publish; catchable alongside other CALLAREL errors through
    /// CALLARELException.
    /// </summary>
    public class ConfigurationPublishException : CALLARELException
    {
        public ConfigurationPublishException() : base()
        {
        }
        public ConfigurationPublishException(string message) : base(message)
        {
        }
        public ConfigurationPublishException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
