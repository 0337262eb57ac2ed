// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// the linear and radial gauges with their option classes. The caller sets the options as properties;
// ToHtmlString renders them as JSON on a plain element (see Widgets.cs), unset options left out.
using System.Collections.Generic;
using System.Web;

namespace Kendo.Mvc.UI
{
    public enum GaugeLinearPointerShape { BarIndicator, Arrow }

    public enum GaugeRadialScaleLabelsPosition { Inside, Outside }

    /// <summary>
    /// Only Canvas is declared here, whereas Kendo's RenderingMode also offers SVG and VML. When
    /// RenderAs is set, the stub writes it into the JSON as "canvas".
    /// </summary>
    public enum RenderingMode { Canvas }

    public abstract class Gauge : IHtmlString
    {
        private readonly string _widget;

        protected Gauge(string widget) { _widget = widget; }

        /// <summary>The element id.</summary>
        public string Name { get; set; }

        public string Theme { get; set; }

        public RenderingMode? RenderAs { get; set; }

        public bool? Transitions { get; set; }

        public GaugeArea GaugeArea { get; } = new GaugeArea();

        /// <summary>
        /// Unlike Kendo, which writes the element together with an initializing script, this stub
        /// passes the gauge itself as the settings. Every public property therefore goes into the
        /// JSON, Name included, and null ones are dropped. An empty Pointers list still comes out
        /// as [], and the always-present GaugeArea as {}.
        /// </summary>
        public string ToHtmlString() => WidgetHtml.Render(_widget, Name, this);
    }

    public class LinearGauge : Gauge
    {
        public LinearGauge() : base("linear-gauge") { }

        public IList<GaugeLinearPointer> Pointers { get; } = new List<GaugeLinearPointer>();

        public GaugeLinearScale Scale { get; set; }
    }

    public class RadialGauge : Gauge
    {
        public RadialGauge() : base("radial-gauge") { }

        public IList<GaugeRadialPointer> Pointers { get; } = new List<GaugeRadialPointer>();

        public GaugeRadialScale Scale { get; set; }
    }

    public class GaugeArea
    {
        public string Background { get; set; }

        public ChartElementBorder Border { get; set; }

        public ChartSpacing Margin { get; set; }
    }

    public class ChartElementBorder
    {
        public string Color { get; set; }

        public ChartDashType? DashType { get; set; }

        public int? Width { get; set; }
    }

    public class ChartSpacing
    {
        public int? Top { get; set; }

        public int? Right { get; set; }

        public int? Bottom { get; set; }

        public int? Left { get; set; }
    }

    public class GaugeLinearPointer
    {
        public string Color { get; set; }

        public double? Size { get; set; }

        public GaugeLinearPointerShape? Shape { get; set; }
    }

    public class GaugeRadialPointer
    {
        public string Color { get; set; }

        public double? Opacity { get; set; }

        public GaugeRadialPointerCap Cap { get; } = new GaugeRadialPointerCap();
    }

    public class GaugeRadialPointerCap
    {
        public string Color { get; set; }

        public double? Size { get; set; }
    }

    public abstract class GaugeScaleBase
    {
        public double? Min { get; set; }

        public double? Max { get; set; }

        public double? MajorUnit { get; set; }

        public double? MinorUnit { get; set; }

        public bool? Reverse { get; set; }

        public GaugeScaleTicks MajorTicks { get; set; }

        public GaugeScaleTicks MinorTicks { get; set; }

        public IList<GaugeScaleRanges> Ranges { get; } = new List<GaugeScaleRanges>();
    }

    public class GaugeLinearScale : GaugeScaleBase
    {
        /// <summary>A scale for the given gauge; the caller hands it to gauge.Scale.</summary>
        public GaugeLinearScale(LinearGauge gauge) { }

        public bool? Vertical { get; set; }

        public bool? Mirror { get; set; }

        public GaugeLinearScaleLabels Labels { get; set; }
    }

    public class GaugeRadialScale : GaugeScaleBase
    {
        /// <summary>A scale for the given gauge; the caller hands it to gauge.Scale.</summary>
        public GaugeRadialScale(RadialGauge gauge) { }

        public double? StartAngle { get; set; }

        public double? EndAngle { get; set; }

        public double? RangeSize { get; set; }

        public double? RangeDistance { get; set; }

        public GaugeRadialScaleLabels Labels { get; set; }
    }

    public class GaugeScaleTicks
    {
        public string Color { get; set; }

        public double? Size { get; set; }

        public bool? Visible { get; set; }

        public double? Width { get; set; }
    }

    public class GaugeScaleRanges
    {
        public double? From { get; set; }

        public double? To { get; set; }

        public string Color { get; set; }

        public double? Opacity { get; set; }
    }

    public abstract class GaugeScaleLabels
    {
        public string Background { get; set; }

        public string Color { get; set; }

        /// <summary>CSS font shorthand, e.g. "12px Arial".</summary>
        public string Font { get; set; }

        public string Format { get; set; }

        public ChartSpacing Margin { get; set; }

        public ChartElementBorder Border { get; set; }

        public double? Rotation { get; set; }
    }

    public class GaugeLinearScaleLabels : GaugeScaleLabels { }

    public class GaugeRadialScaleLabels : GaugeScaleLabels
    {
        public GaugeRadialScaleLabelsPosition? Position { get; set; }
    }
}
