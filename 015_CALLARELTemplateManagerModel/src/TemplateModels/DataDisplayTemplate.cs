/*
 * Holds a data-display template: a poll interval, an optional icon file and a list of display
 * items, each pointing at a source by type and id. GetXml and LoadXml turn this state into a
 * DataDisplayTemplate XML element and read it back. The base UpdateTemplate stores that XML in the
 * template row. UpdateFromViewModel copies edits from a DataDisplayTemplateViewModel, replaces the
 * item list, and adds or deletes the icon file through the file repository; ToViewModel does the
 * reverse mapping. In both the XML and the view model, the source type is carried as its
 * SourceType enum name.
 */
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class DataDisplayTemplate : EditableTemplateModel
    {
        /// <summary>
        /// PollInterval starts at -1, and GetXml writes that -1 unless a value is later loaded or
        /// edited in.
        /// </summary>
        public DataDisplayTemplate(CALLAREL.LORRAZO.DAL.template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(model, reference, configuration, file)
        {
            DisplayItems = new List<DataDisplayItem>();
            PollInterval = -1;
        }

        /// <summary>
        /// Gets or sets the poll interval in seconds - if not set then the server will use a default
        /// </summary>
        public int PollInterval { get; set; }

        public CallarelFileModel Icon { get; set; }
        public List<DataDisplayItem> DisplayItems { get; set; }

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the element from current state. pollingInterval is written every time, and icon
        /// is written only when an icon file is attached. Each item's displayText goes through the
        /// DisplayText getter, so an item with no text of its own saves its source's display name.
        /// </summary>
        public override XElement GetXml()
        {
            XDocument xDoc = new XDocument();
            xDoc.Add(new XElement("DataDisplayTemplate", new XAttribute("pollingInterval", PollInterval)));
            if (Icon != null)
            {
                xDoc.Root.Add(new XAttribute("icon", Icon.CallarelFileID));
            }
            foreach (DataDisplayItem displayItem in DisplayItems)
            {
                // The id uses the "D" format, 32 hex digits with hyphens, which Guid.Parse in
                // LoadXml reads back.
                XElement item = new XElement("DisplayItem",
                                                new XAttribute("type", Enum.GetName(typeof(SourceType), displayItem.Source.SourceType)),
                                                new XAttribute("id", displayItem.Source.Id.ToString("D")),
                                                new XAttribute("displayText", displayItem.DisplayText)
                );
                xDoc.Root.Add(item);

            }
            // The root element is returned rather than the document; UpdateTemplate stores its
            // ToString.
            return xDoc.Root;
        }

        /// <summary>
        /// Loaded items are appended to whatever DisplayItems already holds, so the list should be
        /// empty or fresh before this runs. If the root is not named DataDisplayTemplate, nothing
        /// is loaded.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            XDocument xDoc = XDocument.Parse(xmlString);
            XElement item = xDoc.Element("DataDisplayTemplate");
            if (item != null)
            {
                if (item.Attribute("pollingInterval") != null)
                {
                    // int.Parse throws on a value that is not an integer, which stops the whole
                    // load.
                    PollInterval = int.Parse(item.Attribute("pollingInterval").Value);
                }
                if (item.Attribute("icon") != null)
                {
                    string iconData = item.Attribute("icon").Value;
                    Guid icon;
                    // An icon value that is not a GUID is ignored, and Icon keeps its current
                    // value.
                    if (Guid.TryParse(iconData, out icon))
                    {
                        Icon = Files.GetFileForTemplate(icon, Id, false, false);
                    }
                }
                foreach (XElement field in item.Elements("DisplayItem"))
                {
                    XAttribute itemTypeAttr = field.Attribute("type");
                    XAttribute itemIdAttr = field.Attribute("id");
                    XAttribute displayTextAttr = field.Attribute("displayText");
                    var displayItem = new DataDisplayItem();
                    // An element with no id attribute is skipped.
                    if (itemIdAttr != null) // this should never happen!
                    {
                        SourceType st;
                        // The type name is matched without regard to case. A name that matches no
                        // SourceType member falls back to DataField.
                        if (!Enum.TryParse(itemTypeAttr.Value, true, out st)) st = SourceType.DataField;

                        // A malformed id makes Guid.Parse throw. Items before it stay in the list,
                        // and the rest are not read.
                        displayItem.Source = SourceIdFactory.Create(st, Guid.Parse(itemIdAttr.Value), String.Empty);

                        // Without displayText, the item's DisplayText getter returns the source's
                        // DisplayName.
                        if (displayTextAttr != null) displayItem.DisplayText = displayTextAttr.Value;
                        DisplayItems.Add(displayItem);
                    }
                }
            }
        }

        /// <summary>
        /// Shared fields are updated by the base class before the type check. So a mismatched view
        /// model still changes Name, Description and the other shared fields before the exception
        /// is thrown.
        /// </summary>
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            _logger.Trace("Updating a DataDisplayTemplate id {0}", viewModelIn.TemplateId);
            base.UpdateFromViewModel(viewModelIn, files);
            if (viewModelIn is DataDisplayTemplateViewModel)
            {
                DataDisplayTemplateViewModel viewModel = viewModelIn as DataDisplayTemplateViewModel;
                PollInterval = viewModel.PollInterval;
                // The item list is replaced outright. Enum.Parse throws on an unknown FieldType,
                // unlike LoadXml, which falls back to DataField.
                DisplayItems = viewModel.DisplayItems.Select(i => new DataDisplayItem
                {
                    DisplayText = i.DisplayText,
                    Source = SourceIdFactory.Create((SourceType)Enum.Parse(typeof(SourceType), i.FieldType, true), i.FieldId, string.Empty)
                }).ToList();
                
                // Icon has changed
                if ((viewModel.Icon != null) && (viewModel.Icon.FileSize != 0) && (viewModel.Icon.FileName != "No file"))
                {
                    // A new icon whose hash differs from the current one replaces it, and the old
                    // file is removed from the template. The id is read before Icon is cleared
                    // because the delete call needs it.
                    if ((Icon != null) && (Icon.Sha1Hash != viewModel.Icon.Sha1Hash))
                    {
                        Guid f = Icon.CallarelFileID;
                        Icon = null;
                        Files.DeleteTemplateFile(f, Id);
                    }
                    // ReSharper disable once AccessToModifiedClosure
                    CallarelFileModel sfm = files.FirstOrDefault(x => x.Sha1Hash == viewModel.Icon.Sha1Hash);
                    // The icon becomes the first uploaded file whose Sha1Hash matches the incoming
                    // icon. When the hash is unchanged, nothing was deleted, and the matching file
                    // is linked again.
                    Icon = sfm;
                    Files.AddTemplateFile(sfm, Id);
                }
                else if (Icon != null)
                {
                    // The view model has no usable icon: it is null, has size 0, or is named "No
                    // file". In that case the existing icon is detached and its file deleted.
                    Guid f = Icon.CallarelFileID;
                    Icon = null;
                    Files.DeleteTemplateFile(f, Id);
                }
            }
            else
            {
                // This wont happen ever unless I screw up
                LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                // The error is logged first, then thrown to the caller.
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to DataDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }

        /// <summary>
        /// Fills only the data-display fields. FieldType uses the same enum name as GetXml, so
        /// UpdateFromViewModel can parse it back.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = default(Guid))
        {
            var result = new DataDisplayTemplateViewModel
                         {
                             PollInterval = PollInterval,
                             Icon = ToCallarelFileViewModel(Icon),
                             DisplayItems = DisplayItems.Select(i => new DataDisplayItemViewModel
                                                                     {
                                                                         DisplayText = i.DisplayText,
                                                                         FieldId = i.Source.Id,
                                                                         FieldType = Enum.GetName(typeof(SourceType), i.Source.SourceType)
                                                                     }).ToList()
                         };
            return result;
        }

        /// <summary>
        /// Returns the results from the base validation.
        /// </summary>
        public override ICollection<TemplateValidationError> ValidateViewModel(EditableTemplateViewModel viewModelIn, TemplateValidation validation)
        {
            // No data-display-specific checks are added, so the result is the base validation's.
            var result = base.ValidateViewModel(viewModelIn, validation);
            var dataDisplay = viewModelIn as DataDisplayTemplateViewModel;
            return result;
        }
   }

    /// <summary>
    /// One entry in the display list: a source reference plus optional text that overrides the
    /// source's own name.
    /// </summary>
    public class DataDisplayItem
    {
        private string _displayText;
        public SourceId Source { get; set; }

        public string DisplayText
        {
            get
            {
                // Only null triggers the fallback. Any other stored string is returned as is.
                if (_displayText == null)
                {
                    return Source.DisplayName;
                }
                return _displayText;
            }
            set { _displayText = value; }
        }
    }
 }
