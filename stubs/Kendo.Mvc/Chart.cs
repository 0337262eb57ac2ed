// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// the fluent chart builder. Each call stores the Kendo client option of the same name; ToHtmlString
// renders them as JSON on a plain element (see Widgets.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Kendo.Mvc.UI
{
    /// <summary>
    /// This stub has only Bottom, while Kendo's ChartLegendPosition also has Top, Left and Right,
    /// so a view that uses those does not compile against this stub.
    /// </summary>
    public enum ChartLegendPosition { Bottom }

    public enum ChartDashType { Solid, Dot, Dash, LongDash, DashDot, LongDashDot, LongDashDotDot }

    public enum ChartMarkerShape { Circle, Square, Triangle, None }

    /// <summary>
    /// This stub has only Bottom, while Kendo's ChartNotePosition also offers Top, Left and Right.
    /// </summary>
    public enum ChartNotePosition { Bottom }

    public enum ChartNoteLabelPosition { Inside, Outside }

    /// <summary>
    /// This stub has only Date, while Kendo's ChartCategoryAxisType also has Category.
    /// </summary>
    public enum ChartCategoryAxisType { Date }

    /// <summary>
    /// This stub has only Seconds and Days, while Kendo's ChartAxisBaseUnit also has units such as
    /// Minutes, Hours, Weeks, Months and Years.
    /// </summary>
    public enum ChartAxisBaseUnit { Seconds, Days }
}

namespace Kendo.Mvc.UI.Fluent
{
    /// <summary>Base of the builders: holds one object of client options.</summary>
    public abstract class OptionsBuilder<TBuilder> where TBuilder : OptionsBuilder<TBuilder>
    {
        internal Dictionary<string, object> Options = new Dictionary<string, object>();

        internal TBuilder Set(string key, object value)
        {
            Options[key] = value;
            return (TBuilder)this;
        }

        /// <summary>Configures the nested options object under key (made on first use).</summary>
        internal TBuilder Set<TChild>(string key, Action<TChild> configure) where TChild : OptionsBuilder<TChild>, new()
        {
            configure(Child<TChild>(key));
            return (TBuilder)this;
        }

        internal TChild Child<TChild>(string key) where TChild : OptionsBuilder<TChild>, new()
        {
            if (!(Options.TryGetValue(key, out var found) && found is Dictionary<string, object> options))
            {
                Options[key] = options = new Dictionary<string, object>();
            }
            return new TChild { Options = options };
        }

        /// <summary>Adds one more options object to the list under key (series, axes).</summary>
        internal TChild Add<TChild>(string key) where TChild : OptionsBuilder<TChild>, new()
        {
            if (!(Options.TryGetValue(key, out var found) && found is List<object> list))
            {
                Options[key] = list = new List<object>();
            }
            var child = new TChild();
            list.Add(child.Options);
            return child;
        }
    }

    public class ChartBuilder<T> : OptionsBuilder<ChartBuilder<T>>, IHtmlString where T : class
    {
        private string _name;

        public ChartBuilder<T> Name(string name)
        {
            _name = name;
            return this;
        }

        public ChartBuilder<T> Pannable(bool pannable) => Set("pannable", pannable);

        public ChartBuilder<T> Zoomable(bool zoomable) => Set("zoomable", zoomable);

        public ChartBuilder<T> Transitions(bool transitions) => Set("transitions", transitions);

        public ChartBuilder<T> SeriesColors(params string[] colors) => Set("seriesColors", colors);

        public ChartBuilder<T> Theme(string theme) => Set("theme", theme);

        public ChartBuilder<T> Title(string text) => Set<ChartTitleBuilder>("title", t => t.Text(text));

        public ChartBuilder<T> Legend(Action<ChartLegendBuilder> configure) => Set("legend", configure);

        public ChartBuilder<T> Tooltip(Action<ChartTooltipBuilder> configure) => Set("tooltip", configure);

        public ChartBuilder<T> SeriesDefaults(Action<ChartSeriesDefaultsBuilder> configure) => Set("seriesDefaults", configure);

        public ChartBuilder<T> Series(Action<ChartSeriesFactory<T>> configure)
        {
            configure(new ChartSeriesFactory<T>(this));
            return this;
        }

        public ChartBuilder<T> CategoryAxis(Action<ChartAxisBuilder> configure)
        {
            configure(Add<ChartAxisBuilder>("categoryAxis"));
            return this;
        }

