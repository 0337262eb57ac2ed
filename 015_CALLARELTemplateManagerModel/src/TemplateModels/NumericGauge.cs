/*
 * Maps a numeric gauge between its stored XML and an editable NumericGaugeControl view model. It
 * also has a lighter widget form that keeps only the bound value source. LoadXml parses a
 * NumericGaugeTemplate/NumericIndicator document into the private control. The editor either
 * receives that same control from ToViewModel or replaces it through UpdateFromViewModel.
 * UpdateTemplate then copies name, description, keywords, id and permission into the stored
 * template record and serialises the control back through GetXml. The widget class reads only the
 * ValueSource id and hands it out as FieldId.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    /// <summary>
    /// Editable template for a single numeric readout. The control held in _model is what LoadXml
    /// fills, what ToViewModel hands to the editor and what GetXml writes back, so all three see
    /// the same instance.
    /// </summary>
    public class NumericGaugeTemplate : EditableTemplateModel
    {
        public NumericGaugeTemplate(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository files) : base(model, reference, configuration, files)
        {


        }
        public string Title { get; set; }
        public Guid WidgetId { get; set; }
        public Guid TemplateId { get; set; }
        public int Order { get; set; }
        public int HeightPercentage { get; set; }
        public int WidthPercentage { get; set; }

        public string Height { get; set; }
        public string Width { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }

        /// <summary>
        /// Always starts from a new control, so anything loaded or edited earlier is dropped.
        /// Attributes missing from the XML keep the new control's own defaults, except
        /// UseThemeColor, which is forced to true. A missing NumericGaugeTemplate root or
        /// NumericIndicator element leaves a blank control. The Parse calls throw on malformed
        /// values, for example FontSize="12px".
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            var xDoc = XDocument.Parse(xmlString);
            
            _model = new NumericGaugeControl();

            var tempEl = xDoc.Element("NumericGaugeTemplate");
            if (tempEl != null)
            {
                var indicatorEl = tempEl.Element("NumericIndicator");

                if (indicatorEl != null)
                {

                    
                    // ValueSource carries the id of the bound data item; Guid.Parse throws if the
                    // text is not a GUID.
                    if (indicatorEl.Attribute("ValueSource") != null) _model.ItemId = Guid.Parse(indicatorEl.Attribute("ValueSource").Value);
                    if (indicatorEl.Attribute("Color") != null) _model.Color = indicatorEl.Attribute("Color").Value;
                    if (indicatorEl.Attribute("Font") != null) _model.Font = indicatorEl.Attribute("Font").Value;
                    if (indicatorEl.Attribute("FontSize") != null) _model.FontSize = Int32.Parse(indicatorEl.Attribute("FontSize").Value);
                    // Invariant culture means "0.5" reads as one half whatever the machine locale.
                    // This matches how XAttribute writes doubles in GetXml.
                    if (indicatorEl.Attribute("Min") != null) _model.Min = Double.Parse(indicatorEl.Attribute("Min").Value, CultureInfo.InvariantCulture);
                    if (indicatorEl.Attribute("Max") != null) _model.Max = Double.Parse(indicatorEl.Attribute("Max").Value, CultureInfo.InvariantCulture);
                    // FormatType records which number format applies: 1 for decimals, 2 for
                    // precision, 3 for exponential. The checks run in this order, so when several
                    // attributes are present the last one wins. For example, Decimals="2" together
                    // with Exponential="3" ends as FormatType 3 with Exponential 3.
                    if (indicatorEl.Attribute("Decimals") != null)
                    {
                        _model.FormatType = 1;
                        _model.Decimals = Int32.Parse(indicatorEl.Attribute("Decimals").Value);
                    }
                    if (indicatorEl.Attribute("Precision") != null)
                    {
                        _model.FormatType = 2;
                        _model.Precision = Int32.Parse(indicatorEl.Attribute("Precision").Value);
                    }
                    if (indicatorEl.Attribute("Exponential") != null)
                    {
                        _model.FormatType = 3;
                        _model.Exponential = Int32.Parse(indicatorEl.Attribute("Exponential").Value);
                    }
                    // An indicator without a UseThemeColor attribute follows the theme by default.
                    if (indicatorEl.Attribute("UseThemeColor") != null)
                    {
                        _model.UseThemeColor = Boolean.Parse(indicatorEl.Attribute("UseThemeColor").Value);
                    }
                    else
                    {
                        _model.UseThemeColor = true;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only a NumericGaugeControl. The edited control replaces _model by reference
        /// before the base class applies the shared template fields and files. Any other view model
        /// type is logged with its name and id and rejected with InvalidCastException, leaving
        /// _model unchanged.
        /// </summary>
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            if (viewModelIn is NumericGaugeControl scModel)
            {
                _model = scModel;
                base.UpdateFromViewModel(scModel, files);
            }
            else
            {
                LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ",viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to RealTimeDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }

        /// <summary>
        /// Writes the current state into the persisted template record and returns that same
        /// record. other_permission_id is looked up through PermissionName, or is 0 when no
        /// permission is named. The XML column is regenerated from GetXml on every call, so it
        /// reflects the latest control.
        /// </summary>
        public override template UpdateTemplate()
        {
            _configModel.template_name = Name;
            _configModel.description = Description;
            _configModel.keywords = Keywords;
            _configModel.template_id = Id;
            _configModel.other_permission_id = PermissionName != null ? Reference.PermissionByName[PermissionName].ID: 0;
            _configModel.template_xml = GetXml().ToString();
            return _configModel;
        }

        public override XElement GetXml()
        {
            XElement template = new XElement("NumericGaugeTemplate");

            // GetXml can run before LoadXml or UpdateFromViewModel. A default control is created
            // here so the attribute reads below have an object to work on.
            if (_model == null)
                _model = new NumericGaugeControl();
            var indicatorControl = _model;


            var indicatorEl = new XElement("NumericIndicator");


            indicatorEl = AddXAttribute(indicatorEl, "UseThemeColor", indicatorControl.UseThemeColor);
            indicatorEl = AddXAttribute(indicatorEl, "Name", indicatorControl.TemplateName);
            indicatorEl = AddXAttribute(indicatorEl, "ValueSource", indicatorControl.ItemId);
            // "red" is passed as the default for Color; AddXAttribute compares the colour against
            // it before writing.
            indicatorEl = AddXAttribute(indicatorEl, "Color", indicatorControl.Color, "red");
            indicatorEl = AddXAttribute(indicatorEl, "Max", indicatorControl.Max);
            indicatorEl = AddXAttribute(indicatorEl, "Min", indicatorControl.Min);
            indicatorEl = AddXAttribute(indicatorEl, "Font", indicatorControl.Font);
            indicatorEl = AddXAttribute(indicatorEl, "FontSize", indicatorControl.FontSize);


            // Only one format attribute is written, mirroring LoadXml. FormatType 1 writes
            // Decimals, 2 writes Precision, and any other value writes Exponential. So a control
            // whose FormatType is 0 is saved with Exponential and comes back from LoadXml as
            // FormatType 3.
            if (indicatorControl.FormatType == 1)
                indicatorEl = AddXAttribute(indicatorEl, "Decimals", indicatorControl.Decimals);
            else if (indicatorControl.FormatType == 2)
                indicatorEl = AddXAttribute(indicatorEl, "Precision", indicatorControl.Precision);
            else
                indicatorEl = AddXAttribute(indicatorEl, "Exponential", indicatorControl.Exponential);
            template.Add(indicatorEl);
            return template;
        }


        /// <summary>
        /// Adds name=attribute to element and returns the same element, so calls can chain as
        /// assignments. A null element or a null attribute adds nothing. With no value argument the
        /// attribute is always added. With a value it is added only when value and attribute are
        /// not the same object, since != on two object operands compares references.
        /// </summary>
        private XElement AddXAttribute(XElement element, string name, object attribute, object value = null)
        {
            if (element != null)
            {
                if (attribute != null)
                {
                    if (value != null && value != attribute)
                        element.Add(new XAttribute(name, attribute));
                    else if (value == null)
                        element.Add(new XAttribute(name, attribute));
                }
            }

            return element;
        }

        /// <summary>
        /// Stamps the template identity onto the control and returns the control itself as the view
        /// model, so the editor works on the instance GetXml later serialises. An empty embedderId,
        /// which is the default, is replaced by a fresh GUID. Spaces in Name become underscores, so
        /// "Tank Level" gives "Tank_Level". A null Name throws.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {

            base.ToViewModel(embedderId);
            _model = _model ?? new NumericGaugeControl();

            if (embedderId == Guid.Empty)
                embedderId = Guid.NewGuid();
            _model.EmbedderId = embedderId;
            _model.TemplateDescription = Description;
            _model.EmbedderId = embedderId;
            _model.TemplateKeywords = Keywords;
            _model.TemplateName = Name.Replace(' ', '_');
            _model.TemplateId = Id;

            return _model;
        }


        private NumericGaugeControl _model;
    }



    /// <summary>
    /// Widget form of the numeric gauge. It keeps only the bound data item's id and produces a
    /// NumericGaugeWidget view model from it.
    /// </summary>
    public class NumericGaugeWidgetTemplate : EditableTemplateModel
    {
        public NumericGaugeWidgetTemplate(template configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(configModel, reference, configuration, file)
        {
            
        }
        public string Title { get; set; }
        public Guid WidgetId { get; set; }
        public Guid TemplateId { get; set; }
        public int Order { get; set; }
        public int HeightPercentage { get; set; }
        public int WidthPercentage { get; set; }

        public string Height { get; set; }
        public string Width { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }
        /// <summary>
        /// Reads the same NumericGaugeTemplate layout as the editable template but keeps only
        /// ValueSource. Once a NumericIndicator element exists, ValueSource is required, because
        /// its Value is read without a null check.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            var xDoc = XDocument.Parse(xmlString);

            CALLAREL.TemplateConverterManager.Business.TemplateViewModelFactory converter = new CALLAREL.TemplateConverterManager.Business.TemplateViewModelFactory();

            var displayTemplate = converter.GetDisplayTemplate(xDoc);

            var tempEl = xDoc.Element("NumericGaugeTemplate");
            if (tempEl != null)
            {

                if (tempEl.Attribute("pollingInterval") != null)
                {
                }


                var indicatorEl = tempEl.Element("NumericIndicator");
                if (indicatorEl != null)
                {
                    _fieldId = Guid.Parse(indicatorEl.Attribute("ValueSource").Value);
                    
                }
            }
        }

        /// <summary>
        /// Unlike the editable template, embedderId is passed through as given, so the default
        /// leaves EmbedderId at Guid.Empty. The name gets the same space-to-underscore replacement.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {
            return new NumericGaugeWidget()
            {
                TemplateDescription = Description,
                EmbedderId = embedderId,
                TemplateKeywords = Keywords,
                TemplateName = Name.Replace(' ', '_'),
                TemplateId = Id,
                FieldId = _fieldId

            };
        }

        /// <summary>
        /// Id of the data item the widget displays. It stays Guid.Empty when LoadXml found no
        /// NumericIndicator element.
        /// </summary>
        Guid _fieldId;
    }

}
