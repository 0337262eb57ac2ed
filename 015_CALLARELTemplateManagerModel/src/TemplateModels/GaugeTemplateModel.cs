/*
 * Reads and writes linear gauge templates as XML. GaugeTemplate supplies parsing helpers that fill
 * tick marks, labels, scales, ranges, margins and borders from XML elements, and most of them
 * overwrite a property only when its attribute or child is present, so the target's existing
 * values act as defaults. LinearGaugeTemplate keeps a single LinearGaugeControl in _model, which
 * all four of its overrides share. LoadXml rebuilds that model from a LinearGaugeTemplate
 * document, and UpdateFromViewModel replaces it with an edited view model. GetXml writes it back
 * out, and ToViewModel stamps template identity onto it and returns it; both create an empty model
 * first when none is set.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    /// <summary>
    /// Base for gauge templates that turns XML elements into gauge display objects; the helpers are
    /// protected so subclasses can call them from their LoadXml.
    /// </summary>
    public class GaugeTemplate : EditableTemplateModel
    {
        protected Guid _fieldId;
        protected double _minimum;
        protected double _maximum;
        public GaugeTemplate(template configModel,
            ReferenceModel reference,
            IDeviceConfigurationRepository configuration,
            ITemplateFileRepository files)
            : base(configModel, reference, configuration, files)
        {
        }

        /// <summary>
        /// Copies tick settings from the element onto an existing tick mark, changing only the
        /// properties whose attributes are present; a null element leaves the tick mark untouched.
        /// Numbers use int.Parse and bool.Parse, so text such as "abc" or "yes" throws a
        /// FormatException and stops the whole load.
        /// </summary>
        protected void SetGetGaugeTickMarkFromElement(GaugeTickMark gaugeTickMark, XElement ticksElement)
        {

            // The caller may pass the result of Element(...) directly, which is null when the
            // child is absent.
            if (ticksElement != null)
            {
                if (ticksElement.Attribute("Width") != null)
                {
                    gaugeTickMark.Width = int.Parse(ticksElement.Attribute("Width").Value);
                }
                if (ticksElement.Attribute("Color") != null)
                {
                    gaugeTickMark.Color = ticksElement.Attribute("Color").Value;
                }
                if (ticksElement.Attribute("DashType") != null)
                {
                    gaugeTickMark.DashType = int.Parse(ticksElement.Attribute("DashType").Value);
                }

                if (ticksElement.Attribute("Size") != null)
                {
                    gaugeTickMark.Size = int.Parse(ticksElement.Attribute("Size").Value);
                }

                if (ticksElement.Attribute("Width") != null)
                {
                    gaugeTickMark.Width = int.Parse(ticksElement.Attribute("Width").Value);
                }

                if (ticksElement.Attribute("Visible") != null)
                {
                    gaugeTickMark.Visible = bool.Parse(ticksElement.Attribute("Visible").Value);
                }

                if (ticksElement.Attribute("UseThemeColor") != null)
                {
                    gaugeTickMark.UseThemeColor = bool.Parse(ticksElement.Attribute("UseThemeColor").Value);
                }
            }
        }



        /// <summary>
        /// Applies label attributes and Border/Margin children onto an existing label object;
        /// absent attributes keep whatever the label already held.
        /// </summary>
        protected void SetGaugeLabelFromElement(GaugeLabel gaugeLabel, XElement labelElement)
        {
            if (labelElement != null)
            {
                if (labelElement.Attribute("Background") != null)
                {
                    gaugeLabel.Background = labelElement.Attribute("Background")?.Value;
                }
                if (labelElement.Attribute("Visible") != null)
                {
                    gaugeLabel.Visible = bool.Parse(labelElement.Attribute("Visible").Value);
                }
                if (labelElement.Attribute("UseThemeColor") != null)
                {
                    gaugeLabel.UseThemeColor = bool.Parse(labelElement.Attribute("UseThemeColor").Value);
                }
                if (labelElement.Attribute("Color") != null)
                {
                    gaugeLabel.Color = labelElement.Attribute("Color")?.Value;
                }
                if (labelElement.Attribute("Font") != null)
                {
                    // Writes into the label's existing Font object rather than creating one, so it
                    // relies on the label already having a Font instance.
                    gaugeLabel.Font.Name = labelElement.Attribute("Font")?.Value;
                }
                if (labelElement.Attribute("FontName") != null)
                {
                    gaugeLabel.FontName = labelElement.Attribute("FontName")?.Value;
                }
                if (labelElement.Attribute("FontSize") != null)
                {
                    // A present attribute always has a non-null Value, so the "0" fallback only
                    // applies in theory; an empty or non-numeric value still throws.
                    gaugeLabel.FontSize = int.Parse(labelElement.Attribute("FontSize")?.Value ?? "0");
                }
                if (labelElement.Attribute("Position") != null)
                {
                    gaugeLabel.Position = labelElement.Attribute("Position")?.Value;
                }
                // Border and Margin are replaced with freshly built objects, unlike the attributes
                // above, so any previous border or margin values on the label are discarded.
                if (labelElement.Element("Border") != null)
                {
                    gaugeLabel.Border = GetElementBorder(labelElement.Element("Border"));

                }
                if (labelElement.Element("Margin") != null)
                {
                    gaugeLabel.Margin = GetMargin(labelElement.Element("Margin"));

                }
            }
        }

        /// <summary>
        /// Builds a new list of range objects, one per non-null element, in document order; a null
        /// or empty input yields an empty list, never null.
        /// </summary>
        protected List<GaugeScaleRange> GetRanges(List<XElement> ranges)
        {
            var list = new List<GaugeScaleRange>();
            if (ranges != null)
            {

                foreach (var rangeElement in ranges)
                {
                    if (rangeElement != null)
                    {
                        var scaleRange = new GaugeScaleRange();
                        // From, To and Color are each optional; a missing one keeps the
                        // GaugeScaleRange default.
                        if (rangeElement?.Attribute("To") != null)
                        {
                            // Invariant culture means "12.5" always reads as twelve and a half,
                            // even when the current culture uses a comma as the decimal separator.
                            scaleRange.To = double.Parse(rangeElement.Attribute("To").Value, CultureInfo.InvariantCulture);
                        }
                        if (rangeElement?.Attribute("From") != null)
                        {
                            scaleRange.From = double.Parse(rangeElement.Attribute("From").Value, CultureInfo.InvariantCulture);
                        }
                        if (rangeElement?.Attribute("Color") != null)
                        {
                            scaleRange.Color = rangeElement.Attribute("Color")?.Value;
                        }
                        // Every element produces an entry even when it has none of the three
                        // attributes.
                        list.Add(scaleRange);

                    }
                }
            }
            return list;

        }


        /// <summary>
        /// Numeric attributes are parsed with the invariant culture, so stored values load the
        /// same whatever culture is in use when loading.
        /// </summary>
        protected GaugeScale GetScale(XElement scaleElement, GaugeScale scale)
        {
            if (scaleElement != null)
            {

                if (scaleElement.Attribute("Max") != null)
                {
                    scale.Max = double.Parse(scaleElement.Attribute("Max").Value, CultureInfo.InvariantCulture);
                }

                if (scaleElement.Attribute("Min") != null)
                {
                    scale.Min = double.Parse(scaleElement.Attribute("Min").Value, CultureInfo.InvariantCulture);
                }

                if (scaleElement.Attribute("MajorUnit") != null)
                {
                    scale.MajorUnit = double.Parse(scaleElement.Attribute("MajorUnit").Value, CultureInfo.InvariantCulture);
                }

                if (scaleElement.Attribute("MinorUnit") != null)
                {
                    scale.MinorUnit = double.Parse(scaleElement.Attribute("MinorUnit").Value, CultureInfo.InvariantCulture);
                }


                if (scaleElement.Attribute("Reverse") != null)
                {
                    scale.Reverse = bool.Parse(scaleElement.Attribute("Reverse").Value);
                }




                if (scaleElement.Attribute("RangeDistance") != null)
                {
                    scale.RangeDistance = double.Parse(scaleElement.Attribute("RangeDistance").Value, CultureInfo.InvariantCulture);
                }

                if (scaleElement.Attribute("RangeSize") != null)
                {
                    scale.RangeSize = double.Parse(scaleElement.Attribute("RangeSize").Value, CultureInfo.InvariantCulture);
                }


                // The same tick-mark reader serves major and minor ticks; each writes into the
                // scale's existing tick objects.
                if (scaleElement.Element("MajorTicks") != null)
                {
                    SetGetGaugeTickMarkFromElement(scale.MajorTicks, scaleElement.Element("MajorTicks"));
                }

                if (scaleElement.Element("MinorTicks") != null)
                {
                    SetGetGaugeTickMarkFromElement(scale.MinorTicks, scaleElement.Element("MinorTicks"));
                }



                // Ranges may be stored as LinearRange or CircularRange elements, so one reader can
                // serve both gauge shapes.
                var rangesElement = scaleElement.Element("Ranges");

                {
                    // Descendants searches every depth under Ranges, not only direct children; a
                    // null Ranges element gives null here and the scale's ranges stay as they
                    // were.
                    var ranges = rangesElement?.Descendants("LinearRange").ToList();
                    if (ranges != null && ranges.Count > 0)
                    {
                        scale.Ranges = GetRanges(ranges);

                    }
                }
                {
                    // Checked after the linear ranges, so if both kinds appear the CircularRange
                    // list replaces the LinearRange list instead of being merged with it.
                    var ranges = rangesElement?.Descendants("CircularRange").ToList();
                    if (ranges != null && ranges.Count > 0)
                    {
                        scale.Ranges = GetRanges(ranges);
                    }
                }
                // The XML element is named Label while the target property is Labels; the label
                // reader mutates the existing Labels object.
                if (scaleElement.Element("Label") != null)
                {
                    SetGaugeLabelFromElement(scale.Labels, scaleElement.Element("Label"));
                }
            }
            return scale;
        }

        /// <summary>
        /// Builds a new Spacing from Top, Bottom, Left and Right attributes; missing attributes
        /// keep the Spacing defaults and a null element returns a default Spacing.
        /// </summary>
        protected Spacing GetMargin(XElement marginElement)
        {
            var margin = new Spacing();
            if (marginElement != null)
            {
                if (marginElement.Attribute("Top") != null)
                {

                    margin.Top = int.Parse(marginElement.Attribute("Top").Value);
                }

                if (marginElement.Attribute("Bottom") != null)
                {
                    margin.Bottom = int.Parse(marginElement.Attribute("Bottom").Value);
                }

                if (marginElement.Attribute("Left") != null)
                {
                    margin.Left = int.Parse(marginElement.Attribute("Left").Value);
                }

                if (marginElement.Attribute("Right") != null)
                {
                    margin.Right = int.Parse(marginElement.Attribute("Right").Value);
                }
            }
            return margin;
        }


        /// <summary>
        /// Get border info from xml
        /// </summary>
        protected ElementBorder GetElementBorder(XElement borderElement)
        {
            // Always returns a new border, even for a null element, so callers never get null
            // back.
            var border = new ElementBorder();
            if (borderElement != null)
            {
                if (borderElement.Attribute("Color") != null)
                {
                    border.Color = borderElement.Attribute("Color").Value;
                }

                // DashType is accepted either as a number or as an enum member name, for example
                // "1" or "Solid".
                if (borderElement.Attribute("DashType") != null)
                {
                    var type = borderElement.Attribute("DashType").Value;
                    // The number is tried first, so a numeric string is cast straight to the enum;
                    // text matching neither form leaves the default dash type.
                    if (int.TryParse(type, out int result))
                    {
                        border.DashType = (ChartDashType)result;
                    }
                    else if (Enum.TryParse(type, out ChartDashType result2))
                    {
                        border.DashType = result2;
                    }

                }


                // Width, like the other integer fields here, is parsed with the current culture.
                if (borderElement.Attribute("Width") != null)
                {
                    border.Width = int.Parse(borderElement.Attribute("Width").Value);

                }
                if (borderElement.Attribute("UseThemeColor") != null)
                {
                    border.UseThemeColor = bool.Parse(borderElement.Attribute("UseThemeColor").Value);
                }
            }
            return border;

        }
    }

    /// <summary>
    /// Template for a linear gauge widget: holds the gauge control model and converts it between
    /// XML, the editing view model and the template record.
    /// </summary>
    public class LinearGaugeTemplate : GaugeTemplate
    {
        /// <summary>
        /// Single working copy of the gauge that LoadXml, UpdateFromViewModel, GetXml and
        /// ToViewModel all read or replace; it can be the same instance held by the editor.
        /// </summary>
        private LinearGaugeControl _model;

        /// <summary>
        /// The title, id, order and size/position properties are plain storage and are not read or
        /// written by the XML methods here.
        /// </summary>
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

        public LinearGaugeTemplate(template model,
            ReferenceModel reference,
            IDeviceConfigurationRepository configuration,
            ITemplateFileRepository files)
            : base(model, reference, configuration, files)
        {
        }

        /// <summary>
        /// Deserializes an xml string into a <see cref="LinearGaugeTemplate"/>
        /// </summary>
        /// <param name="xmlString"></param>
        public override void LoadXml(string xmlString)
        {
            // A new model is created before any check, so every load discards the previous state
            // even when the input holds nothing usable.
            _model = new();

            // Empty input returns before parsing, because XDocument.Parse would throw on it.
            if (xmlString == string.Empty)
                return;
            // Malformed XML throws an XmlException here and leaves _model as the new, empty
            // control.
            var doc = XDocument.Parse(xmlString);

            // Only a document whose root is LinearGaugeTemplate is read; any other root leaves the
            // model at its defaults.
            var root = doc.Element("LinearGaugeTemplate");
            if (root != null)
            {
                var linearGaugeelement = root.Element("LinearGauge");
                if (linearGaugeelement != null)
                {
                    // Border and Margin are replaced only when present, so absent children keep
                    // the LinearGaugeControl defaults.
                    if (linearGaugeelement.Element("Border") != null)
                    {
                        _model.Border = GetElementBorder(linearGaugeelement.Element("Border"));
                    }
                    if (linearGaugeelement.Element("Margin") != null)
                    {
                        _model.Margin = GetMargin(linearGaugeelement.Element("Margin"));
                    }
                    if (linearGaugeelement.Attribute("Background") != null)
                    {
                        _model.Background = linearGaugeelement.Attribute("Background")?.Value;
                    }
                    if (linearGaugeelement.Attribute("UseThemeColor") != null)
                    {
                        _model.UseThemeColor = bool.Parse(linearGaugeelement.Attribute("UseThemeColor").Value);
                    }





                    // Pointers are read from LinearPointer elements at any depth under Pointers;
                    // without a Pointers element nothing is added.
                    var pointersRoot = linearGaugeelement.Element("Pointers");
                    var pointers = pointersRoot?.Descendants("LinearPointer").ToList();
                    if (pointers != null)
                    {

                        foreach (var pointerElement in pointers)
                        {
                            if (pointerElement != null)
                            {
                                var pointer = new LinearScalePointer();
                                // ValueSource links the pointer to the item whose value it shows,
                                // and Guid.Parse throws if the text is not a GUID.
                                if (pointerElement.Attribute("ValueSource") != null)
                                {
                                    pointer.ItemId = Guid.Parse(pointerElement.Attribute("ValueSource").Value);
                                }

                                if (pointerElement.Attribute("Color") != null)
                                {
                                    pointer.Color = pointerElement.Attribute("Color").Value;
                                }

                                if (pointerElement.Attribute("Size") != null)
                                {
                                    pointer.Size = int.Parse(pointerElement.Attribute("Size").Value);
                                }
                                if (pointerElement.Attribute("Shape") != null)
                                {
                                    pointer.Shape = int.Parse(pointerElement.Attribute("Shape").Value);
                                }
                                if (pointerElement.Attribute("UseThemeColor") != null)
                                {
                                    pointer.UseThemeColor = bool.Parse(pointerElement.Attribute("UseThemeColor").Value);
                                }
                                // Pointers are appended in document order onto the list created
                                // with the new model.
                                _model.Pointers.Add(pointer);
                            }

                        }
                    }




                }

                // CustomLabels are read outside the LinearGauge null check above, so they depend
                // on that element being present.
                var customLabelssElement = linearGaugeelement.Element("CustomLabels");
                // Each CustomLabel element is turned into an object by the base class FromXElement
                // helper rather than attribute by attribute, the mirror of ToXElement in GetXml.
                var customLabels = customLabelssElement?.Descendants("CustomLabel").Where(x => x != null).Select(x => x).ToList();
                if (customLabels != null)
                {

                    foreach (var customLabel in customLabels)
                        _model.CustomLabels.Add(FromXElement<CustomLabel>(customLabel));
                }



                // Only the first LinearScale under Scales is read; any further scale elements are
                // ignored.
                var scalesRoot = linearGaugeelement.Element("Scales");
                if (scalesRoot != null)
                {
                    var scaleElement = scalesRoot.Element("LinearScale");
                    if (scaleElement != null)
                    {

                        // GetScale fills _model.Scale in place and returns the same object, so the
                        // cast returns the LinearScale passed in.
                        _model.Scale = (LinearScale)GetScale(scaleElement, _model.Scale);

                        // Vertical belongs only to linear scales, so it is read here instead of in
                        // the shared scale reader.
                        if (scaleElement.Attribute("Vertical") != null)
                        {
                            _model.Scale.Vertical = bool.Parse(scaleElement.Attribute("Vertical").Value);
                        }


                    }
                }


            }
        }

        /// <summary>
        /// Adopts the edited view model as the template's model; only a LinearGaugeControl is
        /// accepted.
        /// </summary>
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            if (viewModelIn is LinearGaugeControl viewModel)
            {
                // The reference itself is kept, not a copy, so later GetXml output reflects the
                // view model object passed in.
                _model = viewModel;
                // The base update runs after _model is set, so anything it triggers already sees
                // the new model.
                base.UpdateFromViewModel(viewModel, files);
            }
            else
            {
                // A wrong view model type is logged with its name and id before throwing, and
                // _model is left unchanged.
                NLog.LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to RealTimeDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }

        /// <summary>
        ///  Serializes a <see cref="LinearGaugeTemplate"/> into an xml string
        /// </summary>
        public override XElement GetXml()
        {

            // Builds the XML read back by LoadXml: LinearGaugeTemplate > LinearGauge, with Border,
            // Margin, Pointers, CustomLabels and Scales children.
            var root = new XElement("LinearGaugeTemplate");
            var linearGaugeElement = new XElement("LinearGauge");
            var pointersRoot = new XElement("Pointers");
            var customLabelssElemnets = new XElement("CustomLabels");
            var scalesRoot = new XElement("Scales");

            // Lets GetXml run before any load or update by serializing an empty model instead of
            // failing on null.
            _model ??= new();


            // The attribute helper skips null values, so a null Background or TemplateName
            // produces no attribute at all.
            linearGaugeElement = AddXAttribute(linearGaugeElement, "UseThemeColor", _model.UseThemeColor);
            linearGaugeElement = AddXAttribute(linearGaugeElement, "Name", _model.TemplateName);

            linearGaugeElement = AddXAttribute(linearGaugeElement, "Background", _model.Background);



            // Each pointer becomes one LinearPointer element, using the same attribute names that
            // LoadXml reads.
            if (_model.Pointers != null)
            {
                foreach (var item in _model.Pointers)
                {
                    var pointerElement = new XElement("LinearPointer");
                    pointerElement = AddXAttribute(pointerElement, "ValueSource", item.ItemId);
                    // The last argument passed to AddXAttribute is compared with the property
                    // value inside the helper.
                    pointerElement = AddXAttribute(pointerElement, "Color", item.Color, "black");
                    pointerElement = AddXAttribute(pointerElement, "Size", item.Size, 10);
                    pointerElement = AddXAttribute(pointerElement, "Shape", item.Shape, 1);
                    pointerElement = AddXAttribute(pointerElement, "UseThemeColor", item.UseThemeColor, true);

                    pointersRoot.Add(pointerElement);



                }
            }

            // Each custom label goes through the base ToXElement helper, matching FromXElement in
            // LoadXml.
            if (_model.CustomLabels != null)
            {
                foreach (var item in _model.CustomLabels)

                    customLabelssElemnets.Add(ToXElement(item));



            }


            // Border and Margin are added before the Pointers, CustomLabels and Scales containers,
            // which are appended at the end.
            if (_model.Border != null)
            {
                var borderElement = new XElement("Border");
                borderElement = AddXAttribute(borderElement, "Color", _model.Border.Color, "grey");
                borderElement = AddXAttribute(borderElement, "UseThemeColor", _model.Border.UseThemeColor, true);
                // DashType is written from the enum value, and the border reader accepts either
                // the member name or a number when loading.
                borderElement = AddXAttribute(borderElement, "DashType", _model.Border.DashType, ChartDashType.Solid);
                borderElement = AddXAttribute(borderElement, "Width", _model.Border.Width, 0);

                linearGaugeElement.Add(borderElement);
            }
            if (_model.Margin != null)
            {
                var marginElement = new XElement("Margin");
                marginElement = AddXAttribute(marginElement, "Top", _model.Margin.Top, 5);
                marginElement = AddXAttribute(marginElement, "Bottom", _model.Margin.Bottom, 5);
                marginElement = AddXAttribute(marginElement, "Left", _model.Margin.Left, 5);
                marginElement = AddXAttribute(marginElement, "Right", _model.Margin.Right, 5);

                linearGaugeElement.Add(marginElement);

            }



            // Without a scale, the Scales element is still written, but with no child.
            if (_model.Scale != null)
            {
                var scaleElement = new XElement("LinearScale");
                // Max and Min get no default argument, so they are written whenever the scale
                // exists.
                scaleElement = AddXAttribute(scaleElement, "Max", _model.Scale.Max);
                scaleElement = AddXAttribute(scaleElement, "Min", _model.Scale.Min);
                scaleElement = AddXAttribute(scaleElement, "MajorUnit", _model.Scale.MajorUnit, 100);
                scaleElement = AddXAttribute(scaleElement, "MinorUnit", _model.Scale.MinorUnit, 10);
                scaleElement = AddXAttribute(scaleElement, "RangeDistance", _model.Scale.RangeDistance, 0);
                scaleElement = AddXAttribute(scaleElement, "RangeSize", _model.Scale.RangeSize, 20);
                scaleElement = AddXAttribute(scaleElement, "Reverse", _model.Scale.Reverse, true);
                scaleElement = AddXAttribute(scaleElement, "Vertical", _model.Scale.Vertical, true);




                // Both tick elements use the names MajorTicks and MinorTicks that GetScale looks
                // for.
                if (_model.Scale.MajorTicks != null)
                {
                    var majorTicksElement = new XElement("MajorTicks");
                    majorTicksElement = AddXAttribute(majorTicksElement, "Width", _model.Scale.MajorTicks.Width, 1);
                    majorTicksElement = AddXAttribute(majorTicksElement, "Color", _model.Scale.MajorTicks.Color, "blue");
                    majorTicksElement = AddXAttribute(majorTicksElement, "DashType", _model.Scale.MajorTicks.DashType, 1);
                    majorTicksElement = AddXAttribute(majorTicksElement, "Size", _model.Scale.MajorTicks.Size, 15);
                    majorTicksElement = AddXAttribute(majorTicksElement, "Visible", _model.Scale.MajorTicks.Visible, true);
                    majorTicksElement = AddXAttribute(majorTicksElement, "UseThemeColor", _model.Scale.MajorTicks.UseThemeColor, true);

                    scaleElement.Add(majorTicksElement);

                }
                if (_model.Scale.MinorTicks != null)
                {
                    var minorTicksElement = new XElement("MinorTicks");
                    minorTicksElement = AddXAttribute(minorTicksElement, "Width", _model.Scale.MinorTicks.Width, 1);
                    minorTicksElement = AddXAttribute(minorTicksElement, "Color", _model.Scale.MinorTicks.Color, "green");
                    minorTicksElement = AddXAttribute(minorTicksElement, "DashType", _model.Scale.MinorTicks.DashType, 1);
                    minorTicksElement = AddXAttribute(minorTicksElement, "Size", _model.Scale.MinorTicks.Size, 10);
                    minorTicksElement = AddXAttribute(minorTicksElement, "Visible", _model.Scale.MinorTicks.Visible, true);
                    minorTicksElement = AddXAttribute(minorTicksElement, "UseThemeColor", _model.Scale.MinorTicks.UseThemeColor, true);

                    scaleElement.Add(minorTicksElement);

                }

                // Ranges is written only when at least one range exists; on load a missing Ranges
                // element leaves the scale's existing ranges in place.
                if (_model.Scale.Ranges != null && _model.Scale.Ranges.Count>0)
                {
                    var rangesElement = new XElement("Ranges");
                    foreach (var item in _model.Scale.Ranges)
                    {
                        // Ranges are always written as LinearRange, the first of the two element
                        // names GetScale accepts.
                        var rangeElement = new XElement("LinearRange");
               
                        rangeElement = AddXAttribute(rangeElement, "Color", item.Color, "#ff7a00");
                        rangeElement = AddXAttribute(rangeElement, "To", item.To, 0);
                        rangeElement = AddXAttribute(rangeElement, "From", item.From, 100);
                        rangesElement.Add(rangeElement);
                    }
                    scaleElement.Add(rangesElement);
                }
                // The scale's Labels object is written as a single Label element, the name
                // GetScale reads.
                if (_model.Scale.Labels != null)
                {
                    var labelElement = new XElement("Label");
                    labelElement = AddXAttribute(labelElement, "Position", _model.Scale.Labels.Position, "outside");
                    labelElement = AddXAttribute(labelElement, "Rotation", _model.Scale.Labels.Rotation, 0);
                    labelElement = AddXAttribute(labelElement, "Visible", _model.Scale.Labels.Visible, true);
                    labelElement = AddXAttribute(labelElement, "Color", _model.Scale.Labels.Color, "black");
                    labelElement = AddXAttribute(labelElement, "FontSize", _model.Scale.Labels.FontSize, 17);
                    labelElement = AddXAttribute(labelElement, "Background", _model.Scale.Labels.Background, "RGB(0,0,0,0)");
                    labelElement = AddXAttribute(labelElement, "UseThemeColor", _model.Scale.Labels.UseThemeColor, true);

                    // Label border, margin, padding and font become child elements of Label and
                    // are each skipped when null.
                    if (_model.Scale.Labels.Border != null)
                    {
                        var borderElement = new XElement("Border");
                        borderElement = AddXAttribute(borderElement, "Width", _model.Scale.Labels.Border.Width, 1);
                        borderElement = AddXAttribute(borderElement, "Color", _model.Scale.Labels.Border.Color, "grey");
                        borderElement = AddXAttribute(borderElement, "DashType", _model.Scale.Labels.Border.DashType, 1);
                        borderElement = AddXAttribute(borderElement, "UseThemeColor", _model.Scale.Labels.Border.UseThemeColor, true);

                        labelElement.Add(borderElement);
                    }
                    if (_model.Scale.Labels.Margin != null)
                    {
                        var marginElement = new XElement("Margin");
                        marginElement = AddXAttribute(marginElement, "Bottom", _model.Scale.Labels.Margin.Bottom, 0);
                        marginElement = AddXAttribute(marginElement, "Top", _model.Scale.Labels.Margin.Top, 0);
                        marginElement = AddXAttribute(marginElement, "Left", _model.Scale.Labels.Margin.Left, 0);
                        marginElement = AddXAttribute(marginElement, "Right", _model.Scale.Labels.Margin.Right, 0);
                        labelElement.Add(marginElement);

                    }
                    if (_model.Scale.Labels.Padding != null)
                    {
                        var paddingElement = new XElement("Padding");
                        paddingElement = AddXAttribute(paddingElement, "Bottom", _model.Scale.Labels.Padding.Bottom, 0);
                        paddingElement = AddXAttribute(paddingElement, "Top", _model.Scale.Labels.Padding.Top, 0);
                        paddingElement = AddXAttribute(paddingElement, "Left", _model.Scale.Labels.Padding.Left, 0);
                        paddingElement = AddXAttribute(paddingElement, "Right", _model.Scale.Labels.Padding.Right, 0);
                        labelElement.Add(paddingElement);

                    }

                    // The font is written as a child element with FontFamily, Name and Id
                    // attributes.
                    if (_model.Scale.Labels.Font != null)
                    {
                        var fontelement = new XElement("Font");
                        fontelement = AddXAttribute(fontelement, "FontFamily", _model.Scale.Labels.Font.FontFamily, string.Empty);
                        fontelement = AddXAttribute(fontelement, "Name", _model.Scale.Labels.Font.Name, string.Empty);
                        fontelement = AddXAttribute(fontelement, "Id", _model.Scale.Labels.Font.Id, 2);
                        labelElement.Add(fontelement);
                    }



                    scaleElement.Add(labelElement);

                }


                // Scales holds at most the one LinearScale built above.
                scalesRoot.Add(scaleElement);
            }


            // These three containers are always appended, even when empty, so the written layout
            // stays the same whatever the model holds.
            linearGaugeElement.Add(pointersRoot);
            linearGaugeElement.Add(customLabelssElemnets);
            linearGaugeElement.Add(scalesRoot);



            //root

            root.Add(linearGaugeElement);



            // Returns the XElement tree; callers that need text must turn it into a string
            // themselves.
            return root;
        }

        /// <summary>
        /// Adds name=attribute to the element and returns the same element, so calls can be chained
        /// as element = AddXAttribute(...). Nothing is added when the element or the attribute is
        /// null.
        /// </summary>
        private XElement AddXAttribute(XElement element, string name, object attribute, object value = null)
        {
            if (element != null)
            {
                if (attribute != null)
                {
                    // Both operands are object, so != here is the object inequality operator, not
                    // a comparison of the values inside.
                    if (value != null && attribute != value)
                    {
                        element.Add(new XAttribute(name, attribute));
                    }
                    else if (value == null)
                    {
                        element.Add(new XAttribute(name, attribute));
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// Prepares the model as the view model: fills in template identity, guarantees a non-empty
        /// embedder id and returns _model itself rather than a copy.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new())
        {
            // The base call's return value is discarded; only _model is handed back.
            base.ToViewModel(embedderId);
            _model ??= new();
            // A missing embedder id gets a fresh random GUID, so each call without one produces a
            // different id.
            if (embedderId == Guid.Empty)
                embedderId = System.Guid.NewGuid();
            _model.EmbedderId = embedderId;

            _model.TemplateDescription = Description;
            _model.EmbedderId = embedderId;


            _model.TemplateKeywords = Keywords;
            // Spaces in the template name become underscores, so "Tank Level" becomes
            // "Tank_Level".
            _model.TemplateName = Name.Replace(' ', '_');
            _model.TemplateId = Id;

            // Since the same instance is returned, edits made through the view model change this
            // template's model directly.
            return _model;
        }



    }

}
