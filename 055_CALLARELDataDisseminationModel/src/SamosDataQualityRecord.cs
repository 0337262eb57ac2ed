/*
 * One day's SAMOS data-quality entry for a ship, holding per-sensor flagged percentages, their
 * truncated average and a text line listing the values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminationModel
{
    public class SamosDataQualityRecord
    {
        public string ShipCallSign { get; set; }
        public DateTime DateOfRecord { get; set; }
        public Dictionary<string, double> SensorPercentagesFlagged { get; set; }
        /// <summary>
        /// A null dictionary gives -1; the cast truncates, so 12.9 gives 12; an empty dictionary
        /// makes Average throw.
        /// </summary>
        public int AverageSensorError { get { return SensorPercentagesFlagged == null ? -1 : (int)SensorPercentagesFlagged.Average(sp => sp.Value); } }

        public override string ToString() {
            string results = ShipCallSign + " - " + DateOfRecord.ToShortDateString() + " : ";
            foreach (double val in SensorPercentagesFlagged.Values) {
                results += val.ToString() + ", ";
            }
            return results;
        }
    }
}
