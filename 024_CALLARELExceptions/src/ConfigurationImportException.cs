/*
 * Signals a failed configuration import; it carries only a message and an optional inner exception
 * and is catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class ConfigurationImportException : CALLARELException
    {
        public ConfigurationImportException() : base()
        {
        }
        public ConfigurationImportException(string message) : base(message)
        {
        }
        public ConfigurationImportException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
