/*
 * Holds the editable state of an event template for the Template Designer: display switches,
 * default element sizes, reference data, one category per element kind, and a set of blank items
 * the designer can insert. The constructor first builds the categories, pre-seeding the
 * auto-trigger category with a start trigger and a stop trigger. It then creates the blank items
 * and the display defaults. genFromXML lays an EventTemplate XML document over such a model:
 * attributes that are present replace defaults, and each category element that is present replaces
 * that category's items, sorted by display-order. GetViewModelsForCategory then hands back one
 * category's items as a typed list.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
    public class EventTemplateViewModel : EditableTemplateViewModel
    {
        // Supported frist-level elements for Event Templqtes
        public List<ElementCategoryViewModel> Categories { get; set; }

        // Blank items, in their various types, for insertion by the Template Designer
        public List<BlankTemplate> MetaItemTemplates { get; set; }
        /// <summary>
        /// Each of these holds one blank item for a category. Each is created once in the
        /// constructor and is not rebuilt by genFromXML.
        /// </summary>
        public BlankTemplate LabelTemplate { get; set; }
        public BlankTemplate ImageTemplate { get; set; }
        public BlankTemplate OutputTemplate { get; set; }
        public BlankTemplate ManualTrigger { get; set; }
        public BlankTemplate AlarmTemplate { get; set; }
        public BlankTemplate AutoTriggerTemplate { get; set; }
        public BlankTemplate ActionTemplate { get; set; }
        public BlankTemplate ProgressBarTemplate { get; set; }
        public BlankTemplate TimerTemplate { get; set; }

        // Custom JSON generated from this model, for passing to client-side scripts
        public string modelAsJSON { get; set; }

        // Address for help info, shown on hovering over help button.
        public string HelpURL { get; set; }

        // Display attributes
        public string BrowserTitle { get; set; } = "";
        /// <summary>
        /// The constructor sets no default for this flag, so it stays false unless the template
        /// carries an auto-summary attribute.
        /// </summary>
        public bool IsAutoSummary { get; set; }
        public bool DisplayDiagnosticsWindow { get; set; }
        public bool DisplayOutputsWindow { get; set; }
        public bool DisplayParticipantsWindow { get; set; }
        public bool DisplayButtonPressesWindow { get; set; }
        public bool IsDiagUTC { get; set; }
        /// <summary>
        /// Neither the constructor nor genFromXML fills this, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public IEnumerable<GlobalMetaItem> GMIs { get; set; }
        public bool IsAutoLayout { get; set; }
        /// <summary>
        /// Computed on every read from the current items rather than stored, so moving any item
        /// changes the answer at once.
        /// </summary>
        public bool IsDefaultLayout
        {
            get
            {
                // Auto layout takes precedence: the item layouts are not examined at all in that
                // case.
                if (IsAutoLayout) return true;  // If auto layout, then can't be custom, so confirm default

                // Scans every item of every category and stops at the first one whose layout
                // IsDefault is false. For example, with IsAutoLayout false and one label whose
                // layout is not default, the result is false. With every category empty, Any finds
                // nothing and the result is true. Every item must have non-null UIAttributes and
                // Layout, or this throws.
                if (Categories.Any(cat => cat.Items.Any(elem => elem.UIAttributes.Layout.IsDefault == false))) return false;  // If any of the items are NOT default, then return false

                return true;
            }
        }
        /// <summary>
        /// The constructor sets the defaults 20 by 6 for meta items, 20 by 8 for buttons and 40 by
        /// 40 for images. genFromXML replaces each value only when the template has the matching
        /// default-* attribute.
        /// </summary>
        public int DefaultMetaItemWidth { get; set; }
        public int DefaultMetaItemHeight { get; set; }
        public int DefaultButtonWidth { get; set; }
        public int DefaultButtonHeight { get; set; }
        public int DefaultImageWidth { get; set; }
        public int DefaultImageHeight { get; set; }
        /// <summary>
        /// Stored as free text. genFromXML copies the default-diagnostics-level attribute without
        /// checking it against any list.
        /// </summary>
        public string DefaultDiagnosticsLevel { get; set; }

        /// <summary>
        /// Defaults to Full in the constructor. genFromXML sets it by parsing the
        /// default-location-rights attribute.
        /// </summary>
        public LocationRights LocationRight { get; set; }
        public enum LocationRights
        {
            /// <summary>
            /// genFromXML maps stored text onto these names with Enum.Parse, which matches names
            /// case-sensitively. Renaming a member therefore makes templates that hold the old name
            /// fail to load.
            /// </summary>
            Full, ReadOnly, Single
        }

        // Reference data
        public IEnumerable<DTObj<Guid>> PolarDataFields { get; set; }
        /// <summary>
        /// Like PolarDataFields, this is not filled by the constructor or by genFromXML; the caller
        /// supplies it.
        /// </summary>
        public IEnumerable<GNSSWrapper> GNSSMessageDefs { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public EventTemplateViewModel()
        {
            // Must run before anything reads Categories. IsDefaultLayout and genFromXML both look
            // categories up in this list, and genFromXML calls Clear on the lookup result.
            populateCategories();

            // Populate 'blank' items for all needed types
            MetaItemTemplates = new List<BlankTemplate>();
            // Thirteen meta-item blanks are added here, in the order the designer receives them.
            // The seven summary blanks are the same type and differ only in CalcType.
            MetaItemTemplates.Add(new BlankTemplate("Date Time", new DateTimeMetaItemViewModel()));
            MetaItemTemplates.Add(new BlankTemplate("Sensor", new SensorMetaItemViewModel()));
            // The generic argument fixes the value type of the manual entry: string, int or double
            // for the three blanks.
            MetaItemTemplates.Add(new BlankTemplate("Manual - String", new ManualMetaItemViewModel<string>()));
            MetaItemTemplates.Add(new BlankTemplate("Manual - Integer", new ManualMetaItemViewModel<int>()));
            MetaItemTemplates.Add(new BlankTemplate("Manual - Real (Double)", new ManualMetaItemViewModel<double>()));
            MetaItemTemplates.Add(new BlankTemplate("Global", new GlobalMetaItemViewModel()));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Time Duration", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.TimeDuration }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Average Value", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.AverageValue }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Polar Average", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.PolarAverage }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Minimum Value", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.MinimumValue }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Maximum Value", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.MaximumValue }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Rhumbline Length", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.Rhumbline }));
            MetaItemTemplates.Add(new BlankTemplate("Summary - Trackline Length", new SummaryMetaItemViewModel() { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.TracklineLength }));

            LabelTemplate = new BlankTemplate("Label", new LabelItemViewModel());
            // TemplateId is read here, during construction. genFromXML sets TemplateId later
            // without rebuilding this blank, so the image blank receives whatever TemplateId held
            // when the constructor ran.
            ImageTemplate = new BlankTemplate("Image", new ImageItemViewModel(TemplateId));
            OutputTemplate = new BlankTemplate("Output", new OutputItemViewModel());
            ManualTrigger = new BlankTemplate("Manual Trigger", new ManualTriggerItemViewModel());
            // Unlike the other blanks, the alarm blank is given an EventAlarm instance for
            // AlarmDetails up front.
            AlarmTemplate = new BlankTemplate("Alarm", new AlarmItemViewModel() { AlarmDetails = new DataManager.Client.Provider.EventAlarm() });
            AutoTriggerTemplate = new BlankTemplate("Auto Trigger", new AutoTriggerItemViewModel());
            ActionTemplate = new BlankTemplate("Action", new ActionItemViewModel());
            ProgressBarTemplate = new BlankTemplate("ProgressBar", new ProgressBarItemViewModel());
            TimerTemplate = new BlankTemplate("Timer", new TimerItemViewModel());

            // Setup display defaults
            this.DisplayDiagnosticsWindow = true;
            // These values stand unless genFromXML finds the matching attribute. Because
            // IsAutoLayout starts true, IsDefaultLayout returns true for a freshly built model.
            this.DisplayOutputsWindow = false;
            this.DisplayParticipantsWindow = false;
            this.DisplayButtonPressesWindow = true;
            this.IsDiagUTC = true;
            this.IsAutoLayout = true;
            // Widths and heights are kept as separate integers. genFromXML can override any one of
            // them without touching the others.
            this.DefaultMetaItemWidth = 20;
            this.DefaultMetaItemHeight = 6;
            this.DefaultButtonWidth = 20;
            this.DefaultButtonHeight = 8;
            this.DefaultImageWidth = 40;
            this.DefaultImageHeight = 40;
            this.DefaultDiagnosticsLevel = "Informative";
            this.LocationRight = LocationRights.Full;
        }

        /// <summary>
        /// Worker method to generate category wrapper objects, emplty of actual items.
        /// </summary>
        private void populateCategories()
        {
            // Replaces any existing list. The Add calls below fix the list order, while
            // DisplayOrder carries the order separately as data.
            this.Categories = new List<ElementCategoryViewModel>();

            // MetaItems
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.MetaItems, DisplayOrder = 0, IsCopyable = true });

            // Outputs
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Outputs, DisplayOrder = 1, IsCopyable = true });

            // Manual Triggers
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.ManualTriggers, DisplayOrder = 2, IsCopyable = true });

            // Auto Triggers
            this.Categories.Add(new ElementCategoryViewModel() 
                    { Category = ElementCategoryViewModel.ElementCategory.AutoTriggers, 
                        DisplayOrder = 3,
                        IsCopyable = true,
                        /// Manually create and insert the start and stop triggers
                        Items = new List<IElementItemViewModel>()
                        {
                            new AutoTriggerItemViewModel() 
                                {  
                                    // Both pre-seeded triggers and their rules receive new Guids
                                    // on every construction, so two models never share these IDs.
                                    // IsStartStopTrigger marks them. When a template has an
                                    // AutoTriggers element, genFromXML clears these two triggers
                                    // and keeps only the triggers built from the XML's Condition
                                    // elements.
                                    DisplayOrder = 0,
                                    ID = Guid.NewGuid(),
                                    Name = "When Event STARTS",
                                    TriggerRules = new List<AutoTriggerItemViewModel.TriggerRule>()
                                                {
                                                    new AutoTriggerItemViewModel.TriggerRuleEventStart() { ID = Guid.NewGuid()},
                                                },
                                    IsStartStopTrigger = true
                                },

                            new AutoTriggerItemViewModel() 
                                {   DisplayOrder = 1, 
                                    ID = Guid.NewGuid(), 
                                    Name = "When Event STOPS", 
                                    TriggerRules = new List<AutoTriggerItemViewModel.TriggerRule>()
                                                {
                                                    new AutoTriggerItemViewModel.TriggerRuleEventStop() {  ID = Guid.NewGuid() },
                                                } ,
                                    IsStartStopTrigger = true
                                },
                        }
                    });

            // Actions
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Actions, DisplayOrder = 4, IsCopyable = true });

            // Labels
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Labels, DisplayOrder = 5 });

            // Alarms
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Alarms, DisplayOrder = 5, IsCopyable = true });

            // Timers
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Timers, DisplayOrder = 6, IsCopyable = true });

            // Progress bars
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.ProgressBars, DisplayOrder = 7, IsCopyable = true });

            // Images
            this.Categories.Add(new ElementCategoryViewModel() { Category = ElementCategoryViewModel.ElementCategory.Images, DisplayOrder = 8 });
        }

        /// <summary>
        /// Takes new XML template and produces a new view mode from scratch.
        /// 
        /// This method generates a whole new view model from an XML template and all
        /// reference data required.
        /// 
        /// Method returns an updated view model if needed (such as if the model was uninitialized at start)
        /// </summary>
        /// <param name="template"></param>
        /// <param name="ViewModel"></param>
        /// <param name="cfgRepo"></param>
        public static void genFromXML(XDocument template, ref EventTemplateViewModel ViewModel, IDeviceConfigurationRepository cfgRepo)
        {
            // Make sure the view model is instantiated
            if (ViewModel == null) ViewModel = new EventTemplateViewModel();

            // The root element must be named EventTemplate. Otherwise nothing below runs, and the
            // caller gets the model unchanged, or a new default model if null was passed in.
            XElement evtRoot = template.Element("EventTemplate");
            // Everything inside this block works on the model passed by ref. Categories whose
            // element is absent from the XML keep the items they already had, such as the
            // pre-seeded start and stop triggers.
            if (evtRoot != null)
            {
                // Update the display attributes where specified in the source template - otherwise will use defaults.
                if (evtRoot.Attribute("auto-summary") != null) ViewModel.IsAutoSummary = Convert.ToBoolean(evtRoot.Attribute("auto-summary").Value);
                // Convert.ToBoolean accepts true or false in any case, with surrounding
                // whitespace. Text such as 1 or yes throws FormatException, and the model is left
                // partly updated because earlier attributes were already applied.
                if (evtRoot.Attribute("auto-layout") != null) ViewModel.IsAutoLayout = Convert.ToBoolean(evtRoot.Attribute("auto-layout").Value);
                if (evtRoot.Attribute("display-diagnostics") != null) ViewModel.DisplayDiagnosticsWindow = Convert.ToBoolean(evtRoot.Attribute("display-diagnostics").Value);
                if (evtRoot.Attribute("display-outputs") != null) ViewModel.DisplayOutputsWindow = Convert.ToBoolean(evtRoot.Attribute("display-outputs").Value);
                if (evtRoot.Attribute("display-participants") != null) ViewModel.DisplayParticipantsWindow = Convert.ToBoolean(evtRoot.Attribute("display-participants").Value);
                if (evtRoot.Attribute("display-buttonpresses") != null) ViewModel.DisplayButtonPressesWindow = Convert.ToBoolean(evtRoot.Attribute("display-buttonpresses").Value);
                if (evtRoot.Attribute("diagnostics-in-utc") != null) ViewModel.IsDiagUTC = Convert.ToBoolean(evtRoot.Attribute("diagnostics-in-utc").Value);
                if (evtRoot.Attribute("default-diagnostics-level") != null) ViewModel.DefaultDiagnosticsLevel = evtRoot.Attribute("default-diagnostics-level").Value;
                // Convert.ToInt32 throws FormatException for non-numeric text and
                // OverflowException for values outside the int range. No bound or sign check is
                // made here.
                if (evtRoot.Attribute("default-mi-height") != null) ViewModel.DefaultMetaItemHeight = Convert.ToInt32(evtRoot.Attribute("default-mi-height").Value);
                if (evtRoot.Attribute("default-mi-width") != null) ViewModel.DefaultMetaItemWidth = Convert.ToInt32(evtRoot.Attribute("default-mi-width").Value);
                if (evtRoot.Attribute("default-btn-height") != null) ViewModel.DefaultButtonHeight = Convert.ToInt32(evtRoot.Attribute("default-btn-height").Value);
                if (evtRoot.Attribute("default-btn-width") != null) ViewModel.DefaultButtonWidth = Convert.ToInt32(evtRoot.Attribute("default-btn-width").Value);
                if (evtRoot.Attribute("default-img-height") != null) ViewModel.DefaultImageHeight = Convert.ToInt32(evtRoot.Attribute("default-img-height").Value);
                if (evtRoot.Attribute("default-img-width") != null) ViewModel.DefaultImageWidth = Convert.ToInt32(evtRoot.Attribute("default-img-width").Value);
                // Enum.Parse is case-sensitive: Full parses, full throws ArgumentException. A
                // numeric string also parses, so 1 yields ReadOnly.
                if (evtRoot.Attribute("default-location-rights") != null) ViewModel.LocationRight = (LocationRights)Enum.Parse(typeof(LocationRights), evtRoot.Attribute("default-location-rights").Value);
                if (evtRoot.Attribute("browser-title") != null) ViewModel.BrowserTitle = evtRoot.Attribute("browser-title").Value;

                // HelpURL comes from a child element, not an attribute. XElement.Value joins all
                // text nested under it.
                if (evtRoot.Element("HelpURL") != null) ViewModel.HelpURL = evtRoot.Element("HelpURL").Value;

                // One variable is reused by every category block below. Each block reassigns it
                // before use.
                ElementCategoryViewModel cat = null;

                // -->>> MetaItems
                if (evtRoot.Element("MetaItems") != null)
                {
                    // The category is found in the list built by the constructor. Clear discards
                    // all of its current items, so an empty MetaItems element leaves the category
                    // empty.
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.MetaItems);
                    cat.Items.Clear();
                    // Descendants matches MetaItem elements at any depth under MetaItems. OrderBy
                    // is lazy, so int.Parse runs when the foreach starts. A missing display-order
                    // throws NullReferenceException, and non-integer text throws FormatException.
                    // OrderBy is stable, so equal values keep document order; for example, orders
                    // 2, 0, 1 are processed as 0, 1, 2.
                    IEnumerable<XElement> allMI = evtRoot.Element("MetaItems").Descendants("MetaItem").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement mi in allMI)
                    {
                        // The factory picks the concrete meta-item type from the element and the
                        // configuration repository. It may return null.
                        IElementItemViewModel vm = MetaItemViewModel.FromXML(mi, cfgRepo);

                        // A null result is skipped, so a meta item the factory cannot build is
                        // silently left out. The other categories below add without this check.
                        if (vm != null) cat.Items.Add(vm);
                    }
                }

                // -->>> Outputs
                if (evtRoot.Element("Outputs") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Outputs);
                    cat.Items.Clear();
                    IEnumerable<XElement> allMI = evtRoot.Element("Outputs").Descendants("Output").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement mi in allMI)
                    {
                        // Each item type here builds itself from its own XML element through its
                        // constructor.
                        cat.Items.Add(new OutputItemViewModel(mi));
                    }

                }

                // -->>> Labels
                if (evtRoot.Element("Labels") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Labels);
                    cat.Items.Clear();
                    IEnumerable<XElement> alllabels = evtRoot.Element("Labels").Descendants("Label").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement label in alllabels)
                    {
                        cat.Items.Add(new LabelItemViewModel(label));
                    }

                }

                // -->>> ManualTriggers
                if (evtRoot.Element("ManualTriggers") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers);
                    cat.Items.Clear();
                    IEnumerable<XElement> alllabels = evtRoot.Element("ManualTriggers").Descendants("ManualTrigger").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement trigger in alllabels)
                    {
                        cat.Items.Add(new ManualTriggerItemViewModel(trigger));
                    }
                }

                // -->>> Actions
                if (evtRoot.Element("Actions") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Actions);
                    cat.Items.Clear();
                    // Actions are read from ActionSequence elements, not from elements named
                    // Action.
                    IEnumerable<XElement> allActions = evtRoot.Element("Actions").Descendants("ActionSequence").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement action in allActions)
                    {
                        cat.Items.Add(new ActionItemViewModel(action));
                    }
                }

                // -->>> Automatic Triggers
                if (evtRoot.Element("AutoTriggers") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.AutoTriggers);
                    cat.Items.Clear();
                    // Auto triggers are stored as Condition elements. Because Clear ran just
                    // above, the pre-seeded start and stop triggers survive only if matching
                    // conditions are in the XML.
                    IEnumerable<XElement> allAutoTriggers = evtRoot.Element("AutoTriggers").Descendants("Condition").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement trigger in allAutoTriggers)
                    {
                        cat.Items.Add(new AutoTriggerItemViewModel(trigger));
                    }
                }

                // -->>> ProgressBars
                if (evtRoot.Element("ProgressBars") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ProgressBars);
                    cat.Items.Clear();
                    // Same pattern as the other categories: clear the category, sort the elements
                    // by display-order, then build one item per element.
                    IEnumerable<XElement> all = evtRoot.Element("ProgressBars").Descendants("ProgressBar").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement pb in all)
                    {
                        cat.Items.Add(new ProgressBarItemViewModel(pb));
                    }
                }

                // -->>> Timers
                if (evtRoot.Element("Timers") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Timers);
                    cat.Items.Clear();
                    // Same clear, sort and build pattern, applied to Timer elements.
                    IEnumerable<XElement> all = evtRoot.Element("Timers").Descendants("Timer").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement pb in all)
                    {
                        cat.Items.Add(new TimerItemViewModel(pb));
                    }
                }

                // -->>> Alarms
                if (evtRoot.Element("Alarms") != null)
                {
                    cat = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Alarms);
                    cat.Items.Clear();
                    // Alarm elements are handled like the other categories, with items added in
                    // ascending display-order.
                    IEnumerable<XElement> all = evtRoot.Element("Alarms").Descendants("Alarm").OrderBy(mi => int.Parse(mi.Attribute("display-order").Value));
                    foreach (XElement alarm in all)
                    {
                        cat.Items.Add(new AlarmItemViewModel(alarm));
                    }
                }

                // The identity is applied after all categories. If an earlier step throws,
                // TemplateId and TemplateName keep their previous values. Guid.Parse throws
                // FormatException on malformed text.
                if (evtRoot.Attribute("id") != null) ViewModel.TemplateId = Guid.Parse(evtRoot.Attribute("id").Value);
                // Only TemplateId and TemplateName come from the root here; all other root
                // attributes were applied above.
                if (evtRoot.Attribute("name") != null) ViewModel.TemplateName = evtRoot.Attribute("name").Value;

            }
        }


        /// <summary>
        /// Helper method to return a specific type List of an Element Item by Category.
        /// 
        /// NOTE: Throws exception if requested type does not match the required object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public static List<T> GetViewModelsForCategory<T>(EventTemplateViewModel model, CALLAREL.TemplateManagerModel.ViewModels.Events.ElementCategoryViewModel.ElementCategory category)
        {
            // First throws InvalidOperationException if the category is missing from the list.
            // Cast runs lazily, so ToList raises InvalidCastException at the first item that is
            // not a T. The result is a new list: adding to it or removing from it does not change
            // the category's Items. For example, T of AlarmItemViewModel with category Alarms
            // returns that category's alarms.
            return model.Categories.First(cat => cat.Category == category).Items.Cast<T>().ToList();
        }

        /// <summary>
        /// Pairs a display label with an empty item instance that the designer offers for
        /// insertion.
        /// </summary>
        public class BlankTemplate
        {
            public string TypeOfBlank { get; private set; }
            public ElementItemBaseViewModel BlankObject { get; private set; }

            /// <summary>
            /// Both properties have private setters, so this constructor is the only place the
            /// label and the blank object are set.
            /// </summary>
            public BlankTemplate(string blankType, ElementItemBaseViewModel emtpyObject)
            {
                TypeOfBlank = blankType;
                BlankObject = emtpyObject;
            }
        }



    }
}