        public ChartBuilder<T> ValueAxis(Action<ChartValueAxisFactory<T>> configure) => Axis("valueAxis", configure);

        public ChartBuilder<T> XAxis(Action<ChartValueAxisFactory<T>> configure) => Axis("xAxis", configure);

        public ChartBuilder<T> YAxis(Action<ChartValueAxisFactory<T>> configure) => Axis("yAxis", configure);

        private ChartBuilder<T> Axis(string key, Action<ChartValueAxisFactory<T>> configure)
        {
            configure(new ChartValueAxisFactory<T>(() => Add<ChartAxisBuilder>(key)));
            return this;
        }

        /// <summary>
        /// Nothing checks that Name was called, so a chart without a name passes a null _name on to
        /// rendering; Kendo's widgets throw an InvalidOperationException when the name is blank.
        /// </summary>
        public string ToHtmlString() => WidgetHtml.Render("chart", _name, Options);
    }

    public class ChartSeriesFactory<T> where T : class
    {
        private readonly ChartBuilder<T> _chart;

        internal ChartSeriesFactory(ChartBuilder<T> chart) { _chart = chart; }

        /// <summary>A box plot bound to data, or, with null, to the data the chart is given later.</summary>
        public ChartBoxPlotSeriesBuilder BoxPlot(IEnumerable data)
        {
            return _chart.Add<ChartBoxPlotSeriesBuilder>("series").Set("type", "boxPlot").Set("data", data);
        }

        public ChartPointSeriesBuilder Scatter(string xMemberName, string yMemberName, string noteTextMemberName)
        {
            return _chart.Add<ChartPointSeriesBuilder>("series").Set("type", "scatter")
                .Set("xField", xMemberName).Set("yField", yMemberName).Set("noteTextField", noteTextMemberName);
        }
    }

    public abstract class ChartSeriesBuilder<TBuilder> : OptionsBuilder<TBuilder> where TBuilder : ChartSeriesBuilder<TBuilder>
    {
        public TBuilder Name(string name) => Set("name", name);

        public TBuilder Notes(Action<ChartNoteBuilder> configure) => Set("notes", configure);
    }

    public class ChartBoxPlotSeriesBuilder : ChartSeriesBuilder<ChartBoxPlotSeriesBuilder>
    {
        public ChartBoxPlotSeriesBuilder LowerField(string field) => Set("lowerField", field);

        public ChartBoxPlotSeriesBuilder Q1Field(string field) => Set("q1Field", field);

        public ChartBoxPlotSeriesBuilder MedianField(string field) => Set("medianField", field);

        public ChartBoxPlotSeriesBuilder OutliersField(string field) => Set("outliersField", field);

        public ChartBoxPlotSeriesBuilder UpperField(string field) => Set("upperField", field);

        public ChartBoxPlotSeriesBuilder CategoryField(string field) => Set("categoryField", field);

        public ChartBoxPlotSeriesBuilder Border(int width, string color, ChartDashType dashType)
        {
            return Set("border", new Dictionary<string, object> { ["width"] = width, ["color"] = color, ["dashType"] = dashType });
        }
    }

    /// <summary>A series drawn as points: scatter series, and the line series defaults.</summary>
    public class ChartPointSeriesBuilder : ChartSeriesBuilder<ChartPointSeriesBuilder>
    {
        public ChartPointSeriesBuilder Markers(Action<ChartMarkersBuilder> configure) => Set("markers", configure);

        public ChartPointSeriesBuilder CategoryAxis(string axisName) => Set("categoryAxis", axisName);

        public ChartPointSeriesBuilder Axis(string axisName) => Set("axis", axisName);
    }

    public class ChartSeriesDefaultsBuilder : OptionsBuilder<ChartSeriesDefaultsBuilder>
    {
        public ChartPointSeriesBuilder Line() => Child<ChartPointSeriesBuilder>("line");
    }

    public class ChartValueAxisFactory<T> where T : class
    {
        private readonly Func<ChartAxisBuilder> _add;

        internal ChartValueAxisFactory(Func<ChartAxisBuilder> add) { _add = add; }

        public ChartAxisBuilder Numeric() => _add().Set("type", "numeric");

        public ChartAxisBuilder Numeric(string name) => Numeric().Name(name);

        public ChartAxisBuilder Date() => _add().Date();
    }

    /// <summary>One axis: category, value, x or y.</summary>
    public class ChartAxisBuilder : OptionsBuilder<ChartAxisBuilder>
    {
        public ChartAxisBuilder Type(ChartCategoryAxisType type) => Set("type", type);

