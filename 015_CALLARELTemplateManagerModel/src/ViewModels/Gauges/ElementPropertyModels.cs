/*
 * Shared appearance settings for gauges: borders, labels, tick marks, scale ranges, fonts and
 * spacing. GaugeScale is the abstract base for linear and radial scales. Its constructor sets a 0
 * to 180 scale and builds a complete set of default labels and ticks, so a new scale can be drawn
 * without further setup. Defaults differ by class: a bare Spacing holds 5 on each side, while
 * scale labels set every side to 0.
 */
using CALLAREL.TemplateManagerModel.TemplateModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    /// <summary>
    ///  This class is for consolidating border properties of an element
    /// </summary>
    [Serializable]
    public class ElementBorder
    {
        /// <summary>
        /// Defaults are grey, solid dash, width 0 and theme coloring on; LinearGaugeControl sets
        /// the same values explicitly.
        /// </summary>
        public string Color { get; set; } = "grey";

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; } = true;

        [DisplayName("Dash Type")]
        public ChartDashType? DashType { get; set; } = ChartDashType.Solid;

        public int? Width { get; set; } = 0;
    }

    public class GaugeLabel
    {
        /// <summary>
        /// Creates Font and Border but leaves Margin and Padding null; GaugeScale's default label
        /// sets all four.
        /// </summary>
        public GaugeLabel()
        {
            Font = new LabelFont();
            Border = new ElementBorder();
        }

        public string Background { get; set; }

        public string Color { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public LabelFont Font { get; set; }

        public string Format { get; set; }

        public string Position { get; set; }

        public double? Rotation { get; set; }

        public bool Visible { get; set; }

        [DisplayName("Font Name")]
        public string FontName { get; set; }

        [DisplayName("Font Size")]
        public int? FontSize { get; set; }

        public ElementBorder Border { get; set; }

        public Spacing Margin { get; set; }

        public Spacing Padding { get; set; }
    }
    /// <summary>
    /// This class is for all property values of a scale in a gauge
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(GaugeScaleRange))]
    public abstract class GaugeScale
    {
        protected GaugeScale()
        {
            Ranges = new List<GaugeScaleRange>();
            // With Min 0, Max 180, MajorUnit 60 and MinorUnit 10, major steps fall at 0, 60, 120
            // and 180, and each major step holds six minor steps (60 / 10).
            Max = 180;
            Min = 0;
            MajorUnit = 60;
            MinorUnit = 10;
            // Scale labels get their own border and zero margin and padding, overriding the
            // 5-per-side Spacing default. The font family and name are empty strings, and the size
            // 17 is set on GaugeLabel.FontSize, not on LabelFont.FontSize.
            Labels = new GaugeLabel()
            {
                Color = "black",
                Background = "white",
                Position = "outside",
                Border = new ElementBorder()
                {
                    DashType = ChartDashType.Solid,
                    Color = "grey",
                    Width = 0
                },
                Margin = new Spacing
                {
                    Bottom = 0,
                    Top = 0,
                    Left = 0,
                    Right = 0
                },
                Padding = new Spacing
                {
                    Bottom = 0,
                    Top = 0,
                    Left = 0,
                    Right = 0
                },
                Font = new LabelFont
                {
                    FontFamily = "",
                    Name = ""
                },
                FontSize = 17
            };
            RangeSize = 20;
            RangeDistance = 0;
            // Major and minor ticks differ only in Size, 15 against 10.
            MajorTicks = new GaugeTickMark()
            {
                DashType = 1,
                Visible = true,
                Width = 1,
                Size = 15,
                Color = "black"
            };
            MinorTicks = new GaugeTickMark()
            {
                DashType = 1,
                Visible = true,
                Width = 1,
                Size = 10,
                Color = "black"
            };
        }

        [DisplayName("Minimum")]
        public double Min { get; set; }

        [DisplayName("Maximum")]
        public double Max { get; set; }

        [DisplayName("Range Size")]
        public double RangeSize { get; set; }

        [DisplayName("Range Distance")]
        public double RangeDistance { get; set; }

        [DisplayName("Major Ticks")]
        public GaugeTickMark MajorTicks { get; set; }

        [DisplayName("Labels")]
        public GaugeLabel Labels { get; set; }

        [DisplayName("Minor Ticks")]
        public GaugeTickMark MinorTicks { get; set; }

        [DisplayName("Reverse")]
        public bool Reverse { get; set; }

        [DisplayName("Ranges")]
        public List<GaugeScaleRange> Ranges { get; set; }

        /// <summary>
        /// The constructor does not set this, so every new scale starts with Visible false.
        /// </summary>
        public bool Visible { get; set; }

        [DisplayName("Major Unit")]
        public double? MajorUnit { get; set; }

        [DisplayName("Minor Unit")]
        public double? MinorUnit { get; set; }
    }

    /// <summary>
    /// A colored span from From to To on a scale. Opacity may be null, and the bounds are not
    /// checked against each other or against the scale's Min and Max.
    /// </summary>
    [Serializable]
    public class GaugeScaleRange
    {
        public double To { get; set; }

        public double From { get; set; }

        public string Color { get; set; }

        public double? Opacity { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }
    }

    /// <summary>
    /// Most fields are nullable, so a tick mark can leave its dash type, size, width and visibility
    /// unset; GaugeScale fills all of them for its major and minor ticks.
    /// </summary>
    public class GaugeTickMark
    {
        [DisplayName("DashType")]
        public int? DashType { get; set; }

        [DisplayName("Size")]
        public int? Size { get; set; }

        [DisplayName("Visible")]
        public bool? Visible { get; set; }

        [DisplayName("Width")]
        public int? Width { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        [DisplayName("Color")]
        public string Color { get; set; }

        [DisplayName("Background")]
        public string Background { get; set; }
    }

    /// <summary>
    /// Font data held by GaugeLabel; its FontSize is separate from GaugeLabel.FontSize, which is
    /// the one GaugeScale sets.
    /// </summary>
    public class LabelFont
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FontFamily { get; set; }
        public int? FontSize { get; set; }
    }

    /// <summary>
    /// Spacing for each side, defaulting to 5; any side can be overridden or set to null.
    /// </summary>
    [Serializable]
    public class Spacing
    {
        public int? Top { get; set; } = 5;
        public int? Bottom { get; set; } = 5;
        public int? Left { get; set; } = 5;
        public int? Right { get; set; } = 5;
    }
}
