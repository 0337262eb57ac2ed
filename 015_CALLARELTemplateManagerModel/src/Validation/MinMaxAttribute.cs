/*
 * Validates a chart value axis with data annotations: Min and Max must both be set or both unset,
 * and if both are set, Min must be strictly below Max. Failures are returned as
 * TemplateValidationResult so that TemplateValidation can copy their resolutions into its errors.
 */
namespace CALLAREL.TemplateManagerModel.Validation
{
    using CALLAREL.TemplateManagerModel.ViewModels;
    using CALLAREL.TemplateManagerModel.ViewModels.Charts;
    using System.ComponentModel.DataAnnotations;

    public class MinMaxAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A null value or any non-axis value passes, so the attribute only ever rejects a
            // ValueAxis.
            if (value == null)
            {
                return ValidationResult.Success;
            }
            else
            {
                var valueAxis = value as ValueAxis;
                if (valueAxis == null)
                {
                    return ValidationResult.Success;
                }
                else
                {
                    if (valueAxis.Min.HasValue != valueAxis.Max.HasValue)
                    {
                        // With Min = 5 and Max unset, this names "Max" as the missing member.
                        string missingMember = valueAxis.Min.HasValue ? "Max" : "Min";

                        // The member name comes from the validation context, so the error is
                        // attached to the property carrying the attribute.
                        var results = new TemplateValidationResult("Both Min and Max have to have a value if one does",
                                        new string[] { validationContext.MemberName })
                        {
                            Resolutions = new string[] { $"Enter a value for {missingMember}" }
                        };

                        return results;
                    }
                    else
                    {
                        // Equal bounds fail too, so Min = 10 with Max = 10 is rejected.
                        if (valueAxis.Min.HasValue && valueAxis.Max.HasValue && valueAxis.Min >= valueAxis.Max)
                        {
                            var results = new TemplateValidationResult("Min must be less than Max (equals not allowed either)",
                                        new string[] { validationContext.MemberName })
                            {
                                Resolutions = new string[] { "Change Min to be less than Max", "Change Max to be greater than Min" }
                            };

                            return results;
                        }
                        else
                            return ValidationResult.Success;
                    }
                }
            }
        }
    }
}
