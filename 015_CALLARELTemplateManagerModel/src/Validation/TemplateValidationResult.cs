/*
 * Extends ValidationResult with suggested resolutions, which validation attributes set and
 * TemplateValidation copies into each error it builds.
 */
namespace CALLAREL.TemplateManagerModel.Validation
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    public class TemplateValidationResult : ValidationResult
    {
        public TemplateValidationResult(string errorMessage) : base(errorMessage)
        {
        }

        public TemplateValidationResult(string errorMessage, IEnumerable<string> memberNames) : base(errorMessage, memberNames)
        {
        }

        public IEnumerable<string> Resolutions { get; set; }
    }
}
