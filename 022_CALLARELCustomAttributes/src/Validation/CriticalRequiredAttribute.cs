/*
 * A RequiredAttribute that also exposes its ErrorMessage through ICriticalValidationAttribute.
 */
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.CustomAttributes.Validation
{
    public class CriticalRequiredAttribute : RequiredAttribute, ICriticalValidationAttribute
    {
        public string BaseErrorMessage => this.ErrorMessage;
    }
}
