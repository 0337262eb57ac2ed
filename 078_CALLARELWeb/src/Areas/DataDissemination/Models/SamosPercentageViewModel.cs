/*
 * Data for a percentage view: a day count, ordered quality records, and the sensor designators to
 * show.
 */
using System.Collections.Generic;
using System.Linq;
using CALLAREL.DataDisseminationModel;

namespace CALLAREL.Web.Areas.DataDissemination.Models
{
    public class SamosPercentageViewModel
    {
        public int NumberOfDays { get; set; }
        public IOrderedEnumerable<SamosDataQualityRecord> QualityRecords { get; set; }
        public IEnumerable<string> SensorDesignators { get; set; }
    }
}
