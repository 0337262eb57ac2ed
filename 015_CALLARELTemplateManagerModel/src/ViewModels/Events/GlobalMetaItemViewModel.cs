/*
 * Represents an event-template meta item whose value comes from a global source, identified by a
 * GUID in the device configuration. Loading from XML reads the source-id attribute of a SourceGMI
 * element and then looks up a readable name for it in the current device configuration. Loading
 * from JSON restores only the ID. ToXML appends the SourceGMI element to the MetaItem element that
 * the base class builds, so XML saving and XML loading match. ValidateEventItem warns when no
 * action in the template updates this item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CALLAREL.CFEModel.Models;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class GlobalMetaItemViewModel : MetaItemViewModel
    {
        public override string FontAwesomeIcon => "fa fa-globe";

        public override MetaItemType ItemType => MetaItemType.Global;

        /// <summary>
        /// Holds the source's ID and, after XML loading, its resolved name; every constructor
        /// assigns it, so it is not null after construction.
        /// </summary>
        public DTObj<Guid> Source { get; set; }

        public GlobalMetaItemViewModel() : base()
        {
            Source = new DTObj<Guid>();
        }

        /// <summary>
        /// The base constructor runs first, so ID and Name are already set for the error log below
        /// when the source ID cannot be resolved.
        /// </summary>
        public GlobalMetaItemViewModel(XElement xmlToLoad, ElroDor.Interfaces.IDeviceConfigurationRepository configuration) : base(xmlToLoad)
        {
            Source = new DTObj<Guid>();
            LoadXml(xmlToLoad);

            // If there is no SourceGMI node, LoadXml leaves Source empty, so the name lookup is
            // skipped.
            if (Source.ID != Guid.Empty)
            {
                // The name is resolved only when a configuration is loaded and contains the ID;
                // otherwise an error is logged and Source.Name keeps its unset value.
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source.ID))
                {
                    ConfigModel model = configuration.CurrentDeviceConfiguration.ConfigModels[Source.ID];
                    // A model that exposes a display name is shown by that name in preference to
                    // its plain Name.
                    if (model is CFEModel.Interfaces.IDisplayNameObject)
                        Source.Name = (model as CFEModel.Interfaces.IDisplayNameObject).DisplayName;
                    else
                        Source.Name = model.Name;
                }
                else
                {
                    _logger.Error("Invalid Source ID ({0}) found for MetaItem {1} ({2}).", Source.ID, Name, ID);
                }
            }
        }

        public GlobalMetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            // A blank or whitespace ID becomes Guid.Empty; any other text must be a valid GUID or
            // Guid.Parse throws. No configuration is passed in here, so Source.Name is not filled.
            string sourceGuid = jsonToLoad["Source"]["ID"].Value<String>();
            Source = new DTObj<Guid>() { ID = (String.IsNullOrWhiteSpace(sourceGuid) ? Guid.Empty : Guid.Parse(sourceGuid)) };
            _logger.Trace("Done loading global meta item from JSON");
        }

        public void LoadXml(XElement xmlToLoad)
        {
            // Descendants searches the whole subtree, and only the first SourceGMI element found
            // is used.
            XElement globalMetaItemNode = xmlToLoad.Descendants("SourceGMI").FirstOrDefault();
            if (globalMetaItemNode == null)
            {
                _logger.Error("Error loading global meta item for {0}, no SourceGMI node found in xml to load!", ID);
                return;
            }

            // Guid.Parse throws on a malformed id; when this is reached through
            // MetaItemViewModel.FromXML, that method catches the exception and returns null.
            Source = new DTObj<Guid>() { ID = Guid.Parse(globalMetaItemNode.Attribute("source-id").Value) };
            _logger.Trace("Done loading global meta item from XML");
        }

        protected override XElement ToXML()
        {
            _logger.Trace("Serializing sensor meta item {0} to XML", this.ID.ToString());
            // The base builds the MetaItem element with its type attribute; the SourceGMI child
            // added here is what LoadXml reads back.
            XElement ret = base.ToXML();
            ret.Add(new XElement(XName.Get("SourceGMI"),
                new XAttribute(XName.Get("source-id"), Source.ID.ToString())
                ));
            _logger.Trace("Done serializing global meta item {0}", this.ID.ToString());
            return ret;
        }
        public override List<EventTemplateValidationError> Validate()
        {
            return base.Validate();
        }
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // The base call adds its own findings to the shared _errors list, which this method
            // extends and returns.
            base.ValidateEventItem(container);

            // Flattens every action of every item in the Actions category and keeps the
            // UpdateMetaItem actions whose targets include this item's ID; Single throws unless
            // exactly one Actions category exists.
            var curActions = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions).Items.SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (IElementItemViewModel curActionList, ActionItemViewModel.ActionVM curAction) => new { curActionList, curAction }).Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.UpdateMetaItem && c.curAction.TargetIDs.Any(curAT => curAT.ID == ID)).Select(c => c.curAction).ToList();

            // An unreferenced meta item is only a Warning, because the template still runs but
            // this value stays constant.
            if (curActions.Count() == 0)
                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Warning, null)
                {
                    ErrorMessage = String.Format("{0} is not included in any action sequence and thus it's value will never change.", DisplayNameForValidation),
                    Resolutions = new String[1] { "Be sure to have at least 1 action updating this meta item" },
                    FriendlyName = "MetaItem"
                });

            return _errors;
        }
    }
}
