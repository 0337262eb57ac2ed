using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Raised when an expected configuration section is absent; catchable through the common
    /// CALLARELException base.
    /// </summary>
    public class ConfigSectionMissingException : CALLARELException
    {
        public ConfigSectionMissingException() : base()
        {
        }
        public ConfigSectionMissingException(string message) : base(message)
        {
        }
        public ConfigSectionMissingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
