/*
 * NetCdfExceptions subtype for a present missing value; throwing it requires a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class MissingValuePresentException : NetCdfExceptions
    {
        public MissingValuePresentException(string mess) : base(mess) { }
        public MissingValuePresentException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
