/*
 * Holds the settings for a numeric readout element bound to one data item through ItemId or
 * Pointer. The constructor sets a fresh UniqueId, FormatType 1, FieldType "1", an empty custom
 * label list and the sass theme. Border, Margin and Pointer stay null, unlike in the linear and
 * radial gauges, so code that reads them must handle null. Decimals, Precision, Exponential and
 * Format are stored without any range checks.
 */
#region Using Directives

using System;
using System.ComponentModel;

using CALLAREL.TemplateManagerModel.ViewModels.Common;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    public class NumericGaugeControl : EditableTemplateViewModel
    {   public NumericGaugeControl()
        {
            UniqueId = Guid.NewGuid();
            FormatType = 1;
            FieldType = "1";
            CustomLabels = new List<CustomLabel>();
            Theme = "sass";
        }

        public Guid UniqueId { get; set; }
        public string DisplayItemsAsJson { get; set; }
        public Guid FieldId { get; set; }
        public string FieldType { get; set; }
        public string DisplayText { get; set; }
        public string HtmlAttributes { get; set; }
        public string Left { get; set; }
        public Guid ItemId { get; set; }
        public string ItemType { get; set; }
        public ElementBorder Border { get; set; }
        public Spacing Margin { get; set; }
        public string Background { get; set; }

        public LinearScalePointer Pointer { get; set; }

        [DisplayName("Custom Labels")]
        public List<CustomLabel> CustomLabels { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public string Theme { get; set; }

        [DisplayName("Data Field Name")]
        public string ItemDisplayName { get; set; }

        public Guid? ParentId { get; set; }

        [DisplayName("Sensor Name")]
        public string ParentDisplayName { get; set; }

        /// <summary>
        /// Min and Max both start at 0; nothing here checks that Min is below Max.
        /// </summary>
        [DisplayName("Minimum")]
        public double Min { get; set; }

        [DisplayName("Maximum")]
        public double Max { get; set; }

        // -------- Numeric Gauge ---------------

        public string Color { get; set; }
        public int Decimals { get; set; }
        public int Precision { get; set; }
        public int Exponential { get; set; }
        public int FormatType { get; set; }
        /// <summary>
        /// TestValue is held as a string and is not parsed or checked here.
        /// </summary>
        public string TestValue { get; set; }
        public string Font { get; set; }
        public string Format { get; set; }

       [DisplayName("Font Size")]
        public int? FontSize { get; set; }

    }




}
