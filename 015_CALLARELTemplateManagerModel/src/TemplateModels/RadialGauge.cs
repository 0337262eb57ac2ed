/*
 * Maps a radial gauge between its stored XML and an editable RadialGaugeControl, plus a widget
 * form that keeps only the first pointer's value source. LoadXml rebuilds the control from a
 * RadialGaugeTemplate/CircularGauge document: border, margin, background, theme flag, every
 * CircularPointer, every CustomLabel and one CircularScale. GetXml walks the same control the
 * other way, writing attributes through AddXAttribute and nesting Border, Margin, Pointers,
 * CustomLabels and Scales under CircularGauge. The editor gets the control itself from ToViewModel
 * and hands back a replacement through UpdateFromViewModel. UpdateTemplate stores the record
 * fields and the regenerated XML.
 */
using Newtonsoft.Json;
using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CustomAttributes;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    /// <summary>
    /// Editable radial gauge. The private _model is the control that LoadXml, GetXml, ToViewModel
    /// and UpdateFromViewModel all read or replace, so edits made in the editor reach the saved XML
    /// through that one instance.
    /// </summary>
    public class RadialGaugeTemplate : GaugeTemplate
    {
        public string Title { get; set; }

        public RadialGaugeTemplate(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository files)
            : base(model,reference, configuration, files)
        {
        }

        /// <summary>
        /// Builds a RadialGaugeTemplate root holding one CircularGauge. That element carries the
        /// gauge attributes, optional Border and Margin children, and then Pointers, CustomLabels
        /// and Scales. The scale in turn nests MajorTicks, MinorTicks, Ranges and a Label element
        /// with its own Border, Margin, Padding and Font. Each nested part is written only when its
        /// object is non-null.
        /// </summary>
        public override XElement GetXml()
        {
            var templateXml = new XElement("RadialGaugeTemplate");
            var circularGauge= new XElement("CircularGauge");
            var pointersEl = new XElement("Pointers");
            var customLabelsEl= new XElement("CustomLabels");
            var scalesEl = new XElement("Scales");

            // Lets GetXml run before any load or edit by starting from a default control.
            _model = _model ?? new RadialGaugeControl();

            circularGauge = AddXAttribute(circularGauge, "UseThemeColor", _model.UseThemeColor);
            circularGauge = AddXAttribute(circularGauge, "Background", _model.Background);

            var border = _model.Border;
            if (border != null)
            {
                var element = new XElement("Border");
                // Each call passes a default as the last argument. AddXAttribute writes the value
                // unless it is the very same object as that default, and always writes it when no
                // default is given.
                element = AddXAttribute(element, "Color", border.Color, "grey");
                element = AddXAttribute(element, "UseThemeColor", border.UseThemeColor, true);
                element = AddXAttribute(element, "DashType", border.DashType, ChartDashType.Solid);
                element = AddXAttribute(element, "Width", border.Width, 0);
                circularGauge.Add(element);
            }

            var margin = _model.Margin;
            if (margin != null)
            {
                var element = new XElement("Margin");
                element = AddXAttribute(element, "Top", margin.Top, 5);
                element = AddXAttribute(element, "Bottom", margin.Bottom, 5);
                element = AddXAttribute(element, "Left", margin.Left, 5);
                element = AddXAttribute(element, "Right", margin.Right, 5);
                circularGauge.Add(element);
            }


            // One CircularPointer element is written per pointer, in list order. The Pointers
            // container is appended further down even when the list is null or empty, so the
            // document always has it.
            if (_model.Pointers != null)
            {
                foreach (var pointer in _model.Pointers)
                {
                    var element = new XElement("CircularPointer");
                    element = AddXAttribute(element, "ValueSource", pointer.ItemId);
                    element = AddXAttribute(element, "CapSize", pointer.CapSize, 0.1);
                    element = AddXAttribute(element, "CapColor", pointer.CapColor, "black");
                    element = AddXAttribute(element, "Color", pointer.Color, "black");
                    element = AddXAttribute(element, "UseThemeColor", pointer.UseThemeColor, true);
                    pointersEl.Add(element);
                }
            }
            // Custom labels go through ToXElement here and are read back with
            // FromXElement<CustomLabel> in LoadXml. The two calls must agree on the label's XML
            // shape for a save and reload to round-trip.
            if (_model.CustomLabels != null)
            {
                foreach (var customLabel in _model.CustomLabels)
                {
                    customLabelsEl.Add(ToXElement(customLabel));
                }
            }
            

            // Without a Scale, the Scales element is still written, just empty. LoadXml then finds
            // no CircularScale and leaves the scale on the new control untouched.
            if (_model.Scale != null)
            {
                var scaleEl= new XElement("CircularScale");
                scaleEl=AddXAttribute(scaleEl, "Max", _model.Scale.Max);
                scaleEl=AddXAttribute(scaleEl, "Min", _model.Scale.Min);
                scaleEl=AddXAttribute(scaleEl, "StartAngle", _model.Scale.StartAngle, 0);
                scaleEl=AddXAttribute(scaleEl, "EndAngle", _model.Scale.EndAngle, 180);
                scaleEl = AddXAttribute(scaleEl, "MajorUnit", _model.Scale.MajorUnit, 100);
                scaleEl = AddXAttribute(scaleEl, "MinorUnit", _model.Scale.MinorUnit, 10);
                scaleEl = AddXAttribute(scaleEl, "RangeDistance", _model.Scale.RangeDistance, 0);
                scaleEl = AddXAttribute(scaleEl, "RangeSize", _model.Scale.RangeSize, 20);
                scaleEl = AddXAttribute(scaleEl, "Reverse", _model.Scale.Reverse, true);

                if (_model.Scale.MajorTicks != null)
                {
                    var child = new XElement("MajorTicks");
                    child = AddXAttribute(child, "Width", _model.Scale.MajorTicks.Width, 1);
                    child = AddXAttribute(child, "Color", _model.Scale.MajorTicks.Color, "blue");
                    child = AddXAttribute(child, "DashType", _model.Scale.MajorTicks.DashType, 1);
                    child = AddXAttribute(child, "Size", _model.Scale.MajorTicks.Size, 15);
                    child = AddXAttribute(child, "Visible", _model.Scale.MajorTicks.Visible, true);
                    child = AddXAttribute(child, "UseThemeColor", _model.Scale.MajorTicks.UseThemeColor, true);
                    scaleEl.Add(child);
                }

                if (_model.Scale.MinorTicks != null)
                {
                    var child = new XElement("MinorTicks");
                    child = AddXAttribute(child, "Width", _model.Scale.MinorTicks.Width, 1);
                    child = AddXAttribute(child, "Color", _model.Scale.MinorTicks.Color, "green");
                    child = AddXAttribute(child, "DashType", _model.Scale.MinorTicks.DashType, 1);
                    child = AddXAttribute(child, "Size", _model.Scale.MinorTicks.Size, 10);
                    child = AddXAttribute(child, "Visible", _model.Scale.MinorTicks.Visible, true);
                    child = AddXAttribute(child, "UseThemeColor", _model.Scale.MinorTicks.UseThemeColor, true);
                    scaleEl.Add(child);
                }

                // An empty Ranges list writes no Ranges element at all. This differs from Pointers
                // and CustomLabels, whose containers are always present.
                if (_model.Scale.Ranges != null && _model.Scale.Ranges.Count > 0)
                {
                    var child = new XElement("Ranges");
                    foreach (var range in _model.Scale.Ranges)
                    {
                        var element = new XElement("CircularRange");
                        element = AddXAttribute(element, "Color", range.Color, "#ff7a00");
                        element = AddXAttribute(element, "To", range.To, 0);
                        element = AddXAttribute(element, "From", range.From, 100);
                        child.Add(element);
                    }

                    scaleEl.Add(child);
                }
                
                if (_model.Scale.Labels != null)
                {
                    // Label settings go into an element named Label. Its Border, Margin, Padding
                    // and Font children appear only for the parts that are non-null.
                    var child = new XElement("Label");
                    child = AddXAttribute(child, "Position", _model.Scale.Labels.Position, "outside");
                    child = AddXAttribute(child, "Rotation", _model.Scale.Labels.Rotation, 0);
                    child = AddXAttribute(child, "Visible", _model.Scale.Labels.Visible, true);
                    child = AddXAttribute(child, "Color", _model.Scale.Labels.Color, "black");
                    child = AddXAttribute(child, "FontName", _model.Scale.Labels.FontName, "sans-serif");
                    child = AddXAttribute(child, "FontSize", _model.Scale.Labels.FontSize, 17);
                    child = AddXAttribute(child, "Font", _model.Scale.Labels.Font);
                    child = AddXAttribute(child, "Background", _model.Scale.Labels.Background, "RGB(0,0,0,0)");
                    child = AddXAttribute(child, "UseThemeColor", _model.Scale.Labels.UseThemeColor, true);

                    if (_model.Scale.Labels.Border != null)
                    {
                        var border1 = new XElement("Border");
                        border1 = AddXAttribute(border1, "Width", _model.Scale.Labels.Border.Width, 1);
                        border1 = AddXAttribute(border1, "Color", _model.Scale.Labels.Border.Color, "grey");
                        border1 = AddXAttribute(border1, "DashType", _model.Scale.Labels.Border.DashType, 1);
                        border1 = AddXAttribute(border1, "UseThemeColor", _model.Scale.Labels.Border.UseThemeColor, true);
                        child.Add(border1);
                    }


                    if (_model.Scale.Labels.Margin != null)
                    {
                        var margin1 = new XElement("Margin");
                        margin1 = AddXAttribute(margin1, "Bottom", _model.Scale.Labels.Margin.Bottom, 0);
                        margin1 = AddXAttribute(margin1, "Top", _model.Scale.Labels.Margin.Top, 0);
                        margin1 = AddXAttribute(margin1, "Left", _model.Scale.Labels.Margin.Left, 0);
                        margin1 = AddXAttribute(margin1, "Right", _model.Scale.Labels.Margin.Right, 0);
                        child.Add(margin1);
                    }

                    if (_model.Scale.Labels.Padding != null)
                    {
                        var padding1 = new XElement("Padding");
                        padding1 = AddXAttribute(padding1, "Bottom", _model.Scale.Labels.Padding.Bottom, 0);
                        padding1 = AddXAttribute(padding1, "Top", _model.Scale.Labels.Padding.Top, 0);
                        padding1 = AddXAttribute(padding1, "Left", _model.Scale.Labels.Padding.Left, 0);
                        padding1 = AddXAttribute(padding1, "Right", _model.Scale.Labels.Padding.Right, 0);
                        child.Add(padding1);
                    }

                    if (_model.Scale.Labels.Font != null)
                    {
                        var font = new XElement("Font");
                        font = AddXAttribute(font, "FontFamily", _model.Scale.Labels.Font.FontFamily, String.Empty);
                        font = AddXAttribute(font, "Name", _model.Scale.Labels.Font.Name, String.Empty);
                        font = AddXAttribute(font, "Id", _model.Scale.Labels.Font.Id, 2);
                        child.Add(font);
                    }

                    scaleEl.Add(child);
                }

                scalesEl.Add(scaleEl);
            }

            // These containers are appended last, so any Border and Margin children come before
            // them. LoadXml looks children up by name, so the order does not matter when reading
            // back.
            circularGauge.Add(pointersEl);
            circularGauge.Add(customLabelsEl);
            circularGauge.Add(scalesEl);
            templateXml.Add(circularGauge);
            return templateXml;
        }

        /// <summary>
        /// Same rule as the numeric gauge helper. It returns element for chaining and adds nothing
        /// when element or attribute is null. When a value is given, the attribute is skipped only
        /// if value and attribute are the same object, because the != compares references.
        /// </summary>
        private XElement AddXAttribute(XElement element, string name, object attribute, object value = null)
        {
            if (element != null)
            {
                if (attribute != null)
                {
                    if (value != null && value != attribute )  
                    element.Add(new XAttribute(name, attribute));
                    else if(value == null) 
                        element.Add(new XAttribute(name, attribute));
                        
                }
                    
            }
           
            return element;
        }

        /// <summary>
        /// Resets _model first, so an empty string yields a default control instead of reaching
        /// XDocument.Parse, which would throw on empty input. Elements or attributes missing from
        /// the document leave the new control's defaults in place. A wrong root name also leaves
        /// the control blank.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            _model = new RadialGaugeControl();
            if (xmlString == string.Empty)
                return;
                
            
            var xDoc = XDocument.Parse(xmlString);

            var tempEl = xDoc.Element("RadialGaugeTemplate");
            if (tempEl != null)
            {
                if (tempEl.Attribute("pollingInterval") != null)
                {
                }
                
                var gaugeEl = tempEl.Element("CircularGauge");
                if (gaugeEl != null)
                {
                    if (gaugeEl.Element("Border") != null)
                        _model.Border = GetElementBorder(gaugeEl.Element("Border"));
                    if (gaugeEl.Element("Margin") != null)
                        _model.Margin = GetMargin(gaugeEl.Element("Margin"));
                    if (gaugeEl.Attribute("Background") != null)
                        _model.Background = gaugeEl.Attribute("Background")?.Value;
                    // Boolean.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else, such as "1".
                    if (gaugeEl.Attribute("UseThemeColor") != null)
                        _model.UseThemeColor = Boolean.Parse(gaugeEl.Attribute("UseThemeColor").Value);


                    // Descendants matches CircularPointer at any depth below Pointers, not only
                    // direct children. A missing Pointers element makes the list null, and the
                    // loop is skipped.
                    var pointersEl = gaugeEl.Element("Pointers");
                    var piontersElm = pointersEl?.Descendants("CircularPointer").ToList();
                    if (piontersElm != null)
                    {
                        foreach (var pointerEl in piontersElm)
                        {
                            if (pointerEl != null)
                            {
                                RadialScalePointer radialScalePointer = new RadialScalePointer();

                                if (pointerEl != null)
                                {
                                    if ((pointerEl).Attribute("ValueSource") != null)
                                        radialScalePointer.ItemId = Guid.Parse((pointerEl).Attribute("ValueSource").Value);
                                    if ((pointerEl).Attribute("Color") != null)
                                        radialScalePointer.Color = (pointerEl).Attribute("Color").Value;
                                    if ((pointerEl).Attribute("CapColor") != null)
                                        radialScalePointer.CapColor = (pointerEl).Attribute("CapColor").Value;
                                    // Invariant culture means "0.1" reads as one tenth whatever
                                    // the machine locale.
                                    if ((pointerEl).Attribute("CapSize") != null)
                                        radialScalePointer.CapSize = Double.Parse((pointerEl).Attribute("CapSize").Value, System.Globalization.CultureInfo.InvariantCulture);
                                    if ((pointerEl).Attribute("UseThemeColor") != null)
                                        radialScalePointer.UseThemeColor = Boolean.Parse((pointerEl).Attribute("UseThemeColor").Value);

                                }

                                // Pointers are appended to the control's list in document order.
                                // For example, two CircularPointer elements give pointers at index
                                // 0 and 1, each with its own ValueSource.
                                _model.Pointers.Add(radialScalePointer);
                            }
                        }
                    }

                    var customLabelsEl = gaugeEl.Element("CustomLabels");
                    // Same any-depth lookup for CustomLabel elements. Each one becomes one
                    // CustomLabel through FromXElement and is appended in document order.
                    var customLabelElms = customLabelsEl?.Descendants("CustomLabel").Where(x => x != null).ToList();
                    if (customLabelElms != null)
                    {
                        foreach (var customLabelEl in customLabelElms) 
                            _model.CustomLabels.Add(FromXElement<CustomLabel>(customLabelEl));
                    }

                    var scales = gaugeEl.Element("Scales");
                    if (scales != null)
                    {
                        // Only the first CircularScale inside Scales is read; any further ones are
                        // ignored.
                        var scaleEl = scales.Element("CircularScale");
                        if (scaleEl != null)
                        {
                            // The current scale is passed in and the result is cast to
                            // RadialScale. GetScale therefore has to return a RadialScale, or the
                            // cast throws InvalidCastException.
                            _model.Scale = (RadialScale)GetScale(scaleEl, _model.Scale);

                            // The angles are applied after GetScale, so these attributes take
                            // effect over whatever the returned scale held. For example,
                            // StartAngle="-90" ends as -90 whatever GetScale set.
                            if (scaleEl.Attribute("StartAngle") != null)
                                _model.Scale.StartAngle =  Double.Parse(scaleEl.Attribute("StartAngle").Value, System.Globalization.CultureInfo.InvariantCulture);

                            if(scaleEl.Attribute("EndAngle") != null)
                                _model.Scale.EndAngle =  Double.Parse(scaleEl.Attribute("EndAngle").Value, System.Globalization.CultureInfo.InvariantCulture);


                        }
                    }

                }
            }

            
        }

        

        /// <summary>
        /// Fills the persisted template record from the current state and returns it.
        /// other_permission_id is resolved from PermissionName, or set to 0 when none is named.
        /// template_xml is rebuilt from GetXml on each call.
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
        /// <summary>
        /// Returns the control itself, stamped with the template identity, so edits land on the
        /// same object GetXml writes. An empty embedderId is replaced with a new GUID. Spaces in
        /// Name become underscores, for example "Boiler Gauge" gives "Boiler_Gauge".
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {

            base.ToViewModel(embedderId);
            _model = _model ?? new RadialGaugeControl();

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

        /// <summary>
        /// Only a RadialGaugeControl is accepted. It replaces _model by reference before the base
        /// class applies shared fields and files. Any other type is logged with its name and id,
        /// then rejected with InvalidCastException, and _model is left as it was.
        /// </summary>
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            if (viewModelIn is RadialGaugeControl scModel)
            {
                _model = scModel;
                base.UpdateFromViewModel(scModel, files);
            }
            else
            {
                _logger.Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to RealTimeDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }

        private RadialGaugeControl _model;

        /// <summary>
        /// One logger shared by all instances, used to record type mismatches in
        /// UpdateFromViewModel.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Widget form of the radial gauge. It keeps only one value source id and produces a
    /// RadialGaugeWidget view model from it.
    /// </summary>
    public class RadialGaugeWidgetTemplate : EditableTemplateModel
    {
        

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
        public RadialGaugeWidgetTemplate(template configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(configModel, reference, configuration, file)
        {
        }
        /// <summary>
        /// Expects a RadialGaugeWidgetTemplate root rather than RadialGaugeTemplate. It reads
        /// ValueSource from the first CircularPointer under Pointers only; further pointers are
        /// ignored. Any missing element or attribute leaves _fieldId at Guid.Empty.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            var xDoc = XDocument.Parse(xmlString);

            CALLAREL.TemplateConverterManager.Business.TemplateViewModelFactory converter = new CALLAREL.TemplateConverterManager.Business.TemplateViewModelFactory();

            var displayTemplate = converter.GetDisplayTemplate(xDoc);

            var tempEl = xDoc.Element("RadialGaugeWidgetTemplate");
            if (tempEl != null)
            {

                if (tempEl.Attribute("pollingInterval") != null)
                {
                }


                var indicatorEl = tempEl.Element("CircularGauge");
                if (indicatorEl != null)
                {

                    var pointerEl = indicatorEl.Element("Pointers");
                    if (pointerEl != null)
                    {
                        
                        var itemEl = pointerEl.Element("CircularPointer");
                        if (itemEl != null)
                        {
                            if (itemEl.Attribute("ValueSource") != null)
                                _fieldId = Guid.Parse(itemEl.Attribute("ValueSource").Value);


                        }
                    }
                }
            }
        }

        /// <summary>
        /// The widget form produces no XML of its own; callers receive null.
        /// </summary>
        public override XElement GetXml()
        {
            return null;
        }

        /// <summary>
        /// embedderId is passed through unchanged, so the default leaves EmbedderId at Guid.Empty.
        /// The name has spaces replaced with underscores, as in the editable template.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {
            return new RadialGaugeWidget()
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
        /// Id of the data item the first pointer is bound to, handed out as FieldId.
        /// </summary>
        Guid _fieldId;
    }
}
