using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.UI;

using CALLAREL.TemplateManagerModel.ViewModels.Gauges;

using KU = Kendo.Mvc.UI;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    /// <summary>
    /// Builds a Kendo radial gauge from a stored RadialGaugeControl, as LinearGaugeHelper does for
    /// the linear one; being IHtmlString, Razor emits its output without further encoding.
    /// </summary>
    public class RadialGaugeHelper<TModel> : IHtmlString
    {
        private readonly HtmlHelper<TModel> _helper;
        private readonly RadialGaugeControl _control;

        /// <summary>
        /// The model and its Scale must be non-null.
        /// </summary>
        public RadialGaugeHelper(HtmlHelper<TModel> helper, RadialGaugeControl model)
        {
            _helper = helper;
            _control = model;
        }

        public string ToHtmlString()
        {
            RadialGauge gauge = _helper.Kendo().RadialGauge();

            // Pointers must not be null here, as the loop runs over it without a check.
            foreach (RadialScalePointer p in _control.Pointers)
            {
                // Under theme colouring (the control's or the pointer's own) the theme colours it.
                bool themed = _control.UseThemeColor || p.UseThemeColor;
                var pointer = new KU.GaugeRadialPointer
                {
                    Color = themed ? null : p.Color,
                    Opacity = p.Opacity
                };
                // The cap follows the same theme rule as the pointer body; its size is kept either
                // way.
                pointer.Cap.Color = themed ? null : p.CapColor;
                pointer.Cap.Size = p.CapSize;
                gauge.Pointers.Add(pointer);
            }

            RadialScale s = _control.Scale;
            var scale = new KU.GaugeRadialScale(gauge)
            {
                Min = s.Min,
                Max = s.Max,
                StartAngle = s.StartAngle,
                EndAngle = s.EndAngle,
                RangeSize = s.RangeSize,
                RangeDistance = s.RangeDistance,
                MajorUnit = s.MajorUnit,
                MinorUnit = s.MinorUnit,
                Reverse = s.Reverse,
                MajorTicks = Ticks(s.MajorTicks),
                MinorTicks = Ticks(s.MinorTicks)
            };

            if (s.Labels != null)
            {
                bool themed = _control.UseThemeColor || s.Labels.UseThemeColor;
                scale.Labels = new KU.GaugeRadialScaleLabels
                {
                    Background = themed ? null : s.Labels.Background,
                    Color = themed ? null : s.Labels.Color,
                    Font = s.Labels.Font != null ? s.Labels.FontSize + "px " + s.Labels.Font.Name : string.Empty,
                    Format = s.Labels.Format,
                    Rotation = s.Labels.Rotation,
                    Position = s.Labels.Position == "outside" ? GaugeRadialScaleLabelsPosition.Outside : GaugeRadialScaleLabelsPosition.Inside
                };
            }

            // Ranges must not be null. Range colours are kept even under theme colouring, unlike
            // pointers, labels and ticks.
            foreach (GaugeScaleRange r in s.Ranges)
            {
                scale.Ranges.Add(new KU.GaugeScaleRanges { Color = r.Color, From = r.From, To = r.To, Opacity = r.Opacity });
            }
            gauge.Scale = scale;

            if (_control.Border != null)
            {
                gauge.GaugeArea.Border = new KU.ChartElementBorder
                {
                    Color = _control.UseThemeColor ? null : _control.Border.Color,
                    DashType = (KU.ChartDashType?)_control.Border.DashType,
                    Width = _control.Border.Width
                };
            }
            if (_control.Margin != null)
            {
                gauge.GaugeArea.Margin = new KU.ChartSpacing
                {
                    Top = _control.Margin.Top,
                    Bottom = _control.Margin.Bottom,
                    Left = _control.Margin.Left,
                    Right = _control.Margin.Right
                };
            }
            // Set even when null, unlike border and margin, which are left unset when absent.
            gauge.GaugeArea.Background = _control.Background;

            gauge.Theme = _control.Theme;
            // The element id: several gauges on one page keep apart by their unique ids.
            gauge.Name = _control.UniqueId.ToString();
            gauge.RenderAs = RenderingMode.Canvas;
            // With transitions off, the gauge draws straight at its values with no animation.
            gauge.Transitions = false;

            return gauge.ToHtmlString();
        }

        /// <summary>Null when the template has no such ticks; colour dropped under theme colouring.</summary>
        private KU.GaugeScaleTicks Ticks(GaugeTickMark ticks)
        {
            if (ticks == null)
                return null;
            return new KU.GaugeScaleTicks
            {
                Color = (_control.UseThemeColor || ticks.UseThemeColor) ? null : ticks.Color,
                Size = ticks.Size,
                Visible = ticks.Visible,
                Width = ticks.Width
            };
        }
    }
}
