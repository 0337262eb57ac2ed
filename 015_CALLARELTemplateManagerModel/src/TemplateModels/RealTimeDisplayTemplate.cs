/*
 * Keeps the settings of a real-time display template and moves them between XML, a view model and
 * the device configuration. The settings are a font size, two "show everything" flags for messages
 * and data fields, and a list of display items. GetXml writes the font size, a DisplayFilter
 * element carrying both flags, and one DisplayItem per list entry; LoadXml reads the same layout
 * back. When either flag is set on load, the item list is not taken from the XML. Instead
 * GetFilteredDisplayItems and its three helpers rebuild it from the current device configuration.
 * ToViewModel and UpdateFromViewModel copy the same fields to and from
 * RealTimeDisplayTemplateViewModel, including ParentId, which the XML does not carry.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;


namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class RealTimeDisplayTemplate : EditableTemplateModel
    {
        /// <summary>
        /// The items to display. UpdateFromViewModel and the flag branch of LoadXml replace this
        /// list, while the XML branch of LoadXml appends to whatever it already holds.
        /// </summary>
        public List<DisplayTemplateModelItem> displayItemCollection { get; set; }
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public bool filterAllMessages { get; set; }
        public bool filterAllDatafields { get; set; }

        /// <summary>
        /// Starts at 1. LoadXml keeps the current value when the font-size attribute is missing or
        /// is not an integer.
        /// </summary>
        public int fontSize { get; set; } = 1;

        /// <summary>
        /// The list starts empty and both flags start false. A new template therefore serializes as
        /// allMessages="False" allDatafields="False" with no DisplayItem children.
        /// </summary>
        public RealTimeDisplayTemplate(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(model, reference, configuration, file)
        {
            displayItemCollection = new List<DisplayTemplateModelItem>();
            filterAllMessages = false;
            filterAllDatafields = false;
        }

        public override XElement GetXml()
        {
            XDocument xout = new XDocument();
            XElement pdRoot = new XElement("RealTimeDisplayTemplateXML", new XAttribute("font-size", fontSize));
            xout.Add(pdRoot);
            // Create the filter element and add it to the root element
            XElement filter = xout.Element("RealTimeDisplayTemplateXML");
            // bool.ToString writes "True" or "False", which bool.Parse in LoadXml reads back
            // without regard to case.
            var xElement = new XElement("DisplayFilter", new XAttribute("allMessages", filterAllMessages.ToString()), new XAttribute("allDatafields", filterAllDatafields.ToString()));
            // filter is the root element fetched back from the document. DisplayFilter and every
            // DisplayItem added below therefore become sibling children of the root, which is
            // where LoadXml looks for them.
            filter.Add(xElement);
            // Create the display item element and add it to the root element
            foreach (var item in displayItemCollection)
            {
                // Create a new "displayItem" element
                XElement displayItem = new XElement("DisplayItem",
                    new XAttribute("id", item.ItemId),
                    new XAttribute("type", item.ItemType),
                    new XAttribute("name", item.ItemDisplayName));

                // Add the "displayItem" element to the root element
                filter.Add(displayItem);
            }

            // Returns the root element, which stays attached to the XDocument created here.
            return xout.Root;
        }
        public override void LoadXml(string xmlString)
        {

            // XDocument.Parse throws on malformed text, and nothing in this method catches it.
            var xlmDoc = XDocument.Parse(xmlString);
            XElement pdRoot = xlmDoc.Element("RealTimeDisplayTemplateXML");
            // If the root has a different name, nothing is read and every field keeps its current
            // value.
            if (pdRoot != null)
            {
                XElement filter = pdRoot.Element("DisplayFilter");
                // A missing attribute leaves the flag unchanged. A value other than true or false
                // makes bool.Parse throw FormatException.
                var allMessageFlagAttribute = filter.Attribute("allMessages");
                if (allMessageFlagAttribute != null)
                {
                    filterAllMessages = bool.Parse(allMessageFlagAttribute.Value);
                }
                var allDatafieldsAttribute = filter.Attribute("allDatafields");
                if (allDatafieldsAttribute != null)
                {
                    filterAllDatafields = bool.Parse(allDatafieldsAttribute.Value);
                }

                // Get the font-size of the Template
                var fontSizeAttribute = pdRoot.Attribute("font-size")?.Value;

                if (fontSizeAttribute != null)
                {
                    int fontSizeAttributeValue;
                    // For example, "12" sets fontSize to 12, while "large" or an empty value
                    // leaves the previous size.
                    if (int.TryParse(fontSizeAttribute, out fontSizeAttributeValue))
                    {
                        fontSize = fontSizeAttributeValue;
                    }
                }

                // Items are read from the XML only when both flags are false. For example, with
                // allMessages="True" and allDatafields="False", any DisplayItem elements are
                // ignored and the list becomes every message definition in the configuration.
                if (!filterAllMessages && !filterAllDatafields)
                {
                    IEnumerable<XElement> collection = pdRoot.Elements("DisplayItem");
                    foreach (var ce in collection)
                    {
                        var type = ce.Attribute("type");
                        var id = ce.Attribute("id");
                        var name = ce.Attribute("name");
                        DisplayTemplateModelItem display = new DisplayTemplateModelItem();
                        // A missing or non-GUID id makes this line throw. ParentId is left null
                        // because the XML holds no parent.
                        display.ItemId = Guid.Parse(id.Value);
                        display.ItemDisplayName = name.Value;
                        display.ItemType = type.Value;
                        displayItemCollection.Add(display);
                    }
                }
                else
                {
                    // This replaces the list rather than appending to it. The result is empty when
                    // there is no current device configuration.
                    displayItemCollection = GetFilteredDisplayItems(filterAllMessages, filterAllDatafields).ToList();
                }
            }
        }
        /// <summary>
        /// The base properties supply name, description, id and keywords. ParentId is copied so the
        /// message-to-field nesting built by GetAllMsgDefsAndDFs reaches the view model.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = default)
        {
            var vm = new RealTimeDisplayTemplateViewModel
            {
                TemplateName = Name,
                TemplateDescription = Description,
                TemplateId = Id,
                TemplateKeywords = Keywords,
                EmbedderId = embedderId,
                FilterAllDatafields = filterAllDatafields,
                FontSize = fontSize,
                FilterAllMessages = filterAllMessages,
                DisplayItemCollection = displayItemCollection.Select(i => new DisplayTemplateItem
                {
                    ItemId = i.ItemId,
                    ItemType = i.ItemType,
                    ItemDisplayName = i.ItemDisplayName,
                    ParentId = i.ParentId
                }).ToList()
            };
            return vm;
        }
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            // The type check runs before the base update, so a view model of the wrong type
            // changes nothing here. It is logged and then rejected with InvalidCastException.
            if (viewModelIn is RealTimeDisplayTemplateViewModel viewModel)
            {
                base.UpdateFromViewModel(viewModel, files);
                RealTimeDisplayTemplateViewModel templateModel = viewModelIn as RealTimeDisplayTemplateViewModel;
                filterAllDatafields = templateModel.FilterAllDatafields;
                fontSize = templateModel.FontSize;
                filterAllMessages = templateModel.FilterAllMessages;
                // Builds new model items, so later edits to the view model's list do not affect
                // this template.
                displayItemCollection = templateModel.DisplayItemCollection.Select(i=> new DisplayTemplateModelItem(i.ItemId, i.ItemType, i.ItemDisplayName, i.ParentId)).ToList();
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to RealTimeDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }
        /// <summary>
        /// Picks the source from the flag pair: (true,false) gives messages, (false,true) gives
        /// data fields, (true,true) gives messages each followed by its fields, and (false,false)
        /// gives nothing. Without a current configuration the result is empty whatever the flags
        /// are.
        /// </summary>
        private IEnumerable<DisplayTemplateModelItem> GetFilteredDisplayItems(bool mdFlag, bool dfFlag)
        {
            if(Configuration.CurrentDeviceConfiguration == null) return Enumerable.Empty<DisplayTemplateModelItem>();

            if (mdFlag == true && dfFlag == false)
            {
                return GetAllMsgDefs();
            }
            else if (mdFlag == false && dfFlag == true)
            {
                return GetAllDataFields();
            }
            else if (mdFlag == true && dfFlag == true)
            {
                return GetAllMsgDefsAndDFs();
            }
            else
            {
                return Enumerable.Empty<DisplayTemplateModelItem>();
            }
        }

        /// <summary>
        /// Filters the configuration's ConfigModels values down to MessageDefinitionModel on a
        /// worker task and blocks until it finishes. The Cast cannot fail because the Where clause
        /// already kept only that type. Each item gets type "Message" and no parent, and ToList
        /// fixes the result so the configuration is not queried again on each enumeration.
        /// </summary>
        private IEnumerable<DisplayTemplateModelItem> GetAllMsgDefs()
        {
            // Get all the config models of type MessageDefinitionModel and map them to display items
            Task < IEnumerable < ConfigModel >> modelSearchResultTask = Task.Run(() =>
            {
                return Configuration.CurrentDeviceConfiguration == null ? Enumerable.Empty<ConfigModel>(): Configuration.CurrentDeviceConfiguration?.ConfigModels.Values
                .Where(curCM=> curCM is MessageDefinitionModel);
            });
            // Wait blocks the calling thread. An exception thrown inside the task surfaces here
            // wrapped in an AggregateException.
            modelSearchResultTask.Wait();

            IEnumerable<MessageDefinitionModel> modelSearchResult = modelSearchResultTask.Result.Cast<MessageDefinitionModel>();

            return modelSearchResult.Select(df => new DisplayTemplateModelItem()
            {
                ItemId = df.ID,
                ItemDisplayName = df.DisplayName,
                ItemType = "Message"
            }).Distinct().ToList();
        }

        /// <summary>
        /// Same as GetAllMsgDefs but selects DataFieldDefinitionModel entries and labels each item
        /// "Datafield" with no parent.
        /// </summary>
        private IEnumerable<DisplayTemplateModelItem> GetAllDataFields()
        {
            //Get a list of Datafield CALLAREL.CFEModel.Models.DataFieldDefinitionModel, Map them to DataFieldDefinitionModel type
            Task<IEnumerable<ConfigModel>> modelSearchResultTask = Task.Run(() =>
            {
                return Configuration.CurrentDeviceConfiguration == null? Enumerable.Empty<ConfigModel>(): Configuration.CurrentDeviceConfiguration?.ConfigModels.Values
                .Where(curCM => curCM is DataFieldDefinitionModel);
            });
            modelSearchResultTask.Wait();

            IEnumerable<DataFieldDefinitionModel> modelSearchResult = modelSearchResultTask.Result.Cast<DataFieldDefinitionModel>();

            return modelSearchResult.Select(df => new DisplayTemplateModelItem()
            {
                ItemId = df.ID,
                ItemDisplayName = df.DisplayName,
                ItemType = "Datafield"
            }).Distinct().ToList();
        }

        /// <summary>
        /// Builds one flat list in configuration order, where each message is followed by the data
        /// fields it owns, each with ParentId set to that message's ID. For example, message M with
        /// fields A and B, where B has an empty ID, yields [M, A(parent M)].
        /// </summary>
        private IEnumerable<DisplayTemplateModelItem> GetAllMsgDefsAndDFs()
        {
            Task<IEnumerable<ConfigModel>> modelSearchResultTask = Task.Run(() =>
            {
                return Configuration.CurrentDeviceConfiguration == null ? Enumerable.Empty<ConfigModel>() : Configuration.CurrentDeviceConfiguration?.ConfigModels.Values
                .Where(curCM => curCM is MessageDefinitionModel);
            });
            modelSearchResultTask.Wait();

            IEnumerable<MessageDefinitionModel> modelSearchResult = modelSearchResultTask.Result.Cast<MessageDefinitionModel>();

            List<DisplayTemplateModelItem> modelItems = new List<DisplayTemplateModelItem>();
            modelSearchResult.ToList().ForEach(curMsg =>
            {
                modelItems.Add(new DisplayTemplateModelItem(curMsg.ID, "Message", curMsg.DisplayName, null));
                // The fields come from each message's own DataFieldDefinitions, so data field
                // models in the configuration that belong to no message are not listed.
                var dataFields = curMsg.DataFieldDefinitions.ToList();
                if (dataFields != null)
                {
                    dataFields.ForEach(curDF =>
                    {
                        // Fields whose ID is Guid.Empty are skipped.
                        if (curDF.ID != Guid.Empty)
                        {
                            modelItems.Add(new DisplayTemplateModelItem(curDF.ID, "Datafield", curDF.DisplayName, curMsg.ID));
                        }
                    });
                }
            });
            return modelItems;
        }
    }
}
