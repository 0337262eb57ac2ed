/*
 * Signals that template XML could not be parsed; the parser's own exception can be wrapped as
 * innerException, catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class TemplateXmlParsingFailureException : CALLARELException
    {
        public TemplateXmlParsingFailureException() : base()
        {
        }
        public TemplateXmlParsingFailureException(string message) : base(message)
        {
        }
        public TemplateXmlParsingFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
