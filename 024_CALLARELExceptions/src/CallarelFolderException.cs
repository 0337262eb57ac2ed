/*
 * Exception carrying only a message and an optional inner exception, for folder errors, catchable
 * through the CALLARELException base.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class CallarelFolderException : CALLARELException
    {

        public CallarelFolderException() : base()
        {
        }

        public CallarelFolderException(string message) : base(message)
        {
        }

        public CallarelFolderException(string message, Exception innerException) : base(message, innerException)
        {
        }

    }
}
