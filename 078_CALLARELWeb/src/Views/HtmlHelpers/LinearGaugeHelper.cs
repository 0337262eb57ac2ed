/*
 * Turns a LinearGaugeControl view model into the HTML for a Kendo linear gauge. The constructor
 * copies the scale's Min, Max and range size from the model. Fluent setters can then replace these
 * fields with values read from the view's model through lambda expressions. ToHtmlString builds a
 * Kendo LinearGauge from the stored control together with the current Min and Max. Every value
 * that a setter reads goes through ModelMetadata and ToString, so the numeric setters parse that
 * text back into doubles.
 */
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.UI;
using Kendo.Mvc.UI.Fluent;

using System;
using System.Linq;

using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using CALLAREL.TemplateManagerModel.TemplateModels;

using KU = Kendo.Mvc.UI;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public class LinearGaugeHelper<TModel> : IHtmlString
    {
        private readonly HtmlHelper<TModel> _helper;
        private readonly Expression<Func<TModel, double>> _expression;

        /// <summary>
        /// ToHtmlString reads this view model for pointers, ticks, labels, ranges, border, margin,
        /// theme and id. The constructor needs it to be non-null with a non-null Scale, because it
        /// reads Scale at once.
        /// </summary>
        private LinearGaugeControl _control;
        /// <summary>
        /// These are the scale bounds passed to the Kendo scale. They start from model.Scale and
        /// can be replaced by Min and Max.
        /// </summary>
        double _min;
        double _max;
        double _startAngle;
        double _endAngle;
        double _rangeSize;
        private object _scales;
        int _windowHeight;
        int _windowWidth;

        private string _name;
        private string _htmlAttributes;
        private Guid _id;


        public LinearGaugeHelper(HtmlHelper<TModel> helper, LinearGaugeControl model)
        {
            _control = model;
            _helper = helper;
            _min = model.Scale.Min;
            _max = model.Scale.Max;
            _rangeSize = model.Scale.RangeSize;
        }

        public LinearGaugeHelper<TModel> Min(Expression<Func<TModel, double>> property)
        {
            // Evaluates the lambda against the view's model. For example, Min(m => m.Low) with Low
            // = 10 makes the scale start at 10 instead of at model.Scale.Min.
            _min = GetValue(property);
            return this;
        }

        public LinearGaugeHelper<TModel> Max(Expression<Func<TModel, double>> property)
        {
            _max = GetValue(property);
            return this;
        }

        public LinearGaugeHelper<TModel> Name(Expression<Func<TModel, string>> property)
        {
            // Reads the name from the view's model. A null model value throws on ToString inside
            // GetValue.
            _name = GetValue(property);
            return this;
        }

        public LinearGaugeHelper<TModel> Name(string value)
        {
            _name = value;
            return this;
        }

        public LinearGaugeHelper<TModel> EndAngle(Expression<Func<TModel, double>> property)
        {
            _endAngle = GetValue(property);
            return this;
        }
        public LinearGaugeHelper<TModel> StartAngle(Expression<Func<TModel, double>> property)
        {
            _startAngle = GetValue(property);
            return this;
        }
        public LinearGaugeHelper<TModel> Scales(Expression<Func<TModel, double>> property)
        {
            // Writes the parsed value to _rangeSize, the same field that RangeSize sets.
            _rangeSize = GetValue(property);
            return this;
        }

        public LinearGaugeHelper<TModel> RangeSize(Expression<Func<TModel, double>> property)
        {
            _rangeSize = GetValue(property);
            return this;
        }
        public LinearGaugeHelper<TModel> HtmlAttributes(Expression<Func<TModel, string>> property)
        {
            // Stores the text read from the model. ToHtmlString does not pass _htmlAttributes to
            // the gauge.
            _htmlAttributes = GetValue(property);
            return this;
        }

        /// <summary>
        /// Builds a fresh gauge on every call, reading the stored control directly except for the
        /// scale's Min and Max, which the fluent setters can change. Pointers, Scale.Ranges and
        /// Margin must be non-null: foreach over null and the margin copy both throw.
        /// </summary>
        public string ToHtmlString()
        {
            // A new gauge per call keeps repeated renders from adding up pointers or ranges from
            // earlier calls.
            LinearGauge gauge = _helper.Kendo().LinearGauge();


            foreach (CALLAREL.TemplateManagerModel.ViewModels.Gauges.LinearScalePointer p in _control.Pointers)
            {
                // A null Color lets the Kendo theme choose the colour. Either the control's
                // UseThemeColor or the pointer's own flag forces this. The Shape cast relies on
                // the model enum's numbers matching GaugeLinearPointerShape.
                var pointer = new Kendo.Mvc.UI.GaugeLinearPointer
                    {
                        Color = (_control.UseThemeColor || p.UseThemeColor == true) ? null : p.Color,
                        Size = p.Size,
                        Shape = (Kendo.Mvc.UI.GaugeLinearPointerShape)p.Shape,
                    };


                gauge.Pointers.Add(pointer);
            }

            Kendo.Mvc.UI.GaugeScaleTicks majorTick = null;
            // When the model has no major ticks, majorTick stays null and no tick settings reach
            // the Kendo scale. Minor ticks below follow the same rule.
            if(_control.Scale.MajorTicks != null)
            {
                KU.GaugeScaleTicks divisionTicks = new KU.GaugeScaleTicks()
                {
                    Color = (_control.UseThemeColor || _control.Scale.MajorTicks.UseThemeColor) ? null : _control.Scale.MajorTicks.Color,
                    Size = _control.Scale.MajorTicks.Size,
                    Visible = _control.Scale.MajorTicks.Visible,
                    Width = _control.Scale.MajorTicks.Width
                };
                majorTick = divisionTicks;
            }
            

            Kendo.Mvc.UI.GaugeScaleTicks minorTicks = null;
            if(_control.Scale.MinorTicks != null)
            {
                KU.GaugeScaleTicks divisionTicks = new KU.GaugeScaleTicks()
                {
                    Color = (_control.UseThemeColor || _control.Scale.MinorTicks.UseThemeColor) ? null : _control.Scale.MinorTicks.Color,
                    Size = _control.Scale.MinorTicks.Size,
                    Visible = _control.Scale.MinorTicks.Visible,
                    Width = _control.Scale.MinorTicks.Width
                };
                minorTicks = divisionTicks;
            }


            KU.ChartSpacing spacingMargin = null;
            // This variable is also used for the gauge-area border further down. If the control
            // has no Border, the gauge area receives this label border, or null when the labels
            // have none.
            KU.ChartElementBorder borderDefinition = null;

            Kendo.Mvc.UI.GaugeLinearScaleLabels scaleLabels = null;
            // When Labels is null, all label settings are skipped and scaleLabels stays null.
            // Inside, the margin and border are built only when they are present.
            if(_control.Scale.Labels != null)
            {
                if(_control.Scale.Labels.Margin != null)
                {
                    KU.ChartSpacing spacing = new KU.ChartSpacing()
                    {
                        Bottom = _control.Scale.Labels.Margin.Bottom,
                        Left = _control.Scale.Labels.Margin.Left,
                        Right = _control.Scale.Labels.Margin.Right,
                        Top = _control.Scale.Labels.Margin.Top,
                    };
                    spacingMargin = spacing;
                }

                if(_control.Scale.Labels.Border != null)
                {
                    KU.ChartElementBorder border = new KU.ChartElementBorder()
                    {
                        Color = (_control.UseThemeColor || _control.Scale.Labels.UseThemeColor) ? null : _control.Scale.Labels.Border.Color,
                        DashType = (KU.ChartDashType?)_control.Scale.Labels.Border.DashType,
                        Width = _control.Scale.Labels.Border.Width
                    };
                    borderDefinition = border;
                }

                // Builds a CSS font shorthand: FontSize 12 with Font.Name Arial gives "12px
                // Arial". With no Font, the string stays empty.
                string font = string.Empty;
                if (_control.Scale.Labels.Font != null)
                {
                    font = _control.Scale.Labels.FontSize + "px " + _control.Scale.Labels.Font.Name;
                }

                KU.GaugeLinearScaleLabels scales = new GaugeLinearScaleLabels()
                {
                    Background = (_control.UseThemeColor || _control.Scale.Labels.UseThemeColor) ? null : _control.Scale.Labels.Background,
                    Color = (_control.UseThemeColor || _control.Scale.Labels.UseThemeColor) ? null : _control.Scale.Labels.Color,
                    Border = borderDefinition,
                    Font = font, 
                    Format = _control.Scale.Labels.Format,
                    Margin = spacingMargin,
                    Rotation = _control.Scale.Labels.Rotation
                };

                scaleLabels = scales;
            }

            // Min and Max come from the helper fields so that fluent overrides take effect. Every
            // other scale setting comes straight from the model.
            KU.GaugeLinearScale scale = new KU.GaugeLinearScale(gauge)
            {
                Max = _max,
                Min = _min,
                MajorTicks = majorTick,
                MinorTicks = minorTicks,
                Labels = scaleLabels,
                MajorUnit = _control.Scale.MajorUnit,
                MinorUnit = _control.Scale.MinorUnit,
                Vertical = _control.Scale.Vertical,
                Mirror = _control.Scale.Mirror,
                Reverse = _control.Scale.Reverse
            };

            // Range colours are copied as they are. They are not cleared by UseThemeColor the way
            // pointer, tick and label colours are.
            foreach (CALLAREL.TemplateManagerModel.ViewModels.Gauges.GaugeScaleRange p in _control.Scale.Ranges)
            {
                var range = new Kendo.Mvc.UI.GaugeScaleRanges()
                {
                    Color = p.Color,
                    From = p.From,
                    To = p.To,
                    Opacity = p.Opacity
                };

                scale.Ranges.Add(range);

            }


            gauge.Scale = scale;

            if (_control.Border != null)
            {
                KU.ChartElementBorder border = new KU.ChartElementBorder()
                {
                    Color = (_control.UseThemeColor) ? null : _control.Border.Color,
                    DashType = (KU.ChartDashType?)_control.Border.DashType,
                    Width = _control.Border.Width
                };
                borderDefinition = border;
            }
            gauge.GaugeArea.Border = borderDefinition;


            // Unlike the label margin, the area margin is always built, and it replaces whatever
            // spacingMargin held before.
            KU.ChartSpacing spacing2 = new KU.ChartSpacing()
            {
                Bottom = _control.Margin.Bottom,
                Left = _control.Margin.Left,
                Right = _control.Margin.Right,
                Top = _control.Margin.Top,
            };
            spacingMargin = spacing2;
            gauge.GaugeArea.Margin = spacingMargin;


            gauge.GaugeArea.Background = _control.Background;

            gauge.Theme = _control.Theme;
            // Kendo uses Name as the element id, so each control's UniqueId must differ from the
            // others on the page, or the widgets will clash.
            _name = _control.TemplateName;
            gauge.Name = _control.UniqueId.ToString();

            // Canvas output with transitions off draws the final pointer values at once, without
            // animating them.
            gauge.RenderAs = RenderingMode.Canvas;

            gauge.Transitions = false;
            // render the control and return the HTML string

            return gauge.ToHtmlString();
        }

        private Guid GetValue(Expression<Func<TModel, Guid>> expression)
        {
            // Converts the model value to a string and back to a Guid. A null value throws on
            // ToString, and text that is not a Guid makes the constructor throw FormatException.
            return new Guid(ModelMetadata.FromLambdaExpression(expression, _helper.ViewData).Model.ToString());
        }

        private string GetValue(Expression<Func<TModel, string>> expression)
        {
            // A null model value throws here instead of returning null.
            return ModelMetadata.FromLambdaExpression(expression, _helper.ViewData).Model.ToString();
        }

        private double GetValue(Expression<Func<TModel, double>> expression)
        {
            // ToString and double.Parse both use the current culture, so they agree with each
            // other. For example, 12.5 becomes "12,5" under a comma-decimal culture and parses
            // back to 12.5.
            return double.Parse(ModelMetadata.FromLambdaExpression(expression, _helper.ViewData).Model.ToString());
        }
    }
}
