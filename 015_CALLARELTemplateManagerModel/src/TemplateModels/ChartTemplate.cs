/*
 * Converts a chart template between its stored XML form and the ChartControl view model that an
 * editor works on. LoadXml parses a ChartTemplate document into private fields: colors, chart
 * type, two value axes with plot bands, and a series list whose display names are looked up in the
 * device configuration or the reference data. ToViewModel packs those fields into a new
 * ChartControl. UpdateFromViewModel takes an edited ChartControl back as _model, and GetXml writes
 * _model out in the same element layout that LoadXml reads. Because GetXml reads only _model,
 * values filled by LoadXml reach the output only after passing through ToViewModel and
 * UpdateFromViewModel. ChartDisplayItem pairs a source with display text that falls back to the
 * source's own name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RENVARIA.Common.Extensions;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.TemplateConverterManager;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Charts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;


namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class ChartTemplate : EditableTemplateModel
    {
        #region rar

        public ChartTemplate(CALLAREL.LORRAZO.DAL.template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository files) : base(model, reference, configuration, files)
        {
        }

        public int PollInterval { get; set; }

        #endregion

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override void LoadXml(string xmlString)
        {
            // Replaces any view model stored by an earlier UpdateFromViewModel with an empty
            // ChartControl; the parsed values below go into fields, not into _model.
            _model = new ChartControl();

            // XDocument.Parse throws on malformed XML. A root element other than ChartTemplate
            // leaves chartTemplate null, so every field keeps its value.
            XDocument xml = XDocument.Parse(xmlString);
            XElement? chartTemplate = xml.Element("ChartTemplate");

            //chart level attributes
            if (chartTemplate != null)
            {
                if (chartTemplate.Attribute("BackColor") != null)
                    _backColor = chartTemplate.Attribute("BackColor")?.Value;

                // bool.Parse accepts true or false in any letter case and throws on anything else,
                // unlike the TryParse used for the axis Reverse flags.
                if (chartTemplate.Attribute("UseThemeColor") != null)
                    _useThemeColor = bool.Parse(chartTemplate.Attribute("UseThemeColor")!.Value);

                // Enum.Parse takes a member name or a numeric string and throws on an unknown
                // name; an absent attribute keeps the current _chartType.
                if (chartTemplate.Attribute("ChartType") != null)
                    _chartType = (ChartType)Enum.Parse(typeof(ChartType), chartTemplate.Attribute("ChartType")!.Value);

                //chart axis intyernals
                XElement? axies = chartTemplate.Element("ChartAreas");
                if (axies != null)
                {
                    // Descendants walks every nested element, not only ChartArea, but only
                    // elements with a direct AxisY or AxisY2 child take effect. With several
                    // ChartArea elements, the last one's title, flag and limits win, while their
                    // plot bands accumulate.
                    foreach (var xElement in axies.Descendants())
                    {
                        //y axis
                        XElement? primary = xElement.Element("AxisY");
                        if (primary != null)
                        {
                            // A missing Title becomes an empty string rather than null.
                            _axisY = primary.Attribute("Title")?.Value ?? string.Empty;

                            XAttribute? reverse = primary.Attribute("Reverse");
                            // bool.TryParse writes false to its out argument on failure, so an
                            // unreadable value such as "yes" clears _axisYreverse; only an absent
                            // attribute keeps the old value.
                            if (reverse != null)
                                bool.TryParse(reverse.Value, out _axisYreverse);

                            XAttribute? min = primary.Attribute("Min");
                            if (min != null)
                            {
                                // Invariant culture with AllowThousands reads "1,250.5" as 1250.5.
                                // Text that fails to parse leaves _axisYMin unchanged, which is
                                // null by default.
                                if (double.TryParse(min.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
                                    _axisYMin = d;
                            }

                            XAttribute? max = primary.Attribute("Max");
                            if (max != null)
                            {
                                if (double.TryParse(max.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
                                    _axisYMax = d;
                            }

                            XElement? seriesY1PlotBands = primary.Element("PlotBands");
                            if (seriesY1PlotBands != null)
                            {
                                // Every descendant element of PlotBands, at any depth, becomes one
                                // band appended to _plotBandsY.
                                foreach (XElement? plotBand in seriesY1PlotBands.Descendants())
                                {
                                    PlotBand newPlot = new PlotBand();

                                    if (plotBand != null)
                                    {
                                        var plotAttr = plotBand.Attribute("To");
                                        // A missing To, From or Color leaves that band value at
                                        // its default.
                                        if (double.TryParse(plotAttr?.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var plotTo))
                                            newPlot.To = plotTo;

                                        plotAttr = plotBand.Attribute("From");
                                        if (double.TryParse(plotAttr?.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var plotFrom))
                                            newPlot.From = plotFrom;

                                        plotAttr = plotBand.Attribute("Color");
                                        // Color is copied as raw text; a missing attribute gives
                                        // null.
                                        newPlot.Color = plotAttr?.Value;
                                    }

                                    _plotBandsY.Add(newPlot);

                                }
                            }
                        }

                        //y2 axis
                        XElement? secondary = xElement.Element("AxisY2");
                        // Mirrors the AxisY block for the secondary axis, filling the Y2 fields
                        // and _plotBandsY2.
                        if (secondary != null)
                        {
                            _axisY2 = secondary.Attribute("Title")?.Value ?? string.Empty;

                            XAttribute? reverse = secondary.Attribute("Reverse");
                            if (reverse != null)
                                bool.TryParse(reverse.Value, out _axisY2reverse);

                            XAttribute? min = secondary.Attribute("Min");
                            if (min != null)
                            {
                                if (double.TryParse(min.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
                                    _axisY2Min = d;
                            }

                            XAttribute? max = secondary.Attribute("Max");
                            if (max != null)
                            {
                                if (double.TryParse(max.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
                                    _axisY2Max = d;
                            }

                            XElement? seriesY2PlotBands = secondary.Element("PlotBands");
                            if (seriesY2PlotBands != null)
                            {
                                foreach (XElement? plotBand in seriesY2PlotBands.Descendants())
                                {
                                    PlotBand newPlot = new PlotBand();

                                    if (plotBand != null)
                                    {
                                        var plotAttr = plotBand.Attribute("To");
                                        if (double.TryParse(plotAttr?.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var plotTo))
                                            newPlot.To = plotTo;

                                        plotAttr = plotBand.Attribute("From");
                                        if (double.TryParse(plotAttr?.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var plotFrom))
                                            newPlot.From = plotFrom;

                                        plotAttr = plotBand.Attribute("Color");
                                        newPlot.Color = plotAttr?.Value;
                                    }

                                    _plotBandsY2.Add(newPlot);

                                }
                            }
                        }
                    }
                }

                XElement? series = chartTemplate.Element("Series");
                // GetXml nests one Series element per series inside a Series container, and every
                // descendant of that container is read here as a series.
                if (series != null)
                    foreach (XElement xElement in series.Descendants())
                    {
                        string xValueType = xElement.Attribute("XValueType")?.Value ?? string.Empty;
                        string yValueType = xElement.Attribute("YValueType")?.Value ?? string.Empty;

                        // GetXml writes ChartAxis as an integer such as "1", which Enum.Parse also
                        // accepts; an absent attribute means Primary. _charAxis only carries the
                        // value into the new Series.
                        if (xElement.Attribute("ChartAxis") != null)
                            _charAxis = (CharAxisDesignation)Enum.Parse(typeof(CharAxisDesignation), xElement!.Attribute("ChartAxis")!.Value);
                        else
                            _charAxis = CharAxisDesignation.Primary;

                        string rgb = xElement.Attribute("Color")?.Value ?? "";

                        // DataFieldId is required: a missing attribute or a value that is not a
                        // GUID throws and stops the load partway, with earlier series already
                        // added.
                        Guid dataFieldId = Guid.Parse(xElement.Attribute("DataFieldId")!.Value);

                        string? configDisplayName = null;
                        
                        // Name lookup order is the current device configuration, then the
                        // reference data's category sources, then the stored FieldName. A
                        // configuration entry of another model type leaves the name null and falls
                        // straight to FieldName without trying the reference data.
                        if(Configuration.CurrentDeviceConfiguration.ConfigModels.TryGetValue(dataFieldId, out ConfigModel configItem))
                        {
                            if (configItem is MessageDefinitionModel msg)
                                configDisplayName = msg.DisplayName;

                            else if (configItem is DataFieldDefinitionModel dfd)
                                configDisplayName = dfd.DisplayName;
                        }
                        else
                        {
                            if (Reference.DataHubCategorySources.TryGetValue(dataFieldId, out DataFieldCatModel? valueSource))
                            {
                                configDisplayName = valueSource.Name;
                            }
                        }

                        // FieldType is always 1 and TemplateId is this template's Id; the
                        // MarkerSize and TemplateId attributes that GetXml writes are not read
                        // back.
                        _series.Add(new()
                        {
                            ItemId = dataFieldId,
                            ItemDisplayName = configDisplayName ?? xElement.Attribute("FieldName")?.Value,
                            XValueType = xValueType,
                            YValueType = yValueType,
                            FieldType = 1,
                            TemplateId = Id,
                            YChartAxis = _charAxis,
                            Color = rgb
                        });

                    }
            }
        }

        public override XElement GetXml()
        {
            XElement xmlTemplateElement = new("ChartTemplate");

            // With no view model applied, a fresh ChartControl supplies the values written out.
            if (_model == null)
                _model = new();

            // Container for the per-series elements, each also named Series, matching what LoadXml
            // iterates.
            XElement xmlCharts = new("Series");

            xmlTemplateElement = AddXAttribute(xmlTemplateElement, "UseThemeColor", _model.UseThemeColor);
            xmlTemplateElement = AddXAttribute(xmlTemplateElement, "BackColor", _model.BackColor);
            xmlTemplateElement = AddXAttribute(xmlTemplateElement, "ChartType", _model.ChartType);

            //add series
            if (_model.Series != null)
            {
                foreach (Series serie in _model.Series)
                {
                    XElement xmlEach = new("Series");
                    xmlEach = AddXAttribute(xmlEach, "DataFieldId", serie.ItemId);
                    // The third argument is a default passed to AddXAttribute, which compares it
                    // with the value before writing.
                    xmlEach = AddXAttribute(xmlEach, "XValueType", serie.XValueType, "DateTime");
                    xmlEach = AddXAttribute(xmlEach, "YValueType", serie.YValueType, "Double");
                    xmlEach = AddXAttribute(xmlEach, "MarkerSize", serie.SeriesMarker.Size, 3);
                    xmlEach = AddXAttribute(xmlEach, "Color", serie.Color, "");
                    // ChartAxis is written as the integer of YChartAxis, which LoadXml reads back
                    // through Enum.Parse.
                    xmlEach = AddXAttribute(xmlEach, "ChartAxis", (int)serie.YChartAxis, CharAxisDesignation.Primary);
                    xmlEach = AddXAttribute(xmlEach, "FieldName", serie.ItemDisplayName);
                    xmlEach = AddXAttribute(xmlEach, "TemplateId", serie.TemplateId);


                    xmlCharts.Add(xmlEach);
                }
            }

            xmlTemplateElement.Add(xmlCharts);


            //axies
            XElement xmlAxies = new("ChartAreas");

            XElement xmlAxis = new XElement("ChartArea");
            // LoadXml does not read this ChartArea-level ChartType; it reads only the one on the
            // root element.
            xmlAxis = AddXAttribute(xmlAxis, "ChartType", _model.ChartType.ToString());

            //y axis
            XElement xmlYaxis = new XElement("AxisY");
            xmlYaxis = AddXAttribute(xmlYaxis, "Title", _model.PrimaryAxis.Title);
            xmlYaxis = AddXAttribute(xmlYaxis, "Reverse", _model.PrimaryAxis.Reverse);
            // A null Min or Max adds no attribute, so on reload LoadXml leaves that limit null.
            xmlYaxis = AddXAttribute(xmlYaxis, "Min", _model.PrimaryAxis.Min);
            xmlYaxis = AddXAttribute(xmlYaxis, "Max", _model.PrimaryAxis.Max);
            XElement primaryPlotBands = new("PlotBands");
            foreach (var item in _model.PrimaryAxis.PlotBands)
            {
                XElement each = new("PlotBand");
                each = AddXAttribute(each, "To", item.To);
                each = AddXAttribute(each, "From", item.From);
                each = AddXAttribute(each, "Color", item.Color);
                primaryPlotBands.Add(each);
            }

            // The PlotBands element is added even with no bands; LoadXml then finds it empty and
            // adds none.
            xmlYaxis.Add(primaryPlotBands);

            xmlAxis.Add(xmlYaxis);

            //y2 axis
            XElement xmlY2axis = new XElement("AxisY2");
            xmlY2axis = AddXAttribute(xmlY2axis, "Title", _model.SecondaryAxis.Title);
            xmlY2axis = AddXAttribute(xmlY2axis, "Reverse", _model.SecondaryAxis.Reverse);
            xmlY2axis = AddXAttribute(xmlY2axis, "Min", _model.SecondaryAxis.Min);
            xmlY2axis = AddXAttribute(xmlY2axis, "Max", _model.SecondaryAxis.Max);
            XElement secondaryPlotBands = new("PlotBands");
            // Same layout as the primary axis bands.
            foreach (var item in _model.SecondaryAxis.PlotBands)
            {
                XElement each = new("PlotBand");
                each = AddXAttribute(each, "To", item.To);
                each = AddXAttribute(each, "From", item.From);
                each = AddXAttribute(each, "Color", item.Color);
                secondaryPlotBands.Add(each);
            }
            xmlY2axis.Add(secondaryPlotBands);

            xmlAxis.Add(xmlY2axis);

            xmlAxies.Add(xmlAxis);

            xmlTemplateElement.Add(xmlAxies);
            
            return xmlTemplateElement;
        }

        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            // Only a ChartControl is accepted. Among the fields, only _series is replaced here;
            // ToViewModel still reads the other fields as LoadXml left them, while GetXml reads
            // the whole of _model.
            if (viewModelIn is ChartControl model)
            {
                _model = model;
                _series = model.Series;
                base.UpdateFromViewModel(model, files);
            }
            else
            {
                // The template name and id are logged before throwing, so a wrong view model type
                // is recorded as well as reported to the caller.
                LogManager.GetCurrentClassLogger().Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException($"Could not cast EditableTemplateViewModel to RealTimeDisplayTemplateViewModel in UpdateFromViewModel");
            }
        }
        private ChartControl? _model;

        /// <summary>
        /// Adds name=attribute to element and returns that same element. A null attribute adds
        /// nothing, which keeps null colors and titles and unset Min or Max out of the XML. When
        /// value is given, it acts as a default and the attribute is written only if value !=
        /// attribute, an object comparison. A null element is returned as is.
        /// </summary>
        private XElement AddXAttribute(XElement element, string name, object attribute, object value = null)
        {
            if (element != null)
            {
                if (attribute != null)
                {
                    if (value != null && value != attribute)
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
        /// Builds a new ChartControl from the fields LoadXml filled; embedderId defaults to
        /// Guid.Empty. The series and plot band lists are assigned from the fields, not copied
        /// here.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = default)
        {
            return new ChartControl()
            {
                TemplateDescription = Description,
                EmbedderId = embedderId,
                TemplateKeywords = Keywords,
                TemplateName = Name,
                TemplateId = Id,
                Series = _series,
                ChartType = _chartType,
                PrimaryAxis = new ValueAxis
                {
                    Title = _axisY,
                    Reverse = _axisYreverse,
                    Min = _axisYMin,
                    Max = _axisYMax,
                    PlotBands = _plotBandsY
                },
                SecondaryAxis = new ValueAxis
                {
                    Title = _axisY2,
                    Reverse = _axisY2reverse,
                    Min = _axisY2Min,
                    Max = _axisY2Max,
                    PlotBands = _plotBandsY2
                },
                BackColor = _backColor,
                UseThemeColor = _useThemeColor

            };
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

        private List<Series> _series = new();

        private string? _backColor = null;
        /// <summary>
        /// Defaults to true when the XML has no UseThemeColor attribute.
        /// </summary>
        private bool _useThemeColor = true;

        private string _axisY = string.Empty;
        private string _axisY2 = string.Empty;

        private bool _axisYreverse = false;
        private bool _axisY2reverse = false;

        /// <summary>
        /// Null means the limit is unset, and GetXml then writes no attribute for it.
        /// </summary>
        private double? _axisYMin = null;
        private double? _axisYMax = null;
        private double? _axisY2Min = null;
        private double? _axisY2Max = null;

        private ChartType _chartType;
        /// <summary>
        /// Holds the axis of the series currently being parsed in LoadXml.
        /// </summary>
        private CharAxisDesignation _charAxis;

        /// <summary>
        /// LoadXml appends to these lists and never clears them.
        /// </summary>
        private List<PlotBand> _plotBandsY = new();
        private List<PlotBand> _plotBandsY2 = new();
    }

    /// <summary>
    /// Pairs a data source with optional display text.
    /// </summary>
    public class ChartDisplayItem
    {
        public SourceId Source { get; set; }

        private string? _displayText;
        public string DisplayText
        {
            get
            {
                // Until text is set, or after it is set to null, DisplayText reads
                // Source.DisplayName, so Source must then be non-null.
                if (_displayText == null)
                {
                   return Source.DisplayName;
                }

                else return _displayText;

            }
            set { _displayText = value; }
        }
    }
}
