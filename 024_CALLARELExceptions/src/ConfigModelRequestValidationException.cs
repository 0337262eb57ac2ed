/*
 * Validation error for a config model request that can also name the offending property and its
 * value, catchable through CALLARELException.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class ConfigModelRequestValidationException : CALLARELException
    {
        public ConfigModelRequestValidationException() : base()
        {
        }
        public ConfigModelRequestValidationException(string message) : base(message)
        {
        }
        public ConfigModelRequestValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// No constructor sets PropertyName or InvalidValue, so both stay null unless the thrower
        /// assigns them after construction.
        /// </summary>
        public string PropertyName { get; set; }
        public string InvalidValue { get; set; }
    }
}