        public ChartAxisBuilder Date() => Set("type", "date");

        public ChartAxisBuilder Name(string name) => Set("name", name);

        public ChartAxisBuilder BaseUnit(ChartAxisBaseUnit unit) => Set("baseUnit", unit);

        public ChartAxisBuilder BaseUnitStep(int step) => Set("baseUnitStep", step);

        public ChartAxisBuilder AxisCrossingValue(DateTime value) => Set("axisCrossingValue", value);

        public ChartAxisBuilder Title(string text) => Set<ChartTitleBuilder>("title", t => t.Text(text));

        public ChartAxisBuilder Title(Action<ChartTitleBuilder> configure) => Set("title", configure);

        public ChartAxisBuilder MajorGridLines(Action<ChartAxisLineBuilder> configure) => Set("majorGridLines", configure);

        public ChartAxisBuilder MajorTicks(Action<ChartAxisLineBuilder> configure) => Set("majorTicks", configure);

        public ChartAxisBuilder MinorTicks(Action<ChartAxisLineBuilder> configure) => Set("minorTicks", configure);

        public ChartAxisBuilder Labels(Action<ChartAxisLabelsBuilder> configure) => Set("labels", configure);

        public ChartAxisBuilder Crosshair(Action<ChartAxisCrosshairBuilder> configure) => Set("crosshair", configure);
    }

    /// <summary>Grid lines and ticks.</summary>
    public class ChartAxisLineBuilder : OptionsBuilder<ChartAxisLineBuilder>
    {
        public ChartAxisLineBuilder Visible(bool visible) => Set("visible", visible);

        public ChartAxisLineBuilder Step(int step) => Set("step", step);

        public ChartAxisLineBuilder Size(int size) => Set("size", size);
    }

    public class ChartAxisLabelsBuilder : OptionsBuilder<ChartAxisLabelsBuilder>
    {
        public ChartAxisLabelsBuilder Visible(bool visible) => Set("visible", visible);

        public ChartAxisLabelsBuilder Step(int step) => Set("step", step);

        public ChartAxisLabelsBuilder Rotation(int rotation) => Set("rotation", rotation);

        public ChartAxisLabelsBuilder Template(string template) => Set("template", template);
    }

    public class ChartAxisCrosshairBuilder : OptionsBuilder<ChartAxisCrosshairBuilder>
    {
        public ChartAxisCrosshairBuilder Visible(bool visible) => Set("visible", visible);

        public ChartAxisCrosshairBuilder Tooltip(Action<ChartTooltipBuilder> configure) => Set("tooltip", configure);
    }

    /// <summary>The chart's tooltip and a crosshair's.</summary>
    public class ChartTooltipBuilder : OptionsBuilder<ChartTooltipBuilder>
    {
        public ChartTooltipBuilder Visible(bool visible) => Set("visible", visible);

        public ChartTooltipBuilder Shared(bool shared) => Set("shared", shared);

        public ChartTooltipBuilder Format(string format) => Set("format", format);

        public ChartTooltipBuilder Template(string template) => Set("template", template);
    }

    public class ChartTitleBuilder : OptionsBuilder<ChartTitleBuilder>
    {
        public ChartTitleBuilder Text(string text) => Set("text", text);
    }

    public class ChartLegendBuilder : OptionsBuilder<ChartLegendBuilder>
    {
        public ChartLegendBuilder Visible(bool visible) => Set("visible", visible);

        public ChartLegendBuilder Position(ChartLegendPosition position) => Set("position", position);
    }

    public class ChartMarkersBuilder : OptionsBuilder<ChartMarkersBuilder>
    {
        public ChartMarkersBuilder Background(string color) => Set("background", color);

        public ChartMarkersBuilder Size(int size) => Set("size", size);

        public ChartMarkersBuilder Visible(bool visible) => Set("visible", visible);

        public ChartMarkersBuilder Type(ChartMarkerShape shape) => Set("type", shape);
    }

    public class ChartNoteBuilder : OptionsBuilder<ChartNoteBuilder>
    {
        public ChartNoteBuilder Position(ChartNotePosition position) => Set("position", position);

        public ChartNoteBuilder Label(Action<ChartNoteLabelBuilder> configure) => Set("label", configure);
    }

    public class ChartNoteLabelBuilder : OptionsBuilder<ChartNoteLabelBuilder>
    {
        public ChartNoteLabelBuilder Position(ChartNoteLabelPosition position) => Set("position", position);
    }
}
