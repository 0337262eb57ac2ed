/*
 * Holds the settings for a radial gauge element, marked for XML serialization with its nested
 * border, spacing, scale, pointer and label types listed through XmlInclude. The parameterless
 * constructor creates a fresh UniqueId, a RadialScale, empty pointer and label lists, a default
 * border and Spacing, theme coloring and the sass theme. The fieldId constructor runs that first,
 * then swaps in two pointers: one bound to the field and one unbound.
 */
#region Using Directives

using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    [Serializable]
    [
        XmlInclude(typeof(ElementBorder)),
        XmlInclude(typeof(Spacing)),
        XmlInclude(typeof(RadialScale)),
        XmlInclude(typeof(RadialScalePointer)),
        XmlInclude(typeof(List<RadialScalePointer>)),
        XmlInclude(typeof(List<CustomLabel>))
    ]
    public class RadialGaugeControl : EditableTemplateViewModel
    {
        #region Class Constructors

        public RadialGaugeControl() : base()
        {
            UniqueId = Guid.NewGuid();
            Scale = new RadialScale();
            Pointers = new List<RadialScalePointer>();

            // Relies on the ElementBorder and Spacing property defaults instead of spelling them
            // out, as LinearGaugeControl does; the result is the same grey, solid, zero-width
            // border with 5 on each side.
            Border = new ElementBorder();
            Margin = new Spacing();
            CustomLabels = new List<CustomLabel>();
            UseThemeColor = true;
            Theme = "sass";
        }

        public RadialGaugeControl(Guid fieldId) : this()
        {
            // RadialScalePointer(fieldId) gets Id 2 and the bound ItemId; the parameterless
            // pointer gets Id 1.
            Pointers = new List<RadialScalePointer>()
            {
                new RadialScalePointer(fieldId),
                new RadialScalePointer()
            };
        }

        #endregion Class Constructors

        #region Public Properties

        [DisplayName("Radial Scale")]
        public RadialScale Scale { get; set; }

        [DisplayName("Radial Scale Pointers"), PointersHaveDataFields]
        public List<RadialScalePointer> Pointers { get; set; }

        [DisplayName("Custom Labels")]
        public List<CustomLabel> CustomLabels { get; set; }

        public Guid UniqueId { get; set; }

        public string DisplayText { get; set; }

        public string HtmlAttributes { get; set; }

        public ElementBorder Border { get; set; }

        public Spacing Margin { get; set; }

        public string Background { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public string Theme { get; set; }

        #endregion Public Properties
    }
}
