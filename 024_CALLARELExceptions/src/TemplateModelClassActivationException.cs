/*
 * Signals that a template model class could not be activated; it carries only a message and an
 * optional inner exception, catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class TemplateModelClassActivationException : CALLARELException
    {
        public TemplateModelClassActivationException() : base()
        {
        }
        public TemplateModelClassActivationException(string message) : base(message)
        {
        }
        public TemplateModelClassActivationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
