using System;
using System.Collections.Generic;
using System.Linq;
using RENVARIA.Common.Extensions;
using CALLAREL.QAQCModel;

namespace CALLAREL.Web.Areas.QAQC.Models
{
    public class PTSPViewModel
    {
        private DateTime _endDate;

        #region Properties
        public DateTime StartDate { get; set; }

        public DateTime EndDate
        {
            get => this._endDate;
            // Stored as the end of the given day, so a date-only value covers that whole day.
            set => this._endDate = value.ToEndOfDay();
        }

        public bool MinMaxBarsEnabled { get; set; }

        /// <summary>
        /// Contains the data series for each axis which will be plotted.  This MUST 
        /// include at least ONE axis (no chart is possible otherwise).
        /// </summary>
        public List<PTSPAxisViewModel> YAxis { get; set; }

        /// <summary>
        /// The frequency in seconds used to decimate the data.
        /// </summary>
        public int DecimationInSeconds
        {
            get
            {
                // Despite the name, this counts series across all axes, not axes; empty axes add
                // nothing.
                var numAxises = this.YAxis
                    .Select(a => a.SeriesCfg.Count())
                    .Sum();

                // Adding one second makes a full end-of-day range count as whole days. Example:
                // three days with four series gives 3 * 4 * 30 = 360 seconds. A range under one
                // day, or no series, gives zero.
                return (this.EndDate.AddSeconds(1) - this.StartDate).Days * numAxises * 30; // An axis is expected to have about 30 data points per day.
            }
        }

        /// <summary>
        /// Gets the categories - these are the x axis demarkations that correspond with the data.
        /// </summary>
        public string[] Categories
        {
            get
            {
                List<DateTime> cats = new List<DateTime>();
                DateTime curr = this.StartDate;
                DateTime end = this.EndDate;
                // Read once so the whole loop uses a single step.
                int decimation = this.DecimationInSeconds;

                // Both ends are included. A zero step never advances curr, so it yields only the
                // start.
                while (curr <= end)
                {
                    // Marked UTC without conversion; StartDate is assumed to already be UTC.
                    cats.Add(DateTime.SpecifyKind(curr, DateTimeKind.Utc));
                    if (decimation <= 0)
                        break;
                    curr = curr.AddSeconds(decimation);
                }


				// The format has no year, so labels from different years can look alike.
				return cats.Select(d => d.ToString("M/dd  -  HH:mm")).ToArray();
            }
        }
        #endregion
    }

    public class PTSPAxisViewModel
    {
        #region Properties
        /// <summary>
        /// Y-Axis (vertical): The minimum value of all data points inluded the the SeriesData.
        /// </summary>
        public int Min { get; set; }

        /// <summary>
        /// Y-Axis (vertical): The maximum value of all data points inluded the the SeriesData.
        /// </summary>
        public int Max { get; set; }

        /// <summary>
        /// Y-axis (vertical): label of dataset.
        /// </summary>
        public string Label { get; set; }

		/// <summary>
		/// Y-axis (vertical): The label plus the unique ID, used for the Chart axis ID
		/// </summary>
		public string AxisName { get => Label + "_" + _uniqueID; }

		/// <summary>
		/// Values are bit flags, but only one of them is expected at a time.
		/// </summary>
		public enum AlignmentOptions
		{
			Left = 0x01,
			Right = 0x02,
		}

		public AlignmentOptions Alignment { get; set; }

		/// <summary>
		/// The color of the axis as a hex string.
		/// </summary>
		public string ColorHex { get; set; }

		/// <summary>
		/// Specifies which SAMPLE POINTS have been included in this axis specification.
		/// </summary>
		public Dictionary<Guid, List<DataFieldSamplePoint<decimal>>> SeriesData { get; set; }

		/// <summary>
		/// Describes the data specified in SeriesData.  This is the same ORDER as the SeriesData, e.g. for SeriesData['A'], and 
		/// SeriesData['B'], SeriesCfg[0] describes SeriesData['A'], and SeriesCfg[1] describes SeriesData['B'].
		/// </summary>
		public List<SeriesMetadata> SeriesCfg { get; set; }

        #endregion
        #region Privates

		/// <summary>
		/// The name of this axis which must be unique across axis
		/// </summary>
		private string _uniqueID = Guid.NewGuid().ToString();

		#endregion
		public PTSPAxisViewModel()
		{
			// Starts empty so callers can add series without null checks; SeriesCfg must stay in
			// step with SeriesData.
			this.SeriesData = new Dictionary<Guid, List<DataFieldSamplePoint<decimal>>>();
			this.SeriesCfg = new List<SeriesMetadata>();
		}
	}

	/// <summary>
	/// Describes a single series dataset.
	/// </summary>
	public class SeriesMetadata
	{
		#region Properties
		public Guid ID { get; set; }
		public string DisplayName { get; set; }
		public string ColorHex { get; set; }
		#endregion
	}
}
