/*
 * A StringLengthAttribute with a given maximum length that exposes its ErrorMessage through
 * ICriticalValidationAttribute.
 */
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.CustomAttributes.Validation
{
    public class CriticalStringLengthAttribute : StringLengthAttribute, ICriticalValidationAttribute
    {
        public CriticalStringLengthAttribute(int maximumLength) : base(maximumLength)
        {
        }

        public string BaseErrorMessage => this.ErrorMessage;
    }
}
