/*
 * Builds event validation errors, taking the target ID and component name from an element view
 * model when one is given, and formats them for display.
 */
using CALLAREL.Extensions;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.Validation;
using System;

namespace CALLAREL.TemplateManagerModel.Validation
{
    public class EventTemplateValidationError : TemplateValidationError
    {
        public EventTemplateValidationError(
            ElementItemBaseViewModel model = null, string propertyName = null,
            ErrorLevel errorLevel = ErrorLevel.Warning, string errorMessage = null)
        {
            if (model != null)
            {
                this.TargetID = model.ID;
                this.ComponentName = model.GetType().Name;
                // Cuts the type name at "ItemViewModel", so "GaugeItemViewModel" becomes "Gauge";
                // the type name must contain that text, or Remove throws for an index of -1.
                this.ComponentName = this.ComponentName.Remove(this.ComponentName.IndexOf("ItemViewModel"));
            }
            this.PropertyName = propertyName;
            this.ErrorMessage = errorMessage;
            this.FriendlyName = propertyName.ExpandString();
            this.Level = errorLevel;
        }

        public override string ToString()
        {
            // Prepends the base text to the component name and message, giving "base - Gauge :
            // message".
            return string.Format("{0} - {1} : {2}", base.ToString(), ComponentName, ErrorMessage);
        }
    }
}
