/*
 * Holds the settings for a linear gauge element. The parameterless constructor gives a fresh
 * UniqueId, a vertical LinearScale, empty pointer and label lists, a grey solid zero-width border,
 * margins of 5 and the sass theme. The fieldId constructor runs that first, then replaces Pointers
 * with one pointer bound to the field and one unbound pointer. The PointersHaveDataFields
 * attribute marks Pointers for validation.
 */
#region Using Directives

using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    public class LinearGaugeControl : EditableTemplateViewModel
    {
        #region Class Constructors

        public LinearGaugeControl() : base()
        {
            UniqueId = Guid.NewGuid();
            // FieldType starts as the text "1", the same as in NumericGaugeControl.
            FieldType = "1";

            Scale = new LinearScale();
            Pointers = new List<LinearScalePointer>();
            CustomLabels = new List<CustomLabel>();
            Border = new ElementBorder()
            {
                Color = "grey",
                DashType = TemplateModels.ChartDashType.Solid,
                Width = 0,
                UseThemeColor = true
            };
            Margin = new Spacing
            {
                Top = 5,
                Bottom = 5,
                Left = 5,
                Right = 5
            };
            UseThemeColor = true;
            Theme = "sass";
        }

        public LinearGaugeControl(Guid fieldId) : this()
        {
            // Replaces the empty list set by this(); the second pointer is left with ItemId equal
            // to Guid.Empty.
            Pointers = new List<LinearScalePointer>()
            {
                new LinearScalePointer(fieldId),
                new LinearScalePointer()
            };
        }

        #endregion Class Constructors

        #region Public Properties

        /// <summary>
        /// These are separate from Scale.Min and Scale.Max and stay 0 unless set.
        /// </summary>
        [DisplayName("Minimum")]
        public double Min { get; set; }

        [DisplayName("Maximum")]
        public double Max { get; set; }

        public Guid UniqueId { get; set; }

        public string DisplayItemsAsJson { get; set; }

        public Guid FieldId { get; set; }

        public string FieldType { get; set; }

        public string DisplayText { get; set; }

        public string HtmlAttributes { get; set; }

        public string Left { get; set; }

        public LinearScale Scale { get; set; }

        public ElementBorder Border { get; set; }

        public Spacing Margin { get; set; }

        public string Background { get; set; }

        [PointersHaveDataFields]
        public List<LinearScalePointer> Pointers { get; set; }

        [DisplayName("Custom Labels")]
        public List<CustomLabel> CustomLabels { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public string Theme { get; set; }

        #endregion Public Properties
    }
}
