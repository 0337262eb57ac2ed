/*
 * Extends the generic validator for event-template errors with a check of one EventTemplate
 * container that returns its errors as a list.
 */
using System.Collections.Generic;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.Validation;

namespace CALLAREL.TemplateManagerModel.Validation
{
    public interface IEventTemplateValidator : IValidator<EventTemplateValidationError>
    {
        List<EventTemplateValidationError> ValidateEventItem(EventTemplate container);
    }
}
