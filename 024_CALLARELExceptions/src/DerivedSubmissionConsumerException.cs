/*
 * Error raised by the derived submission consumer; it has no parameterless constructor, so every
 * throw must supply a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class DerivedSubmissionConsumerException : CALLARELException
    {
        public DerivedSubmissionConsumerException(string mess) : base(mess) { }
        public DerivedSubmissionConsumerException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
