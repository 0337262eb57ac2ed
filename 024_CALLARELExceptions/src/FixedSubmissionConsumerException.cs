/*
 * Error raised by the fixed submission consumer; it has no parameterless constructor, so every
 * throw must supply a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class FixedSubmissionConsumerException : CALLARELException
    {
        public FixedSubmissionConsumerException(string mess) : base(mess) { }
        public FixedSubmissionConsumerException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
