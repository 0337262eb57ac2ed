/*
 * Holds a widget group template: optional default height and width, plus a list of widgets. Each
 * widget places another template at a given order, position and size. LoadXml reads a WidgetGroup
 * or WindowLayout XML element, including the group's own id and name. It logs a bad widget or bad
 * document and carries on rather than throwing. GetXml writes the same structure back as
 * WidgetGroup. The base UpdateTemplate saves this XML. ToViewModel and UpdateFromViewModel map the
 * widget list to and from WidgetGroupViewModel, and give a new GUID to any widget that arrives
 * without an id.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.TemplateManagerModel.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class WidgetGroup : EditableTemplateModel
    {

        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Widgets starts empty, so GetXml and UpdateFromViewModel work before any XML is loaded.
        /// </summary>
        public WidgetGroup(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(model, reference, configuration, file)
        {
            Widgets = new List<WindowLayoutWidget>();
            _Logger.Trace("Creating WidgetGroup {0}", Id);
        }

        public List<WindowLayoutWidget> Widgets { get; set; }

        /// <summary>
        /// A null value means the attribute is left out of the XML.
        /// </summary>
        public Nullable<Int32> DefaultHeight { get; set; }
        public Nullable<Int32> DefaultWidth { get; set; }

        /// <summary>
        /// Errors are logged and never rethrown. If the document fails before the widget loop,
        /// Widgets keeps its previous contents. The id and displayName attributes overwrite the Id
        /// and Name taken from the row.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            try
            {
                XDocument xDoc = XDocument.Parse(xmlString);
                XElement window = xDoc.Element("WidgetGroup");
                // Element on the document only matches the root, so the group element must be the
                // root under either name.
                if (window == null) window = xDoc.Element("WindowLayout");
                if (window != null)
                {
                    // A missing id or displayName attribute throws there. The outer catch logs it,
                    // and Id may already have changed.
                    Id = Guid.Parse(window.Attribute("id").Value);
                    Name = window.Attribute("displayName").Value; //code is value otherwise we write back doctype
                    if (window.Attribute("defaultHeight") != null)
                    {
                        DefaultHeight = Int32.Parse(window.Attribute("defaultHeight").Value);
                    }
                    else
                    {
                        DefaultHeight = null;
                    }
                    if (window.Attribute("defaultWidth") != null)
                    {
                        DefaultWidth = Int32.Parse(window.Attribute("defaultWidth").Value);
                    }
                    else
                    {
                        DefaultWidth = null;
                    }
                    // The list is replaced, not appended to, so loading twice does not duplicate
                    // widgets.
                    Widgets = new List<WindowLayoutWidget>();
                    foreach (XElement widget in window.Elements("Widget"))
                    {

                        // Each widget has its own try block, so one bad widget is logged and
                        // skipped while the rest still load. For example, a widget with no top
                        // attribute is dropped.
                        try
                        {
                            // order and template are required; a missing or malformed value sends
                            // the widget to the catch.
                            var template = new WindowLayoutWidget
                            {
                                Order = Int32.Parse(widget.Attribute("order").Value),
                                TemplateId = Guid.Parse(widget.Attribute("template").Value)
                            };
                            // Keeps us from crap doc screwing up the datamanager server
                            if (widget.Attribute("title") != null)
                                template.Title = widget.Attribute("title")?.Value;
                            // top, left, id and height are required. width and title are optional
                            // and stay null when absent.
                            template.Top = widget.Attribute("top").Value;
                            template.Left = widget.Attribute("left").Value;
                            template.WidgetId = Guid.Parse(widget.Attribute("id").Value);
                            template.Height = widget.Attribute("height").Value;
                            template.Width = widget.Attribute("width")?.Value;
                            Widgets.Add(template);
                        }
                        catch (Exception e)
                        {
                            // The arguments fill the placeholders as {0} the group Id, {1} the
                            // widget XML and {2} the error message.
                            _Logger.Error("Bad XML in WidgetGroup {0} {2} WidgetGroup content: {1} ",
                                Id, widget.ToString(), e.Message);
                            _Logger.Debug(e, "Error in WidgetGroup parsing " + widget.ToString());
                        }
                    }
                }
                else
                {
                    // Neither root name was found. The document is logged and the model is left
                    // unchanged.
                    _Logger.Error("Bad XML in WidgetGroup {0}  content: {1} ",Id, xDoc.ToString());
                }
            }
            catch (Exception e)
            {
                _Logger.Error(e,"Unable to parse window XML ");
                _Logger.Debug(e, "Error in  WidgetGroup parsing " + xmlString);
            }
        }

        /// <summary>
        /// A null Name is written as "Unknown". Default sizes are written only when they have
        /// values.
        /// </summary>
        public override XElement GetXml()
        {
            XDocument xDoc = new XDocument();
            var attrs = new List<XAttribute>
            {
                new XAttribute("id", Id.ToString("D")),
                new XAttribute("displayName", Name ?? "Unknown")
            };
            if (DefaultHeight != null)
            {
                attrs.Add(new XAttribute("defaultHeight", DefaultHeight));
            }
            if (DefaultWidth != null)
            {
                attrs.Add(new XAttribute("defaultWidth", DefaultWidth));
            }
            xDoc.Add(new XElement("WidgetGroup", attrs.ToArray()));
            foreach (WindowLayoutWidget nextWidget in Widgets)
            {
                // LINQ to XML ignores null content, so width and title are left out when null.
                // Top, Left and Height must be non-null for their attributes to be built.
                XElement item = new XElement("Widget",
                                      new XAttribute("template", nextWidget.TemplateId.ToString("D")),
                                      new XAttribute("order", nextWidget.Order),
                                      new XAttribute("top", nextWidget.Top),
                                      new XAttribute("left", nextWidget.Left),
                                      new XAttribute("height", nextWidget.Height),
                                      nextWidget.Width != null ? new XAttribute("width", nextWidget.Width) : null,
                                      nextWidget.Title != null ? new XAttribute("title", nextWidget.Title) : null,
                                      new XAttribute("id", nextWidget.WidgetId)
                    );
                xDoc.Root.Add(item);
            }
            return xDoc.Root;
        }

        /// <summary>
        /// Fills only the group fields, and TemplateId maps to TemplateToInclude. The base view
        /// model fields are not set here.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {
            return new WidgetGroupViewModel
                    {
                        DefaultHeight = DefaultHeight,
                        DefaultWidth = DefaultWidth,
                        Widgets = Widgets.Select(x => new WindowLayoutWidgetViewModel {
                            Top = x.Top,
                            Left = x.Left,
                            Order = x.Order,
                            TemplateToInclude = x.TemplateId,
                            Title = x.Title,
                            WidgetId = x.WidgetId,
                            Height = x.Height,
                            Width = x.Width
                        }).ToList()
                    };
        }

        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            // Shared fields change before the type check, so a mismatched view model still updates
            // them before the exception.
            base.UpdateFromViewModel(viewModelIn, files);
            var viewModel = viewModelIn as WidgetGroupViewModel;
            if (viewModel != null)
            {
                DefaultHeight = viewModel.DefaultHeight;
                DefaultWidth = viewModel.DefaultWidth;
                // The existing list is cleared in place. A view model with null Widgets leaves the
                // group with no widgets.
                Widgets?.Clear();
                if (viewModel.Widgets != null)
                {
                    // A widget with an empty WidgetId gets a new GUID, so every saved widget has
                    // an id attribute that LoadXml can parse.
                    Widgets.AddRange(viewModel.Widgets.Select(i => new WindowLayoutWidget
                    {
                        Top = i.Top,
                        Order = i.Order,
                        TemplateId = i.TemplateToInclude,
                        Title = i.Title,
                        Left = i.Left,
                        Height = i.Height,
                        Width = i.Width,
                        WidgetId = (i.WidgetId == Guid.Empty) ? Guid.NewGuid() : i.WidgetId
                    }).ToList());
                }
            }
            else
            {
                // This wont happen ever unless I screw up
                LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                // The error is logged first, then thrown to the caller.
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to WidgetGroupViewModel in UpdateFromViewModel");
            }
        }
    }

    /// <summary>
    /// One placed widget. Height, Width, Left and Top are strings copied between XML and view model
    /// without checking.
    /// </summary>
    public class WindowLayoutWidget
    {
        public string Title { get; set; }
        public Guid WidgetId { get; set; }
        public Guid TemplateId { get; set; }
        public Int32 Order { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }
     }
}
