/*
 * Signals a failure writing output; it has only the standard three constructors and is caught by
 * any handler for CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class WriteToOutputException : CALLARELException
    {
       
        public WriteToOutputException()
            : base()
        {
        }

        public WriteToOutputException(string message)
            : base(message)
        {
        }

        public WriteToOutputException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

    }

}
