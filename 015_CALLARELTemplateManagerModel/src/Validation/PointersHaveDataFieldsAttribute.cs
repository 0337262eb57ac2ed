/*
 * Validates a property holding gauge pointers by requiring each pointer to have a data field item
 * chosen. The check works only on values that are enumerables of IGaugePointer; anything else,
 * null included, passes.
 */
namespace CALLAREL.TemplateManagerModel.Validation
{
    using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Allowed once per property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PointersHaveDataFieldsAttribute : ValidationAttribute
    {
        private const string errMessage = "All pointers must have Data Fields set.";
        private const string resolutionMessage = "Select Data Fields for all pointers.";

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            IEnumerable<IGaugePointer> col = value as IEnumerable<IGaugePointer>;
            if (col != null)
            {
                return IsEnumerationValid(col, validationContext);
            }

            return ValidationResult.Success;
        }

        protected ValidationResult IsEnumerationValid(IEnumerable<IGaugePointer> col, ValidationContext validationContext)
        {
            // Stops at the first pointer whose ItemId is empty and returns a single result however
            // many pointers lack one; an empty collection passes.
            foreach (IGaugePointer c in col)
            {
                if (c.ItemId == Guid.Empty)
                {
                    // Attaches the error to the decorated property through the context's member
                    // name.
                    var results = new TemplateValidationResult(errMessage, new List<string> { validationContext.MemberName })
                    { Resolutions = new string[] { resolutionMessage } };
                    return results;
                }
            }

            return ValidationResult.Success;
        }
    }
}
