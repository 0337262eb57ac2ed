/*
 * Exception carrying only a message and an optional inner exception, for file errors, catchable
 * through the CALLARELException base.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class CallarelFileException : CALLARELException
    {

        public CallarelFileException() : base()
        {
        }

        public CallarelFileException(string message) : base(message)
        {
        }

        public CallarelFileException(string message, Exception innerException) : base(message, innerException)
        {
        }

    }
}
