/*
 * Models one alarm element of an event template: how it is displayed, how important it is, and an
 * EventAlarm holding its title, message and global-acknowledge flag. An item is built empty, from
 * XML (the base constructor runs, then LoadXml) or from a JSON token. ToXML writes the same
 * attribute names that LoadXml reads, so saved XML loads back. Validate adds title and message
 * findings to the shared _errors list and then hands off to the base Validate. ValidateEventItem
 * looks through the containing template for an Alarm action aimed at this item's ID.
 */
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.CustomAttributes;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.NotificationModel;
using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class AlarmItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon
        {
            get { return "\uf0f3"; }
        }

        /// <summary>
        /// Details of the alarm to show
        /// </summary>
        public EventAlarm AlarmDetails { get; set; }

        /// <summary>
        /// How should the alarm be presented to the user
        /// </summary>
        [Display(Name = "Display Mode")]
        public string Mode { get; set; } = NotificationDisplayStyle.NOTIFY.ToString();

        /// <summary>
        /// How important is this alarm
        /// </summary>
        [Display(Name = "Importance")]
        public string Importance { get; set; } = EventAlarm.AlarmLevel.Informative.ToString();

        /// <summary>
        /// Default constructor
        /// </summary>
        public AlarmItemViewModel()
        {
            UIAttributes = new UIInfo() { IsCustomizable = false }; //Do not allow customization of the Alarm, standard look only
            NamePosition = LabelAlignment.Hidden; //Typically we don't show the name
            ShowLabelPosition = false;
        }

        /// <summary>
        /// Construct from an xml element
        /// </summary>
        /// <param name="xmlToLoad"></param>
        public AlarmItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);
            // These run after LoadXml and after the base constructor, so they overwrite whatever
            // UI settings were set while loading the XML.
            UIAttributes = new UIInfo() { IsCustomizable = false }; //Do not allow customization of the Alarm, standard look only
            NamePosition = LabelAlignment.Hidden; //Typically we don't show the name
            ShowLabelPosition = false;
        }

        /// <summary>
        /// Construct from JSON
        /// </summary>
        /// <param name="jsonToLoad"></param>
        public AlarmItemViewModel(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
        {
            UIAttributes = new UIInfo() { IsCustomizable = false }; //Do not allow customization of the Alarm, standard look only
            NamePosition = LabelAlignment.Hidden; //Typically we don't show the name
            ShowLabelPosition = false;

            // A missing key falls back to the same defaults as the property initializers and
            // LoadXml: NOTIFY and Informative.
            Mode = (jsonToLoad["Mode"] != null) ? jsonToLoad["Mode"].Value<string>() : NotificationDisplayStyle.NOTIFY.ToString();
            Importance = (jsonToLoad["Importance"] != null) ? jsonToLoad["Importance"].Value<string>() : EventAlarm.AlarmLevel.Informative.ToString();

            // ID is already set at this point because the base constructor runs before this body.
            // The "AlarmDetails" object and its three keys are required; indexing into a missing
            // object throws.
            AlarmDetails = new EventAlarm()
            {
                AlarmModelID = this.ID,
                IsGlobalAcknowledge = jsonToLoad["AlarmDetails"]["IsGlobalAcknowledge"].Value<bool>(),
                Title = jsonToLoad["AlarmDetails"]["Title"].Value<string>(),
                TxtMessage = jsonToLoad["AlarmDetails"]["TxtMessage"].Value<string>()
            };
            _logger.Trace("Done loading Alarm from JSON");
        }

        /// <summary>
        /// Load in data from XElement
        /// </summary>
        /// <param name="xmlToLoad"></param>
        public void LoadXml(XElement xmlToLoad)
        {
            // Mode and Importance are assigned first because the EventAlarm initializer below
            // parses both of them.
            Mode = (xmlToLoad.Attribute("mode") != null) ? xmlToLoad.Attribute("mode").Value : NotificationDisplayStyle.NOTIFY.ToString();
            Importance = (xmlToLoad.Attribute("importance") != null) ? xmlToLoad.Attribute("importance").Value : EventAlarm.AlarmLevel.Informative.ToString();

            // bool.Parse accepts only "true" or "false" (any case) and throws otherwise. The
            // "title" and "text" attributes are required, and a missing one makes .Value throw.
            // Enum.Parse is case-sensitive and throws ArgumentException on an unknown name:
            // "NOTIFY" parses, "notify" does not.
            AlarmDetails = new EventAlarm()
            {
                AlarmModelID = this.ID,
                IsGlobalAcknowledge = (xmlToLoad.Attribute("global-acknowledge") != null) ? bool.Parse(xmlToLoad.Attribute("global-acknowledge").Value) : false,
                Title = xmlToLoad.Attribute("title").Value,
                TxtMessage = xmlToLoad.Attribute("text").Value,
                DisplayStyle = (NotificationDisplayStyle)Enum.Parse(typeof(NotificationDisplayStyle), Mode),
                Level = (EventAlarm.AlarmLevel)Enum.Parse(typeof(EventAlarm.AlarmLevel), Importance)
            };
            _logger.Trace("Done loading Alarm from XML");
        }

        /// <summary>
        /// Return the XML
        /// </summary>
        protected override XElement ToXML()
        {
            _logger.Trace("Serializing Alarm {0} to XML", ID.ToString());
            // The global-acknowledge flag is written with bool.ToString as "True" or "False",
            // which bool.Parse in LoadXml reads back. AlarmDetails and its Title and TxtMessage
            // must be non-null here, because XAttribute rejects a null value.
            XElement mtXML = new XElement("Alarm",
                                            genBaseAttributes(),
                                            new XAttribute("mode", Mode),
                                            new XAttribute("importance", Importance),
                                            new XAttribute("global-acknowledge", AlarmDetails.IsGlobalAcknowledge.ToString()),
                                            new XAttribute("title", AlarmDetails.Title),
                                            new XAttribute("text", AlarmDetails.TxtMessage)
                                         );
            _logger.Trace("Done serializing Alarm {0}", ID.ToString());
            return mtXML;
        }

        /// <summary>
        /// Validate this VM
        /// </summary>
        /// <returns></returns>
        public override List<EventTemplateValidationError> Validate()
        {
            //Error if Title is missing or empty
            if (string.IsNullOrWhiteSpace(AlarmDetails.Title))
            {
                // Blank covers null, empty and whitespace-only. Findings are added to _errors
                // rather than returned directly.
                _errors.Add(new EventTemplateValidationError(this, "Title", CALLAREL.Validation.ErrorLevel.ERROR, null)
                {
                    ErrorMessage = string.Format("{0} does not have a valid title.", DisplayNameForValidation),
                    Resolutions = new string[] { "Enter an appropriate title for your alarm to display when it opens" }
                });
            }

            //Error if Text is missing or empty
            if (string.IsNullOrWhiteSpace(AlarmDetails.TxtMessage))
            {
                _errors.Add(new EventTemplateValidationError(this, "TxtMessage", CALLAREL.Validation.ErrorLevel.ERROR, null)
                {
                    ErrorMessage = string.Format("{0} does not have a valid message.", DisplayNameForValidation),
                    Resolutions = new string[] { "Enter an appropriate message for your alarm to display when it opens" }
                });
            }

            //Warning if both title and message are empty
            if (string.IsNullOrWhiteSpace(AlarmDetails.TxtMessage) && string.IsNullOrWhiteSpace(AlarmDetails.Title))
            {
                // Example: when both fields are blank, _errors gains three entries, the Title
                // error, the TxtMessage error and this warning.
                _errors.Add(new EventTemplateValidationError(this, "TxtMessage", CALLAREL.Validation.ErrorLevel.WARNING, null)
                {
                    ErrorMessage = string.Format("{0} does not have a valid title or message.", DisplayNameForValidation),
                    Resolutions = new string[] { "Enter an appropriate title and/or message for your alarm to display when it opens" }
                });
            }

            return base.Validate();
        }

        /// <summary>
        /// Additional validation of an item when checked by its container (aka the event)
        /// </summary>
        /// <param name="container"></param>
        public override List<EventTemplateValidationError> ValidateEventItem(TemplateModels.EventTemplate container)
        {
            // The base method's return value is ignored; this method returns the shared _errors
            // list instead.
            base.ValidateEventItem(container);

            //Does this get included in any action sequences at all?
            var myActions = container.ViewModel.Categories
                                             .Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions)
                                             .Items
                                             .SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (curActionList, curAction) => new { curActionList, curAction })
                                             .Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.Alarm && c.curAction.TargetIDs.Any(curAT => curAT.ID == this.ID))
                                             .Select(c => c.curAction)
                                             .ToList()
            ;
            // myActions flattens the actions of every item in the Actions category. It keeps those
            // of type Alarm whose TargetIDs include this ID. Single throws unless there is exactly
            // one Actions category. An item that is not an ActionItemViewModel becomes null
            // through the "as" cast and then fails when its Actions are read. Example: two action
            // lists, one of which holds an Alarm action aimed at this ID, give a count of 1 and no
            // warning.
            if (myActions.Count() == 0)
            {
                // Passing null as the property name attaches the warning to the item as a whole
                // rather than to one field.
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.WARNING, null)
                {
                    ErrorMessage = string.Format("{0} is not included in any action sequence and thus will not be triggered.", DisplayNameForValidation),
                    Resolutions = new string[] { string.Format("Be sure to have at least 1 action firing off this alarm", string.Empty) },
                    FriendlyName = "Alarm"
                });
            }

            return _errors;
        }
    }
}
