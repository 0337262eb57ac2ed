using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Raised when a required application setting is absent; catchable through the CALLARELException
    /// base.
    /// </summary>
    public class MissingApplicationSettingException : CALLARELException
    {
        public MissingApplicationSettingException() : base()
        {
        }
        public MissingApplicationSettingException(string message) : base(message)
        {
        }
        public MissingApplicationSettingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
