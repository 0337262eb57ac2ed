/*
 * CALLAREL error for a null value; it requires a message and is unrelated to the framework's
 * null-argument exceptions.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NullValueException : CALLARELException
    {

        public NullValueException(string mess) : base(mess) { }
        public NullValueException(string message, Exception innerException)
            : base(message, innerException) { }

    }
}
