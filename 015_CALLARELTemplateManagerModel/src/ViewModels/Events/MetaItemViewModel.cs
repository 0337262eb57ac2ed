/*
 * Provides the common base for event-template meta items and the factories that rebuild them from
 * saved XML or JSON. FromXML chooses the item type from the enum name in the type attribute and,
 * for manual items, from a data-type attribute. ParseJSON chooses from the integer ItemType and,
 * for manual items, from the last word of ToStringExpanded. Both return null for unrecognised
 * input, but only FromXML catches exceptions. ToXML writes the MetaItem element, and the type
 * attribute it writes is what FromXML later reads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.Validation;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public abstract class MetaItemViewModel : ElementItemBaseViewModel
    {
        /// <summary>
        /// XML stores these members by name and JSON by their integer value (DateTime 0 through
        /// Global 4). Renaming a member therefore breaks saved XML, and reordering one breaks saved
        /// JSON.
        /// </summary>
        public enum MetaItemType { DateTime, Manual, Sensor, Summary, Global};

        /// <summary>
        /// Subclasses override this; the value becomes the type attribute in ToXML and the ItemType
        /// that ParseJSON switches on.
        /// </summary>
        public virtual MetaItemType ItemType => MetaItemType.DateTime;

        /// <summary>
        /// Returns null instead of throwing for a null node, a node not named MetaItem, an
        /// unmatched type, or any exception raised while parsing, so callers must check for null.
        /// </summary>
        public static IElementItemViewModel FromXML(XElement metaItemElement, IDeviceConfigurationRepository configuration)
        {
            NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

            if (metaItemElement == null)
            {
                _logger.Error("Error parsing EventTemplate MetaItem!  Passed node is null.");
                return null;
            }
            if (metaItemElement.Name.LocalName != "MetaItem")
            {
                _logger.Error("Error parsing EventTemplate MetaItem!  Passed node is not a meta item: " + metaItemElement.ToString());
                return null;
            }
            try
            {
                _logger.Trace("Creating new Meta Item of type: " + metaItemElement.Attribute("type").Value);
                // Enum.Parse expects a member name such as Global; a missing attribute or an
                // unknown name throws, and the catch below handles it.
                MetaItemType metaItemType = (MetaItemType)Enum.Parse(typeof(MetaItemType), metaItemElement.Attribute("type").Value);
                switch (metaItemType)
                {
                    case MetaItemType.DateTime:
                        return new DateTimeMetaItemViewModel(metaItemElement);
                    case MetaItemType.Sensor:
                        return new SensorMetaItemViewModel(metaItemElement, configuration);
                    case MetaItemType.Manual:
                        // Manual items are generic over their value type, which the data-type
                        // attribute selects; any value other than int, double or string yields
                        // null.
                        if (metaItemElement.Attribute("data-type").Value == "int")
                            return new ManualMetaItemViewModel<int>(metaItemElement);
                        if (metaItemElement.Attribute("data-type").Value == "double")
                            return new ManualMetaItemViewModel<double>(metaItemElement);
                        if (metaItemElement.Attribute("data-type").Value == "string")
                            return new ManualMetaItemViewModel<string>(metaItemElement);
                        _logger.Error("Error parsing EventTemplate MetaItem (no matching manual meta item type)!  XML:" + metaItemElement.ToString());
                        return null;
                    case MetaItemType.Global:
                        return new GlobalMetaItemViewModel(metaItemElement, configuration);
                    // Sensor, Global and Summary items also receive the device configuration,
                    // while DateTime and Manual items are built from the XML alone.
                    case MetaItemType.Summary:
                        return new SummaryMetaItemViewModel(metaItemElement, configuration);
                    default:
                        _logger.Error("Error parsing EventTemplate MetaItem!  XML:" + metaItemElement.ToString());
                        return null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error parsing EventTemplate MetaItem!  XML: {0}", metaItemElement.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns null for an integer with no matching member or for an unrecognised manual data
        /// type; exceptions from reading tokens or from constructors reach the caller.
        /// </summary>
        public static MetaItemViewModel ParseJSON(JToken metaItemObject)
        {
            MetaItemViewModel retVal = null;
            // Value<Int32> means the JSON stores the enum as a number, not as a name.
            MetaItemType type = (MetaItemType)metaItemObject["ItemType"].Value<Int32>();
            switch (type)
            {
                case MetaItemType.DateTime:
                    retVal = new DateTimeMetaItemViewModel(metaItemObject);
                    break;
                case MetaItemType.Manual:
                    string metaItemDataType = metaItemObject["ToStringExpanded"].Value<String>();
                    // Keeps the text after the last space; for example, a value ending in " Int32"
                    // yields "Int32". Substring keeps the leading space, and Trim removes it.
                    metaItemDataType = metaItemDataType.Substring(metaItemDataType.LastIndexOf(" ")).Trim();
                    // These cases use .NET type names (Int32, Double, String), unlike the
                    // lowercase int/double/string used in XML.
                    switch(metaItemDataType)
                    {
                        case "Int32":
                            retVal = new ManualMetaItemViewModel<int>(metaItemObject);
                            break;
                        case "Double":
                            retVal = new ManualMetaItemViewModel<double>(metaItemObject);
                            break;
                        case "String":
                            retVal = new ManualMetaItemViewModel<string>(metaItemObject);
                            break;
                    }
                    break;
                case MetaItemType.Sensor:
                    // Each JSON constructor here takes only the token, with no device
                    // configuration.
                    retVal = new SensorMetaItemViewModel(metaItemObject);
                    break;
                case MetaItemType.Global:
                    retVal = new GlobalMetaItemViewModel(metaItemObject);
                    break;
                case MetaItemType.Summary:
                    retVal = new SummaryMetaItemViewModel(metaItemObject);
                    break;
            }

            return retVal;
        }

        public MetaItemViewModel() : base()
        {
        }

        public MetaItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
        }

        public MetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
        }

        protected override XElement ToXML()
        {
            _logger.Trace("Serializing MetaItem {0} to XML", this.ID.ToString());
            // GlobalMetaItemViewModel calls this and appends its SourceGMI child to the returned
            // element.
            return new XElement(XName.Get("MetaItem"),
                genBaseAttributes(),
                new XAttribute(XName.Get("type"), Enum.GetName(typeof(MetaItemType), ItemType)),
                UIAttributes.GetXml()
                );
        }
        public override List<EventTemplateValidationError> Validate()
        {
            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // Base results collect in _errors, which is returned so subclasses can add to the same
            // list.
            base.ValidateEventItem(container);
            return _errors;
        }
    }
}
