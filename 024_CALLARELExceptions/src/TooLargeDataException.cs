/*
 * NetCdfExceptions subtype for data that is too large; throwing it requires a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class TooLargeDataException : NetCdfExceptions
    {
        public TooLargeDataException(string mess) : base(mess) { }
        public TooLargeDataException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
