/*
 * Defines the view models that carry template data for editing and display: a shared base of
 * template metadata (name, description, keywords, permission flags, ownership) and one derived
 * model per template kind, such as track line, real-time display, gauge widget, data display,
 * screen layout and widget group. Most models are plain settable properties whose data-annotation
 * attributes drive validation messages and display labels. Several expose a read-only
 * DisplayItemsAsJson that runs Newtonsoft.Json over their item collection on every read, so a view
 * can embed the current items as JSON. DTObj<T> is a small identifier/name pair whose equality
 * rests on ID alone.
 */
using CALLAREL.CFEViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
    /// <summary>
    /// Groups three identifier references for a GNSS source: a message definition and the latitude
    /// and longitude fields. The constructor gives each a DTObj with Guid.Empty, so none of the
    /// three is null on a fresh instance.
    /// </summary>
    public class GNSSWrapper
    {
        public DTObj<Guid> MessageDef { get; set; }
        public DTObj<Guid> LatDef { get; set; }
        public DTObj<Guid> LonDef { get; set; }
        public GNSSWrapper()
        {
            MessageDef = new DTObj<Guid> { ID = Guid.Empty };
            LatDef = new DTObj<Guid> { ID = Guid.Empty };
            LonDef = new DTObj<Guid> { ID = Guid.Empty };
        }

    }
    /// <summary>
    /// Identifier/name pair with an optional free Tag. Equality and hashing use ID only, so two
    /// instances with the same ID but different Name or Tag compare equal and collapse to one entry
    /// in a HashSet, a dictionary key or a Distinct call.
    /// </summary>
    public class DTObj<T>
    {
        [Key]
        public T ID { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Returns false for null and for any object that is not a DTObj of the same T, so a
        /// DTObj&lt;int&gt; never equals a DTObj&lt;Guid&gt; even when the underlying values look
        /// alike.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj is DTObj<T>)
                return this.ID.Equals((obj as DTObj<T>).ID);
            else
                return false;
        }
        /// <summary>
        /// Hashes the same ID that Equals compares, keeping the two consistent; changing ID while
        /// the object sits in a hash-based collection makes it unreachable by lookup.
        /// </summary>
        public override int GetHashCode()
        {

            return ID.GetHashCode();
        }
    }
    /// <summary>
    /// AllowEmptyStrings = false makes Name and TypeOfMI fail validation when empty as well as when
    /// null.
    /// </summary>
    public class GlobalMetaItem
    {
        public Guid ID { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string Name { get; set; }
        public string Description { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string TypeOfMI { get; set; }
        public DTObj<Guid> SelectedValue { get; set; }
    }
    /// <summary>
    /// Candidate lists for choosing the message definition and the depth, heading, latitude and
    /// longitude fields of each track line; the track lines themselves live in TracklineCollection,
    /// which the constructor starts empty.
    /// </summary>
    public class GeoTrackerViewModel : EditableTemplateViewModel
    {
        public IEnumerable<DisplayTemplateItem> GPSMessageDefs { get; set; }
        public IEnumerable<DisplayTemplateItem> DF_Depths { get; set; }
        public IEnumerable<DisplayTemplateItem> DF_Headings { get; set; }
        public IEnumerable<DisplayTemplateItem> DF_Latitudes { get; set; }
        public IEnumerable<DisplayTemplateItem> DF_Longitudes { get; set; }

        private List<GeoTrackLineItemViewModel> _tracklineCollection;
        public List<GeoTrackLineItemViewModel> TracklineCollection
        {
            get { return _tracklineCollection; }
            set { _tracklineCollection = value; }
        }
        /// <summary>
        /// Serialized anew on every read, so the JSON reflects the list as it is at that moment; if
        /// TracklineCollection has been set to null the result is the JSON literal null.
        /// </summary>
        public string DisplayItemsAsJson
        {
            get { return Newtonsoft.Json.JsonConvert.SerializeObject(TracklineCollection); }
        }

        public GeoTrackerViewModel()
        {
            _tracklineCollection = new List<GeoTrackLineItemViewModel>();
        }
    }
    /// <summary>
    /// One track line of a geo tracker: the message definition and data fields it reads, how often
    /// to poll and how to draw it. The four *Value strings hold the latest readings as text.
    /// </summary>
    public class GeoTrackLineItemViewModel
    {
        private Guid _trackLineId;
        public Guid TrackLineId
        {
            get { return _trackLineId; }
            set { _trackLineId = value; }
        }

        private Guid _gpsMsgDefId;
        [Display(Name = "Navigation (Message Definition)")]
        [Required(ErrorMessage = "A GPS message definition is required for the trackline.")]
        public Guid GPSMsgDefId
        {
            get { return _gpsMsgDefId; }
            set { _gpsMsgDefId = value; }
        }

        private Guid _latId;
        [Display(Name = "Latitude ID")]
        [Required(ErrorMessage = "Latitude datafield is required for the trackline.")]
        public Guid LatId
        {
            get { return _latId; }
            set { _latId = value; }
        }
        private Guid _lonId;
        [Display(Name = "Longitude ID")]
        [Required(ErrorMessage = "Longitude datafield is required for the trackline.")]
        public Guid LonId
        {
            get { return _lonId; }
            set { _lonId = value; }
        }

        private Guid _depthId;
        [Display(Name = "Depth ID")]
        [Required(ErrorMessage = "Depth datafield is required for the trackline.")]
        public Guid DepthId
        {
            get { return _depthId; }
            set { _depthId = value; }
        }

        private Guid _headingId;
        [Display(Name = "Heading ID")]
        [Required(ErrorMessage = "Heading datafield is required for the trackline.")]
        public Guid HeadingId
        {
            get { return _headingId; }
            set { _headingId = value; }
        }

        /// <summary>
        /// Being nullable, an unset interval is null and fails Required instead of reading as 0;
        /// Range then limits a supplied value to 1 through 60 minutes inclusive.
        /// </summary>
        private int? _pollingInterval;
        [Display(Name = "Polling Interval (min)")]
        [Required(ErrorMessage = "Polling Interval is required for the trackline.")]
        [Range(1, 60)]
        public int? PollingInterval
        {
            get { return _pollingInterval; }
            set { _pollingInterval = value; }
        }

        private string _lineColor;
        [Display(Name = "Trackline Color")]
        [Required(ErrorMessage = "A color is required for the trackline.")]
        public string LineColor
        {
            get { return _lineColor; }
            set { _lineColor = value; }
        }

        private string _lineLabel;
        [Display(Name = "Add an optional Trackline Label")]
        public string LineLabel
        {
            get { return _lineLabel; }
            set { _lineLabel = value; }
        }

        public string LatValue { get; set; }
        public string LonValue { get; set; }
        public string HeadingValue { get; set; }
        public string DepthValue { get; set; }
        

        /// <summary>
        /// Every identifier gets a fresh random Guid, so a new line holds no Guid.Empty; polling
        /// starts at 1 minute, the color and label get preset text, and the value strings start
        /// empty rather than null.
        /// </summary>
        public GeoTrackLineItemViewModel()
        {
            _trackLineId = Guid.NewGuid();
            _gpsMsgDefId = Guid.NewGuid();
            _latId = Guid.NewGuid();
            _lonId = Guid.NewGuid();
            _headingId = Guid.NewGuid();
            _depthId = Guid.NewGuid();
            _pollingInterval = 1;
            _lineColor = "rgb(119, 23, 118)";
            _lineLabel = "Please create a label...";
            LatValue = string.Empty;
            LonValue = string.Empty;
            HeadingValue = string.Empty;
            DepthValue = string.Empty;
        }
        /// <summary>
        /// Sets only the listed members through the property setters. Unlike the parameterless
        /// constructor, LatId and LonId stay Guid.Empty and LatValue, LonValue, HeadingValue and
        /// DepthValue stay null.
        /// </summary>
        public GeoTrackLineItemViewModel(Guid lineId, Guid gpsMsgDefId, Guid _depthSourceId, Guid headingSourceId, int? pollingRate, string color, string label)
        {
            TrackLineId = lineId;
            GPSMsgDefId = gpsMsgDefId;
            DepthId = _depthSourceId;
            HeadingId = headingSourceId;
            LineColor = color;
            PollingInterval = pollingRate;
            LineLabel = label;
           
        }
    }
    /// <summary>
    /// Template of live values shown as a list of DisplayTemplateItem entries; the constructor
    /// starts the list empty, both filter flags false and FontSize at 1.
    /// </summary>
    public class RealTimeDisplayTemplateViewModel : EditableTemplateViewModel
    {
        public List<DisplayTemplateItem> DisplayItemCollection { get; set; }
        public bool FilterAllMessages {get; set;}
        public bool FilterAllDatafields {get; set;}

        /// <summary>
        /// 1 - Auto : font-size : 1em; font-size: 1.2vw; font-size: 0.9em; }
        ///2 - Large : font-size : 2em; font-size: 2.5vw; font-size: 1.6em; }
        ///3 - Medium : font-size : 1.5em; font-size: 2vw; font-size: 1.2em; }
        ///4 - Small : font-size : 1em; font-size: 1.2vw; font-size: 0.9em; }
        /// </summary>
        public int FontSize { get; set; } = 1;
        
        /// <summary>
        /// Serializes DisplayItemCollection on each read, reflecting the items at that moment.
        /// </summary>
        public string DisplayItemsAsJson
        {
            get { return Newtonsoft.Json.JsonConvert.SerializeObject(DisplayItemCollection); }
        }
            
        public RealTimeDisplayTemplateViewModel()
        {
            DisplayItemCollection = new List<DisplayTemplateItem>();
            FilterAllMessages = false;
            FilterAllDatafields = false;
            FontSize = 1;
        }
    }
    /// <summary>
    /// One displayed entry: an identifier, a type, a display name, an optional parent, and its
    /// latest value and time stamp carried as text.
    /// </summary>
    public class DisplayTemplateItem
    {
        public Guid ItemId { get; set; }
        public string ItemType { get; set; }
        public string ItemDisplayName { get; set; }
        public Guid? ParentId { get; set; }
        public string ItemValue { get; set; }
        public string Timestamp { get; set; }

        public DisplayTemplateItem() { }
        public DisplayTemplateItem(Guid itemId, string itemType, string itemDiaplayName, Guid? parentId = null)
        {
            ItemId = itemId;
            ItemType = itemType;            
            ItemDisplayName = itemDiaplayName;
            ItemValue = string.Empty;
            Timestamp = string.Empty;

            // A null Guid? formats as an empty string, so ParentId stays null when no parent is
            // passed and takes the given value otherwise; the outcome matches assigning parentId
            // directly.
            if (!string.IsNullOrEmpty(parentId.ToString()))
                ParentId = parentId;
        }
    }
    /// <summary>
    /// Chart, linear gauge and numeric gauge widgets share one shape: each new instance gets its
    /// own UniqueId and FieldType "1", and here DisplayItemsAsJson is an ordinary settable string,
    /// not computed.
    /// </summary>
    public class ChartWidget: EditableTemplateViewModel
    {
        public System.Guid UniqueId { get; set; }
        public string DisplayItemsAsJson { get; set; }
        public System.Guid FieldId { get; set; }
        public string FieldType { get; set; }
        public string DisplayText { get; set; }
        public string HtmlAttributes { get; set; }

        public ChartWidget()
        {
            this.UniqueId = System.Guid.NewGuid();
            this.FieldType = "1";
        }
    }
    public class LinearGaugeWidget : EditableTemplateViewModel
    {
        public System.Guid UniqueId { get; set; }
        public string DisplayItemsAsJson { get; set; }
        public System.Guid FieldId { get; set; }
        public string FieldType { get; set; }
        public string DisplayText { get; set; }
        public string HtmlAttributes { get; set; }
        public string Left { get; set; }
        public LinearGaugeWidget()
        {
            this.UniqueId = System.Guid.NewGuid();
            this.FieldType = "1";
        }
    }
    public class NumericGaugeWidget : EditableTemplateViewModel
    {
        public System.Guid UniqueId { get; set; }
        public string DisplayItemsAsJson { get; set; }
        public System.Guid FieldId { get; set; }
        public string FieldType { get; set; }
        public string DisplayText { get; set; }
        public string HtmlAttributes { get; set; }
        public string Left { get; set; }
        public NumericGaugeWidget()
        {
            this.UniqueId = System.Guid.NewGuid();
            this.FieldType = "1";
        }
    }
    public class RadialGaugeWidget : EditableTemplateViewModel
    {
        public System.Guid UniqueId { get; set; }
        
        /// <summary>
        /// Produces a JSON array, not an object: FieldId, FieldType, DisplayText, HtmlAttributes,
        /// Left, Min, StartAngle, EndAngle and Scales in that order, so a reader must index by
        /// position and reordering the list changes what each index means.
        /// </summary>
        public string DisplayItemsAsJson
        {
            get
            {
                var list = new List<object> { this.FieldId, this.FieldType, this.DisplayText, this.HtmlAttributes, this.Left,
                                    this.Min,
                                    this.StartAngle,
                                    this.EndAngle,
                                    this.Scales
                                    };
                return Newtonsoft.Json.JsonConvert.SerializeObject(list);
            }
        }
        public List<RadialScale> Scales { get; set; }
        public System.Guid FieldId { get; set; }
        public string FieldType { get; set; }
        public string DisplayText { get; set; }
        public string HtmlAttributes { get; set; }
        public string Left { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public RadialGaugeWidget()
        {
            this.UniqueId = System.Guid.NewGuid();
            this.FieldType = "1";
        }
    }
    /// <summary>
    /// Holds radial gauges and serializes them on read. Because each gauge's DisplayItemsAsJson is
    /// a public getter, the JSON of every gauge also carries its own positional array as a string.
    /// The constructor adds two gauges with preset names, HtmlAttributes text and Left offsets, so
    /// a new instance is not empty.
    /// </summary>
    public class DataVisualization : EditableTemplateViewModel
    {
        public List<RadialGaugeWidget> Gauges { get; set; }
        public string DisplayItemsAsJson
        {
            get { return Newtonsoft.Json.JsonConvert.SerializeObject(this.Gauges); }
        }
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public DataVisualization()
        {
            this.Gauges = new List<RadialGaugeWidget>();

            this.Gauges.Add(new RadialGaugeWidget { TemplateName = "test", HtmlAttributes = "new { style = \"width: 100px;\" }", Left = "145px" });
            this.Gauges.Add(new RadialGaugeWidget { TemplateName = "test2", HtmlAttributes = "new { style = \"width: 100px;\" }", Left = "345px" });

        }
    
    }
    /// <summary>
    /// The constructor sets nothing, so Windows is null until assigned.
    /// </summary>
    public class ScreenLayoutViewModel : EditableTemplateViewModel
    {
        public ICollection<ScreenLayoutWindowViewModel> Windows { get; set; }

        public ScreenLayoutViewModel()
        {
            
        }
    }
    public class DataDisplayTemplateViewModel : EditableTemplateViewModel
    {
        /// <summary>
        /// Range limits PollInterval to 0 through 100 inclusive; the RegularExpression check
        /// applies to the value's text form and accepts only digits and hyphens.
        /// </summary>
        [Range(0, 100, ErrorMessage = @"Change value to be between 0 and 100")]
        [RegularExpression("[0-9-]*", ErrorMessage = @"Only whole numbers are allowed here")]
        public int PollInterval { get; set; }
        public CallarelFileViewModel Icon { get; set; }

        public List<DataDisplayItemViewModel> DisplayItems { get; set; }
        /// <summary>
        /// Serializes DisplayItems as they are when the property is read.
        /// </summary>
        public string DisplayItemsAsJson
        {
            get
            {
                var returnVal = Newtonsoft.Json.JsonConvert.SerializeObject(DisplayItems);

                return Newtonsoft.Json.JsonConvert.SerializeObject(DisplayItems);
            }
        }
        public DataDisplayTemplateViewModel()
        {
            DisplayItems = new List<DataDisplayItemViewModel>();
        }
    }
    public class DataDisplayItemViewModel
    {
        public System.Guid FieldId { get; set; }
        public string FieldType { get; set; }        
        public string DisplayText { get; set; }
    }
    /// <summary>
    /// Base for each editable template kind: identity, descriptive text, view/edit/owner flags,
    /// permission and owner names, and an optional deletion dialog. TemplateName is Required;
    /// MaxLength caps description and keywords at 8000 and 1024 characters.
    /// </summary>
    public class EditableTemplateViewModel
    {
        [Required]
        [DisplayName("Name")]
        public string TemplateName { get; set; }
        public string Title { get; set; }
        [MaxLength(8000)]
        [DisplayName("Description")]
        public string TemplateDescription { get; set; }
        public Guid TemplateId { get; set; }
        [MaxLength(1024)]
        [DisplayName("Keywords")]
        public string TemplateKeywords { get; set; }
        public bool CanEdit { get; set; }
        public bool CanView { get; set; }
        public bool IsOwner { get; set; }
        public Guid EmbedderId { get; set; }
        [DisplayName("Permission")]
        public string PermissionName { get; set; }
        public string OwnerName { get; set; }
        public string TemplateTypeName { get; set; }
        public bool NeedsSourcesReview { get; set; }
        public DateTime LastUsed { get; set; }
        public DeleteTemplateDialogViewModel DeletionDialog { get; set; }
    }
    public class DeleteTemplateDialogViewModel
    {
        public string MessageHtml { get; set; }
        public bool DisableDelete { get; set; }
    }
    /// <summary>
    /// A window placed in a screen layout: it points at the template it shows through
    /// TemplateToInclude and has integer position and size; TemplateTypeId is nullable and may be
    /// absent.
    /// </summary>
    public class ScreenLayoutWindowViewModel
    {
        [Required]
        public System.Guid WindowId { get; set; }
        public string Title { get; set; }
        public Guid TemplateToInclude { get; set; }
        public int Order { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public int? TemplateTypeId { get; set; }
    }
    public class WidgetGroupViewModel : EditableTemplateViewModel
    {
        public List<WindowLayoutWidgetViewModel> Widgets { get; set; }
        public int? DefaultHeight { get; set; }
        public int? DefaultWidth { get; set; }
    }
    /// <summary>
    /// Unlike ScreenLayoutWindowViewModel, position and size here are strings, so values are
    /// carried as text rather than as numbers.
    /// </summary>
    public class WindowLayoutWidgetViewModel
    {
        public Guid WidgetId { get; set; }
        public Guid TemplateToInclude { get; set; }
        public int Order { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }
        public string Title { get; set; }
    }

}
