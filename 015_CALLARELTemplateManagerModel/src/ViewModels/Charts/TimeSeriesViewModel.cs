/*
 * Holds one named time-series value at a timestamp.
 */
using System;

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class TimeSeriesViewModel
    {
        public TimeSeriesViewModel()
        {

        }

        public string SeriesName { get; set; }
        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
