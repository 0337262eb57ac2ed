/*
 * Represents a screen layout as a list of windows. Each window names another template by GUID and
 * has an order, a title, a position and a size. LoadXml accepts a root named ScreenLayout or
 * Arrangement. Parse failures of the whole document, of the root, or of a single window are logged
 * and turned into placeholder windows from AddErrorWindow rather than thrown. GetXml always writes
 * a ScreenLayout root, and UpdateFromViewModel and ValidateViewModel work with
 * ScreenLayoutViewModel; validation reports an error for a layout without windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;
using NLog;


namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class ScreenLayout : EditableTemplateModel
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        public ScreenLayout(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file)
            : base(model, reference, configuration, file)
        {
            // Starting with an empty list lets GetXml and AddErrorWindow work before any load.
            Windows = new List<ScreenLayoutWindow>();
        }

        public List<ScreenLayoutWindow> Windows { get; set; }

        public override void LoadXml(string xmlString)
        {
            try
            {
                XDocument xDoc = XDocument.Parse(xmlString);
                // ScreenLayout is tried first, and Arrangement is accepted as the other root name.
                XElement root = xDoc.Element("ScreenLayout");
                if (root == null)
                {
                    root = xDoc.Element("Arrangement");
                }

                if ((root != null))
                {
                    // id and displayName are required. If either is missing or the id is not a
                    // GUID, the outer catch adds one placeholder window and none of the windows
                    // are read.
                    Id = Guid.Parse(root.Attribute("id").Value);
                    Name = root.Attribute("displayName").Value;
                    // The list is replaced only once the root is found. A document with an unknown
                    // root or bad root attributes therefore keeps the previous windows and appends
                    // a placeholder to them.
                    Windows = new List<ScreenLayoutWindow>();
                    var elements = root.Elements("Window");

                    foreach (XElement curWin in elements)
                    {
                        // Each window is parsed in its own try block, so one bad window is swapped
                        // for a placeholder while the rest still load. For example, three windows
                        // where the second has order="x" load as window 1, placeholder, window 3.
                        try
                        {
                            ScreenLayoutWindow toAdd = new ScreenLayoutWindow();
                            toAdd.Order = int.Parse(curWin.Attribute("order").Value);
                            toAdd.TemplateToInclude = Guid.Parse(curWin.Attribute("template").Value);
                            toAdd.WindowId = Guid.Parse(curWin.Attribute("id").Value);
                            toAdd.Title = curWin.Attribute("title").Value;
                            var location = curWin.Element("Location");
                            var size = curWin.Element("Size");
                            // Location and Size are optional. When either is absent, the matching
                            // properties keep whatever ScreenLayoutWindow starts them at.
                            if (location != null)
                            {
                                toAdd.Left = int.Parse(location.Attribute("left").Value);
                                toAdd.Top = int.Parse(location.Attribute("top").Value);
                            }
                            if (size != null)
                            {
                                toAdd.Height = int.Parse(size.Attribute("height").Value);
                                toAdd.Width = int.Parse(size.Attribute("width").Value);
                            }

                            Windows.Add(toAdd);
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error("Bad XML in Arrangement {0} {2} Window content: {1} ", Id, curWin.ToString(), ex.Message);
                            _Logger.Debug(ex, "Error in Arrangement Window parsing " + curWin.ToString());
                            AddErrorWindow();
                        }
                    }
                }
                else
                {
                    // Id here is whatever the template already held, since the root was not
                    // recognized.
                    _Logger.Error("Bad XML in Arrangement {0} Arrangment content: {1} ", Id, xDoc.ToString());
                    AddErrorWindow();
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to parse arrangement XML {0} ", ex.Message);
                _Logger.Debug(ex, "Error in Arrangement Window parsing " + xmlString);
                AddErrorWindow();
            }
        }

        /// <summary>
        /// Every placeholder points at Guid.Empty, uses 100 for its position, size and order, and
        /// gets a new WindowId. Repeated failures therefore add distinct windows.
        /// </summary>
        private void AddErrorWindow()
        {
            Windows.Add(new ScreenLayoutWindow
            {
                Height = 100,
                Left = 100,
                Order = 100,
                TemplateToInclude = Guid.Empty,
                Title = "Unable to load window",
                Top = 100,
                Width = 100,
                WindowId = Guid.NewGuid()
            });
        }

        public override XElement GetXml()
        {
            XDocument xDoc = new XDocument();
            // The root is always written as ScreenLayout, so a layout loaded from an Arrangement
            // root is saved under the new name. A null Name is written as an empty string.
            xDoc.Add(new XElement("ScreenLayout",
                new XAttribute("id", Id.ToString("D")), new XAttribute("displayName", Name ?? string.Empty)));
            foreach (ScreenLayoutWindow curWin in Windows)
            {
                XElement winRoot = new XElement("Window",
                    new XAttribute("id", curWin.WindowId.ToString("D")),
                    new XAttribute("title", (curWin.Title ?? "Window " + curWin.Order)),
                    new XAttribute("template", curWin.TemplateToInclude.ToString("D")),
                    new XAttribute("order", curWin.Order),
                    new XElement("Location", new XAttribute("top", curWin.Top), new XAttribute("left", curWin.Left)),
                    new XElement("Size", new XAttribute("height", curWin.Height), new XAttribute("width", curWin.Width)));
                xDoc.Root.Add(winRoot);
            }
            return xDoc.Root;
        }


        /// <summary>
        /// Fills only the Windows array; the other view model fields are not set here.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {
            ScreenLayoutViewModel vm = new ScreenLayoutViewModel();
            vm.Windows = Windows.Select(i => new ScreenLayoutWindowViewModel
            {
                Height = i.Height,
                Left = i.Left,
                Order = i.Order,
                TemplateToInclude = i.TemplateToInclude,
                Title = i.Title,
                Top = i.Top,
                Width = i.Width,
                WindowId = i.WindowId
            }).ToArray();
            return vm;
        }

        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            // The base update runs before the type check, so it has already been applied when a
            // mismatched view model is rejected below.
            base.UpdateFromViewModel(viewModelIn, files);

            ScreenLayoutViewModel viewModel = viewModelIn as ScreenLayoutViewModel;
            if(viewModel != null)
            {
                Name = viewModel.TemplateName;
                Description = viewModel.TemplateDescription;
                // An empty TemplateId keeps the current Id.
                if (viewModel.TemplateId != Guid.Empty) { Id = viewModel.TemplateId; };
                Keywords = viewModel.TemplateKeywords;
                // A null Windows collection leaves the current windows untouched. A non-null one,
                // even an empty one, replaces them all.
                if (viewModel.Windows != null)
                {
                    Windows.Clear();
                    Windows.AddRange(viewModel.Windows.Select(i => new ScreenLayoutWindow
                    {
                        Height = i.Height,
                        Left = i.Left,
                        Order = i.Order,
                        TemplateToInclude = i.TemplateToInclude,
                        WindowId = i.WindowId,
                        Width = i.Width,
                        Title = i.Title,
                        Top = i.Top
                    }));
                }
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to ScreenLayoutViewModel in UpdateFromViewModel");
            }
        }

        public override ICollection<TemplateValidationError> ValidateViewModel(EditableTemplateViewModel viewModelIn, TemplateValidation validation)
        {
            // Adds the layout's own check to whatever errors the base validation returned.
            ICollection<TemplateValidationError> validationErrors =  base.ValidateViewModel(viewModelIn, validation);

            ScreenLayoutViewModel window = viewModelIn as ScreenLayoutViewModel;
            // A null array and an empty array both count as a layout with no windows.
            if (window.Windows == null || !window.Windows.Any())
            {
                _Logger.Debug("Template rejected for having no windows {0} {1}", window.TemplateId, window.TemplateName);
                validationErrors.Add(new TemplateValidationError
                {
                    Resolutions = new[] { "Add a window to the layout." },
                    ComponentName = "ScreenLayout",
                    Level = CALLAREL.Validation.ErrorLevel.Error,
                    FriendlyName = "Windows",
                    ErrorMessage = "There are no windows in the layout",
                    PropertyName = "Windows",
                    TargetID = window.TemplateId
                });
            }
            return validationErrors;
        }
    }
}
