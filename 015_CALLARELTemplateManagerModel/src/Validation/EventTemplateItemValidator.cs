/*
 * Adapts the event-item validator interface to the generic validation base: ValidateEventItem
 * ignores its container, runs the virtual Validate and returns the shared error list.
 */
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.Validation;
using System.Collections.Generic;

namespace CALLAREL.TemplateManagerModel.Validation
{
    public class EventTemplateItemValidator : Validation<EventTemplateValidationError>, IEventTemplateValidator
    {
        public virtual List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            Validate();
            return _errors;
        }
    }
}
