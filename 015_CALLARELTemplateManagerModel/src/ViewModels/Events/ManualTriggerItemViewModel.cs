/*
 * Models a manual trigger: a button that starts action sequences. It carries press and ordering
 * flags, an optional button group, descriptive text and a help URL. An item is built empty, from
 * XML (the base constructor runs, then LoadXml) or from JSON. ToXML writes the attributes LoadXml
 * reads, leaves out optional text that is null, and adds trigger elements and UI attributes.
 * Validate checks the item on its own: that it triggers some action and that any help URL is
 * usable. ValidateEventItem checks it against the template, covering button group size and
 * progress bars embedded in this button.
 */
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.CustomAttributes;
using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ManualTriggerItemViewModel : TriggerItemBaseViewModel
    {
        public override string FontAwesomeIcon
        {
            get { return "\uf245"; }
        }


        /// <summary>
        /// In XML these three flags default to false when their attribute is absent, but ToXML
        /// always writes them.
        /// </summary>
        public bool IsMultiPress { get; set; }
        public bool IsForcedOrder { get; set; }
        public bool IsRepeatingSequence { get; set; }

        /// <summary>
        /// Null means the trigger belongs to no group. ToXML then omits the attribute and
        /// ValidateEventItem skips the group check.
        /// </summary>
        [Display(Name = "Group Name")]
        public string ButtonGroupName { get; set; } = null;

        public string Description { get; set; }
        public string SubTitle { get; set; }

        [Display(Name = "Help URL")]
        public string HelpURL { get; set; }

        /// <summary>
        /// Prefers the theme name when it is non-blank and otherwise falls back to the hex
        /// background colour. Example: a blank KendoTheme with a BackgroundColor_HEX value gives
        /// that colour.
        /// </summary>
        [IsHTMLData("DefaultBackground")]
        public string DefaultBackground { get { return !string.IsNullOrWhiteSpace(UIAttributes.KendoTheme) ? UIAttributes.KendoTheme : UIAttributes.BackgroundColor_HEX; } }

        public ProgressBarItemViewModel ProgressBar { get; set; } = null;

        public ManualTriggerItemViewModel()
        {
            // Only this constructor sets the label to Top; the XML and JSON constructors keep
            // whatever the base sets.
            NamePosition = LabelAlignment.Top;
        }

        public ManualTriggerItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);
        }

        public ManualTriggerItemViewModel(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
        {
            // Unlike LoadXml, there is no per-key fallback here, so every key read below is
            // expected to be present in the JSON.
            IsMultiPress = jsonToLoad["IsMultiPress"].Value<bool>();
            IsForcedOrder = jsonToLoad["IsForcedOrder"].Value<bool>();
            IsRepeatingSequence = jsonToLoad["IsRepeatingSequence"].Value<bool>();
            ButtonGroupName = jsonToLoad["ButtonGroupName"].Value<string>();

            //Now the extra descriptive fields
            Description = jsonToLoad["Description"].Value<string>();
            SubTitle = jsonToLoad["SubTitle"].Value<string>();
            HelpURL = jsonToLoad["HelpURL"].Value<string>();

            _logger.Trace("Done loading Manual Trigger from JSON");
        }

        public void LoadXml(XElement xmlToLoad)
        {
            // bool.Parse accepts only "true" or "false" (any case) and throws on any other value.
            IsMultiPress = xmlToLoad.Attribute("multi-press") != null ? bool.Parse(xmlToLoad.Attribute("multi-press").Value) : false;
            IsForcedOrder = xmlToLoad.Attribute("forced-order") != null ? bool.Parse(xmlToLoad.Attribute("forced-order").Value) : false;
            IsRepeatingSequence = xmlToLoad.Attribute("repeating-sequence") != null ? bool.Parse(xmlToLoad.Attribute("repeating-sequence").Value) : false;
            // Absent attributes stay null, so ToXML leaves them out again and a load-then-save
            // keeps them absent.
            ButtonGroupName = xmlToLoad.Attribute("button-group") != null ? xmlToLoad.Attribute("button-group").Value : null;

            //Now the extra descriptive fields
            Description = xmlToLoad.Attribute("description") != null ? xmlToLoad.Attribute("description").Value : null;
            SubTitle = xmlToLoad.Attribute("subtitle") != null ? xmlToLoad.Attribute("subtitle").Value : null;
            HelpURL = xmlToLoad.Attribute("help-url") != null ? xmlToLoad.Attribute("help-url").Value : null;

            _logger.Trace("Done loading Manual Trigger from XML");
        }

        protected override XElement ToXML()
        {
            _logger.Trace("Serializing Manual Trigger {0} to XML", ID.ToString());
            // XElement skips null content, so each conditional that yields null simply drops that
            // attribute.
            XElement mtXML = new XElement("ManualTrigger",
                                            genBaseAttributes(),
                                            new XAttribute("multi-press", IsMultiPress.ToString()),
                                            new XAttribute("forced-order", IsForcedOrder.ToString()),
                                            new XAttribute("repeating-sequence", IsRepeatingSequence.ToString()),
                                            ButtonGroupName != null ? new XAttribute("button-group", ButtonGroupName) : null,
                                            //Contents
                                            Description != null ? new XAttribute("description", Description) : null,
                                            SubTitle != null ? new XAttribute("subtitle", SubTitle) : null,
                                            HelpURL != null ? new XAttribute("help-url", HelpURL) : null,
                                            //Items contained in this Template
                                            genTriggerElements(),
                                            UIAttributes.GetXml()
                );
            _logger.Trace("Done serializing Manual Trigger {0}", ID.ToString());
            return mtXML;
        }

        public override List<EventTemplateValidationError> Validate()
        {
            // An empty TriggeredActions list is an error, because pressing the trigger would start
            // nothing.
            if (TriggeredActions.Count() == 0)
            {
                _errors.Add(new EventTemplateValidationError(this, "TriggeredActions", CALLAREL.Validation.ErrorLevel.ERROR, null)
                {
                    ErrorMessage = string.Format("{0} does not trigger any action sequence.", DisplayNameForValidation),
                    Resolutions = new string[] { "Select at least 1 action sequence to start via this trigger" }
                });
            }

            //Check help URL is good if it exists
            if (!string.IsNullOrWhiteSpace(HelpURL))
            {
                // Only absolute http or https addresses pass. A relative path or an ftp address
                // fails, while a blank URL skips this check entirely.
                bool urlIsGood = Uri.TryCreate(HelpURL, UriKind.Absolute, out Uri uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
                if(!urlIsGood)
                {
                    _errors.Add(new EventTemplateValidationError(this, "Manual Trigger HelpURL", CALLAREL.Validation.ErrorLevel.ERROR, null)
                    {
                        ErrorMessage = string.Format("{0} has an invalid help URL.", DisplayNameForValidation),
                        Resolutions = new string[] { "Fix or remove the help URL associated with this trigger" }
                    });
                }
            }

            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(TemplateModels.EventTemplate container)
        {
            // The base return value is ignored; all findings are collected in _errors and returned
            // at the end.
            base.ValidateEventItem(container);
            //If in a button group, make sure that the group has more than 1 button
            if (!string.IsNullOrWhiteSpace(ButtonGroupName))
            {
                // Single requires exactly one ManualTriggers category. Cast throws if that
                // category holds any other item type.
                var manualTriggers = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers).Items.Cast<ManualTriggerItemViewModel>();
                // String equality here is case-sensitive, and the group includes this trigger
                // itself. Example: this trigger and one other in the same group give a count of 2,
                // so no error; a count of 1 means it is alone.
                var tmpGroup = manualTriggers.Where(curButton => curButton.ButtonGroupName == ButtonGroupName);
                if (tmpGroup.Count() == 1)
                {
                    _errors.Add(new EventTemplateValidationError(this, "Button Group", CALLAREL.Validation.ErrorLevel.ERROR, null)
                    {
                        ErrorMessage = string.Format("{0} is the only manual trigger it's button group.", DisplayNameForValidation),
                        Resolutions = new string[] { "Add more buttons/triggers to the group", string.Format("Remove the {0} from the group (effectively deleting the group)", DisplayNameForValidation) }
                    });
                }
            }

            //If this button has a linked/embedded progress bar, warn if it is part of more than 1
            var progressBars = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.ProgressBars).Items.Cast<ProgressBarItemViewModel>();
            // Counts the progress bars whose EmbeddedInButtonID equals this ID. Zero or one is
            // accepted, while two or more produce a warning rather than an error.
            var myProgressBars = progressBars.Where(curPB => curPB.EmbeddedInButtonID == ID);
            if(myProgressBars.Count() > 1)
            {
                _errors.Add(new EventTemplateValidationError(this, "Progress Bars", CALLAREL.Validation.ErrorLevel.WARNING, null)
                {
                    ErrorMessage = string.Format("{0} has multiple progress bars referencing it, max allowed is 1.", DisplayNameForValidation),
                    Resolutions = new string[] { "Remove the reference to this button from all progress bars except one (1)" }
                });
            }

            return _errors;
        }

    }
}
