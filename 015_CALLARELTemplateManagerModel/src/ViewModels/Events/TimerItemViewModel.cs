/*
 * Models a timer element of an event template whose only setting of its own is an upper limit in
 * seconds, clamped at zero. It loads that limit from XML or JSON through the property setter and
 * writes it back in a Timer element. ValidateEventItem scans the template's actions twice. A timer
 * that no action starts is an Error, and a timer that no action stops is a Warning, so a timer
 * with neither gets both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Xml.Linq;
using NLog;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.Validation;
using CALLAREL.TemplateManagerModel.TemplateModels;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class TimerItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon => "";

        /// <summary>
        /// As its description states, 0 means the timer has no upper limit.
        /// </summary>
        [Display(Name ="Upper Limit (s)", Description ="Upper limit of timer, set to 0 to ignore")]
        public int UpperLimitInSeconds {
            get { return _upperLimitInSeconds; }
            set {
                // Negative input is clamped rather than rejected: setting -5 stores 0. Both
                // loaders assign through this setter, so a negative saved value also loads as 0.
                if (value < 0)
                    value = 0;
                _upperLimitInSeconds = value;
            }
        }
        private int _upperLimitInSeconds = 0;

        public TimerItemViewModel() : base()
        {
        }

        public TimerItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);
        }

        public TimerItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
             this.UpperLimitInSeconds = jsonToLoad["UpperLimitInSeconds"].Value<Int32>();
            _logger.Trace("Done loading timer from JSON");
        }

        public void LoadXml(XElement xmlToLoad)
        {
            // The upper-limit-sec attribute is required and must be integer text; the value then
            // passes through the clamping setter.
            this.UpperLimitInSeconds = Convert.ToInt32(xmlToLoad.Attribute("upper-limit-sec").Value);
            _logger.Trace("Done loading timer from XML");
        }

        protected override XElement ToXML()
        {
            _logger.Trace("Serializing timer {0} to XML", this.ID.ToString());
            XElement ret = new XElement(XName.Get("Timer"),
                genBaseAttributes(),
                new XAttribute(XName.Get("upper-limit-sec"), UpperLimitInSeconds.ToString()),
                UIAttributes.GetXml()
                );
            _logger.Trace("Done serializing timer {0}", this.ID.ToString());
            return ret;
        }
        public override List<EventTemplateValidationError> Validate()
        {
            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            base.ValidateEventItem(container);

            // Finds the StartTimer actions that target this timer's ID among all actions of the
            // Actions category, which must be the only one of its kind for Single.
            var curActions = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions).Items.SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (IElementItemViewModel curActionList, ActionItemViewModel.ActionVM curAction) => new { curActionList, curAction }).Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.StartTimer && c.curAction.TargetIDs.Any(curAT => curAT.ID == ID)).Select(c => c.curAction).ToList();

            if (curActions.Count() == 0)
            {
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error, null)
                {
                    ErrorMessage = String.Format("{0} is not started in any action sequence.", DisplayNameForValidation),
                    Resolutions = new String[1] { String.Format("Be sure to have at least 1 action to start this timer") },
                    FriendlyName = "Timer"
                });
            }

            // Repeats the same scan for StopTimer actions; the start check and the stop check are
            // independent of each other.
            var curStopActions = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions).Items.SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (IElementItemViewModel curActionList, ActionItemViewModel.ActionVM curAction) => new { curActionList, curAction }).Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.StopTimer && c.curAction.TargetIDs.Any(curAT => curAT.ID == ID)).Select(c => c.curAction).ToList();

            if (curStopActions.Count() == 0)
            {
                // A timer that is never stopped still works, so this is only a Warning, unlike the
                // missing start above.
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Warning, null)
                {
                    ErrorMessage = String.Format("{0} is not stopped in any action sequence and will run forever once started.", DisplayNameForValidation),
                    Resolutions = new String[1] { String.Format("If applicable have at least 1 action to stop this timer (consider the 'stop event' trigger?).") },
                    FriendlyName = "Timer"
                });
            }
            // Returns the shared list, which also holds the errors added by the base validation.
            return _errors;
        }
    }
}
