/*
 * Signals a null submission queue; it requires a message and is catchable through the
 * CALLARELException base.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NullSubmissionQueueException : CALLARELException
    {

        public NullSubmissionQueueException(string mess) : base(mess) { }
        public NullSubmissionQueueException(string message, Exception innerException)
            : base(message, innerException) { }

    }
}
