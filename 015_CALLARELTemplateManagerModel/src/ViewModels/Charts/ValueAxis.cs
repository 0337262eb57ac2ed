/*
 * Holds a chart value axis: a title, a reverse flag, optional Min and Max bounds and plot bands.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    public class ValueAxis
    {
        public ValueAxis()
        {
            // Plot bands start as an empty list rather than null.
            this.PlotBands = new List<PlotBand>();
        }

        public string Title { get; set; } = string.Empty;
        public bool Reverse { get; set; } = false;

        private double? _min;
        /// <summary>
        /// Null means no bound is set; MinMaxAttribute requires Min and Max to be set together and
        /// Min to be below Max.
        /// </summary>
        public double? Min
        {
            get { return _min; }
            set { _min = value; }
        }

        private double? _max;
        public double? Max
        {
            get { return _max; }
            set { _max = value; }
        }

        [DisplayName("Plot Bands")]
        public List<PlotBand> PlotBands { get; set; }
    }
}
