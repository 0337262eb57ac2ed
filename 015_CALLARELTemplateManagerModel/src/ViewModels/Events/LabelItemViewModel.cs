/*
 * Represents a text label element of an event template that carries no data beyond the base
 * element. Loading from XML or JSON only logs, and ToXML writes a Label element made of the base
 * attributes plus the UI attributes. Validate warns when the name position is Hidden, because the
 * label would then show nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;
using Newtonsoft.Json.Linq;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.TemplateModels;


namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class LabelItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon => "";

        /// <summary>
        /// Relies on the base parameterless constructor for all state.
        /// </summary>
        public LabelItemViewModel()
        {
        }


        public LabelItemViewModel(XElement xmlToLoad)
            : base(xmlToLoad)
        {
            // LoadXml reads nothing label-specific; the base constructor has already consumed the
            // XML.
            LoadXml(xmlToLoad);
        }


        public LabelItemViewModel(JToken jsonToLoad)
            : base(jsonToLoad)
        {
            _logger.Trace("Done loading label from JSON");
        }


        public void LoadXml(XElement xmlToLoad)
        {
            _logger.Trace("Done loading label from XML");
        }


        protected override XElement ToXML()
        {
            _logger.Trace("Serializing label {0} to XML", this.ID.ToString());
            XElement xeLabel = new XElement("Label",
                genBaseAttributes(),
                UIAttributes.GetXml()
                );
            _logger.Trace("Done serializing label {0}", this.ID.ToString());
            return xeLabel;
        }



        public override List<EventTemplateValidationError> Validate()
        {
            // Adds a WARNING rather than an ERROR, then returns the result of base.Validate.
            if (this.NamePosition == LabelAlignment.Hidden)
            {
                _errors.Add(new EventTemplateValidationError(this, "NamePosition", CALLAREL.Validation.ErrorLevel.WARNING)
                {
                    ErrorMessage = string.Format("{0} has label position set to 'hidden'", this.DisplayNameForValidation),
                    Resolutions = new[] { "Select a position which renders the label as visible", "Delete this label element" }
                });

            }
            return base.Validate();
        }


        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // Ignores the base return value and hands back _errors, the list Validate also fills.
            base.ValidateEventItem(container);
            return _errors;
        }

    }
}
