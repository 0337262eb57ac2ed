/*
 * A meta item whose value comes from a sensor or data field, named by the Guid in Source. It can
 * be built empty, from an XML element or from JSON. The XML path reads a SourceSensor node through
 * LoadXml, then takes Source.Name from the current device configuration or from the reference data
 * hub sources. ValidateEventItem checks that an UpdateMetaItem action targets this item and that
 * the source still exists as a data field. ToXML writes the same SourceSensor node that LoadXml
 * reads, so the element and attribute names in both must match.
 */
using Newtonsoft.Json.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class SensorMetaItemViewModel : MetaItemViewModel
    {
        #region Public Properties

        public override string FontAwesomeIcon
        {
            get { return "fa fa-sliders"; }
        }

        public override MetaItemType ItemType
        {
            get { return MetaItemType.Sensor; }
        }

        public DTObj<Guid> Source { get; set; }

        public bool IsLabelLockedToSensorName { get; set; }

        #endregion Public Properties

        #region Class Constructors

        public SensorMetaItemViewModel() : base()
        {
            Source = new DTObj<Guid>();
        }

        /// <summary>
        /// base(xmlToLoad) runs first, then LoadXml replaces Source. If no SourceSensor node
        /// exists, Source stays as the empty object created here, and the name lookup below is
        /// skipped.
        /// </summary>
        public SensorMetaItemViewModel(XElement xmlToLoad, IDeviceConfigurationRepository configuration) : base(xmlToLoad)
        {
            Source = new DTObj<Guid>();
            LoadXml(xmlToLoad);

            // Guid.Empty means no source was chosen, so there is no name to look up.
            if (Source.ID != Guid.Empty)
            {
                // Device configuration models are checked first; a model that offers a display
                // name supplies it in place of its plain Name.
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source.ID))
                {
                    var deviceConfig = configuration.CurrentDeviceConfiguration.ConfigModels[Source.ID];
                    if (deviceConfig is CFEModel.Interfaces.IDisplayNameObject)
                        Source.Name = (deviceConfig as CFEModel.Interfaces.IDisplayNameObject).DisplayName;
                    else
                        Source.Name = deviceConfig.Name;
                }
                else
                {
                    // Falls back to the shared reference data hub categories when no configuration
                    // is loaded or the ID is not one of its models.
                    if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(Source.ID, out DataFieldCatModel dataFieldCatModel))
                    {
                        Source.Name = dataFieldCatModel.Name;
                    }
                    else
                    {
                        // An unknown ID is only logged; the item still loads, with Source.Name
                        // left unset.
                        _logger.Error("Invalid Source ID ({0}) found for MetaItem {1} ({2}).", Source.ID, Name, ID);
                    }
                }
            }
        }

        public SensorMetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            // A blank or whitespace ID becomes Guid.Empty; any other text must parse as a Guid, or
            // Guid.Parse throws.
            var sourceIDString = jsonToLoad["Source"]["ID"].Value<string>();

            Source = new DTObj<Guid>()
            {
                ID = string.IsNullOrWhiteSpace(sourceIDString) ? Guid.Empty : Guid.Parse(sourceIDString)
            };

            // Unlike the XML constructor, this path never looks up Source.Name.
            IsLabelLockedToSensorName = jsonToLoad["IsLabelLockedToSensorName"].Value<bool>();

            _logger.Trace("Done loading sensor meta item from JSON");
        }

        #endregion Class Constructors

        #region Public Methods

        /// <summary>
        /// Reads the first SourceSensor descendant. Guid.Parse and bool.Parse throw if the
        /// source-id or lock-label-to-name attribute holds malformed text, and a missing attribute
        /// throws when .Value is read.
        /// </summary>
        public void LoadXml(XElement xmlToLoad)
        {
            var sourceElement = xmlToLoad.Descendants("SourceSensor").FirstOrDefault();

            if (sourceElement == null)
            {
                _logger.Error("Error loading sensor meta item for {0}, no SourceSensor node found in xml to load!", this.ID);
                // Returning here leaves Source and IsLabelLockedToSensorName as they were.
                return;
            }

            Source = new DTObj<Guid>()
            {
                ID = Guid.Parse(sourceElement.Attribute("source-id").Value)
            };

            IsLabelLockedToSensorName = bool.Parse(sourceElement.Attribute("lock-label-to-name").Value);

            _logger.Trace("Done loading sensor meta item from XML");
        }

        public override List<TemplateManagerModel.Validation.EventTemplateValidationError> Validate()
        {
            return base.Validate();
        }

        /// <summary>
        /// The result of base.ValidateEventItem is discarded; this method returns _errors after the
        /// checks below have added their findings to it.
        /// </summary>
        public override List<TemplateManagerModel.Validation.EventTemplateValidationError> ValidateEventItem(TemplateModels.EventTemplate container)
        {
            base.ValidateEventItem(container);

            // Single throws unless there is exactly one Actions category. The query flattens the
            // actions of every item in that category and keeps the UpdateMetaItem actions whose
            // TargetIDs include this item's ID.
            var actionSequenceList = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions).Items
                .SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (curActionList, curAction) => new { curActionList, curAction })
                .Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.UpdateMetaItem && c.curAction.TargetIDs.Any(curAT => curAT.ID == ID))
                .Select(c => c.curAction).ToList();

            // This is only a warning: the template stays usable, but the item's value never
            // changes.
            if (actionSequenceList.Count() == 0)
            {
                _errors.Add(new TemplateManagerModel.Validation.EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Warning)
                {
                    ErrorMessage = string.Format("{0} is not included in any action sequence and thus it's value will never change.", DisplayNameForValidation),
                    Resolutions = new string[] { "Be sure to have at least 1 action updating this meta item" },
                    FriendlyName = "MetaItem"
                });
            }

            // A source that passes IsReferenceSource is accepted as it is. Any other source ID
            // must be a device configuration model, and that model must be a
            // DataFieldDefinitionModel; each failed check is reported as critical.
            if (Source != null && Source.ID != Guid.Empty)
            {
                if (!container.IsReferenceSource(Source.ID))
                {
                    if (!container.DevCfg.ConfigModels.ContainsKey(Source.ID))
                    {
                        _errors.Add(new TemplateManagerModel.Validation.EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Critical)
                        {
                            ErrorMessage = string.Format("{0} does not have a valid source specified (no longer exists)", DisplayNameForValidation),
                            Resolutions = new string[] { "Save and refresh the page to get the latest sensor configuration", "Choose appropriate datafield source for this sensor meta item." }
                        });
                    }
                    else if (container.DevCfg.ConfigModels[Source.ID] is DataFieldDefinitionModel == false)
                    {
                        _errors.Add(new TemplateManagerModel.Validation.EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Critical)
                        {
                            ErrorMessage = string.Format("{0} does not have a valid datafield specified as it's source", DisplayNameForValidation),
                            Resolutions = new string[] { "Choose appropriate datafield source for this sensor meta item." }
                        });
                    }
                }
            }
            else
            {
                // A null Source, or an ID of Guid.Empty, is reported as a critical missing source.
                _errors.Add(new TemplateManagerModel.Validation.EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Critical)
                {
                    ErrorMessage = string.Format("{0} does not have a specified source", DisplayNameForValidation),
                    Resolutions = new string[] { "Choose appropriate datafield source for this sensor meta item" }
                });
            }

            return _errors;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Adds a SourceSensor child to the base element. bool.ToString writes True or False, which
        /// bool.Parse in LoadXml reads back.
        /// </summary>
        protected override XElement ToXML()
        {
            _logger.Trace("Serializing sensor meta item {0} to XML", ID.ToString());
            var metaItemElement = base.ToXML();
            metaItemElement.Add(new XElement("SourceSensor",
                    new XAttribute("source-id", Source.ID.ToString()),
                    new XAttribute("lock-label-to-name", IsLabelLockedToSensorName.ToString())
                    ));

            _logger.Trace("Done serializing sensor meta item {0}", ID.ToString());

            return metaItemElement;
        }

        #endregion Protected Methods
    }
}
