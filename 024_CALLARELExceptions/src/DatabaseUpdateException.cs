/*
 * Signals a failed database update; it adds nothing beyond the standard constructors and is
 * catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class DatabaseUpdateException : CALLARELException
    {
        public DatabaseUpdateException() : base()
        {
        }
        public DatabaseUpdateException(string message) : base(message)
        {
        }
        public DatabaseUpdateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
