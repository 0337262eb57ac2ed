/*
 * Describes one chart series: the template and item it plots, its parent sensor, its axis
 * assignment, its display interval and history share, and its marker, format and colour.
 * DisplayName attributes give user-facing labels for the item, sensor and axis properties.
 */
using System;
using System.ComponentModel;

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class Series
    {
        /// <summary>
        /// Starts with an empty colour and a default marker, so neither is null on a new series.
        /// </summary>
        public Series()
        {
            this.Color = "";
            this.SeriesMarker = new SeriesMarker();
        }

        public Guid TemplateId { get; set; }
        public Guid ItemId { get; set; }
        [DisplayName("Item Display Name")]
        public string ItemDisplayName { get; set; }
        public int FieldType { get; set; }
        public TimeSpan DisplayInterval { get; set; }
        public double PercentHistory { get; set; }
        /// <summary>
        /// Null when the series has no parent sensor.
        /// </summary>
        public Guid? ParentId { get; set; }
        [DisplayName("Sensor Name")]
        public string ParentDisplayName { get; set; }
        [DisplayName("Y Chart Axis")]
        public CharAxisDesignation YChartAxis { get; set; }
        public AxisOrientation AxisOrientation { get; set; }
        public SeriesMarker SeriesMarker { get; set; }
        public SeriesFormat SeriesFormat { get; set; }
        public string XValueType { get; set; }
        public string YValueType { get; set; }
        public string Color { get; set; }
    }
}
