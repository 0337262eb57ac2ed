using System;

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    /// <summary>
    /// Holds one box-plot point for a named series at a timestamp: minimum, maximum, median and the
    /// first and third quartiles, with no check on their order.
    /// </summary>
    public class BoxPlotViewModel
    {
        public BoxPlotViewModel()
        { }

        public string SeriesName { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Median { get; set; }
        public double Q1 { get; set; }
        public double Q3 { get; set; }
        public DateTime DateTime { get; set; }
    }
}
