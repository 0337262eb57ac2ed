/*
 * Signals a working configuration error; it has only the standard three constructors and is caught
 * by any handler for CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class WorkingConfigurationException : CALLARELException
    {
        public WorkingConfigurationException()
            : base()
        {
        }

        public WorkingConfigurationException(string message)
            : base(message)
        {
        }

        public WorkingConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

}
