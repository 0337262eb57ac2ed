/*
 * Runs data-annotation validation over an editable template view model and converts each failure
 * into a TemplateValidationError. It also defines that error type, which adds resolutions, a
 * target ID and a page ID to the base validation error.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.Validation;
using System;
using CALLAREL.Extensions;

namespace CALLAREL.TemplateManagerModel.Validation
{
    public class TemplateValidation : Validation<TemplateValidationError>
    {
        public ICollection<TemplateValidationError> Validate(EditableTemplateViewModel viewModelIn)
        {
            Type modelType = viewModelIn.GetType();
            object obj = Convert.ChangeType(viewModelIn, modelType);

            // Clears errors from an earlier run before the new results are added.
            _errors.Clear();
            var vContext = new ValidationContext(obj, null, null);
            var results = new List<ValidationResult>();
            // Passing true runs every validation attribute on the properties, including MinMax and
            // PointersHaveDataFields, not only Required.
            bool isValid = Validator.TryValidateObject(obj, vContext, results, true);
            if (!isValid)
            {
                foreach (var vr in results)
                {
                    // Produces one error for each member name, so a result with no member names
                    // adds nothing.
                    foreach (var name in vr.MemberNames)
                    {
                        // Custom results supply their own resolutions; a plain ValidationResult
                        // falls back to its error message as the only resolution.
                        IEnumerable<string> res = (vr is TemplateValidationResult) ? (vr as TemplateValidationResult).Resolutions : new string[] { vr.ErrorMessage };

                        _errors.Add(new TemplateValidationError()
                        {
                            ComponentName = viewModelIn.TemplateName, ErrorMessage = vr.ErrorMessage,
                            Level = ErrorLevel.Error, PropertyName = name, Resolutions = res,
                            FriendlyName = name.ExpandString(),
                            PageID = name
                        });
                    }
                }
            }

            return _errors;
        }
    }

    public class TemplateValidationError : ValidationError
    {
        public IEnumerable<string> Resolutions { get; set; }
        public Guid TargetID { get; set; }
        public string PageID { get; set; }

        /// <summary>
        /// Builds an Error-level entry for application failures that are not tied to any template
        /// property.
        /// </summary>
        public static TemplateValidationError GenerateApplicationError(string message)
        {
            TemplateValidationError error = new TemplateValidationError();
            error.ErrorMessage = message;
            error.Resolutions = new string[] { "Contact administrator with log information" };
            error.ComponentName = "Template Manager";
            error.FriendlyName = "Template Manager";
            error.Level = ErrorLevel.Error;

            return error;
        }
    }
}
