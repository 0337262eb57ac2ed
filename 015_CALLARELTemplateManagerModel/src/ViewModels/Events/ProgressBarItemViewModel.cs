/*
 * Models a progress bar element of an event template: an integer Min/Max range, an orientation,
 * display text, and an optional button the bar is embedded in. It loads from XML attributes or
 * JSON properties and writes back a ProgressBar element whose attributes LoadXml reads. Validate
 * checks the range by itself. ValidateEventItem checks the bar against the rest of the template:
 * some action must drive the bar, and any button it is embedded in must still exist among the
 * manual triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml.Linq;
using NLog;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using System.Linq;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ProgressBarItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon => "";

        /// <summary>
        /// Validate requires Min to be strictly less than Max.
        /// </summary>
        public int Min { get; set; }

        public int Max { get; set; }

        public String Orientation { get; set; }

        [Display(Name = "Display Text")]
        public String DisplayText { get; set; }

        /// <summary>
        /// Guid.Empty means the bar is not embedded in a button; any other value must match a
        /// manual trigger's ID, or ValidateEventItem reports an error.
        /// </summary>
        public Guid EmbeddedInButtonID { get; set; }



        /// <summary>
        /// Every constructor turns ShowLabelPosition off; new bars default to horizontal.
        /// </summary>
        public ProgressBarItemViewModel() : base()
        {
            ShowLabelPosition = false;
            Orientation = "Horizontal";
        }

        public ProgressBarItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            ShowLabelPosition = false;
            // LoadXml overwrites this default, and it requires the orientation attribute to be
            // present.
            Orientation = "Horizontal";
            LoadXml(xmlToLoad);
        }

        /// <summary>
        /// Unlike the XML path, this path takes Orientation entirely from JSON, with no horizontal
        /// default.
        /// </summary>
        public ProgressBarItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            ShowLabelPosition = false;
            Min = jsonToLoad["Min"].Value<Int32>();
            Max = jsonToLoad["Max"].Value<Int32>();
            Orientation = jsonToLoad["Orientation"].Value<String>();
            DisplayText = jsonToLoad["DisplayText"].Value<String>();
            // A blank ID means the bar is not embedded and maps to Guid.Empty; otherwise the text
            // must parse as a GUID.
            EmbeddedInButtonID = (String.IsNullOrWhiteSpace(jsonToLoad["EmbeddedInButtonID"].Value<String>()) ? Guid.Empty : Guid.Parse(jsonToLoad["EmbeddedInButtonID"].Value<String>()));
            _logger.Trace("Done loading progress bar from JSON");
        }

        public void LoadXml(XElement xmlToLoad)
        {
            // Every attribute read here is required, and min and max must be integer text for
            // Convert.ToInt32.
            Min = Convert.ToInt32(xmlToLoad.Attribute("min").Value);
            Max = Convert.ToInt32(xmlToLoad.Attribute("max").Value);
            Orientation = xmlToLoad.Attribute("orientation").Value;
            DisplayText = xmlToLoad.Attribute(XName.Get("display-text")).Value;
            EmbeddedInButtonID = (String.IsNullOrWhiteSpace(xmlToLoad.Attribute(XName.Get("embedded-button-id")).Value) ? Guid.Empty : Guid.Parse(xmlToLoad.Attribute(XName.Get("embedded-button-id")).Value));
            _logger.Trace("Done loading progress bar from XML");
        }

        protected override XElement ToXML()
        {
            _logger.Trace("Serializing progress bar {0} to XML", ID.ToString());
            XElement ret = new XElement(XName.Get("ProgressBar"),
                genBaseAttributes(),
                new XAttribute(XName.Get("min"), Min.ToString()),
                new XAttribute(XName.Get("max"), Max.ToString()),
                new XAttribute(XName.Get("orientation"), Orientation),
                new XAttribute(XName.Get("display-text"), DisplayText ?? String.Empty),
                new XAttribute(XName.Get("embedded-button-id"), EmbeddedInButtonID.ToString()),
                UIAttributes.GetXml()
                );
            _logger.Trace("Done serializing progress bar {0}", ID.ToString());
            return ret;
        }

        public override List<EventTemplateValidationError> Validate()
        {
            // Equal bounds are also rejected: Min 10 and Max 10 give an error, while Min 0 and Max
            // 100 pass.
            if (Min >= Max)
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error, null)
                {
                    ErrorMessage = String.Format("{0} has an invalid min-max range.", DisplayNameForValidation),
                    Resolutions = new String[2] { "Increase the max value to be higher than it's min", "Decrease the min to be lower than it's max" },
                    FriendlyName = "Min / Max limits"
                });
            // The range error is added to _errors before the base validation runs.
            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            base.ValidateEventItem(container);

            // Collects the ProgressBar-type actions that target this bar's ID across all action
            // items in the Actions category, which must be the only one of its kind for Single.
            var curActions = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions).Items.SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (IElementItemViewModel curActionList, ActionItemViewModel.ActionVM curAction) => new { curActionList, curAction }).Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.ProgressBar && c.curAction.TargetIDs.Any(curAT => curAT.ID == ID)).Select(c => c.curAction).ToList();

            // Unlike an unreferenced meta item, a progress bar that no action drives is an Error,
            // not a Warning.
            if (curActions.Count() == 0)
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error, null)
                {
                    ErrorMessage = String.Format("{0} is not included in any action sequence and thus it's value will never change.", DisplayNameForValidation),
                    Resolutions = new String[1] { "Be sure to have at least 1 action incrementing this progress bar" },
                    FriendlyName = "Progress Bar"
                });

            if (this.EmbeddedInButtonID != Guid.Empty)
            {
                // First takes the first ManualTriggers category and throws if there is none; only
                // that category's items are searched for the embedding button.
                var button = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers).Items.Any(curMT => curMT.ID == EmbeddedInButtonID);
                if (!button)
                    _errors.Add(new EventTemplateValidationError(this, "EmbeddedInButtonID", CALLAREL.Validation.ErrorLevel.Error, null)
                    {
                        ErrorMessage = String.Format("{0} is referencing a manual trigger / button which no longer exists.", DisplayNameForValidation),
                        Resolutions = new String[3] { "Embed the progress bar on another button", "Make progress bar independent (not embedded on any button)", "Remove progress bar" },
                        FriendlyName = "Progress Bar"
                    });
            }

            return _errors;
        }

    }
}
