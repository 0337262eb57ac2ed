using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System.Linq;

namespace CALLAREL.DataDisseminationRepositories
{
    public partial class TSGDataPackager
    {
        /// <summary>
        /// The position fields of a row from a position message; both are written empty when no
        /// fix precedes the sample.
        /// </summary>
        private string BuildLatLonDataString(DeviceConfigurationModel devCfg, message curMsg)
        {
            var coordinates = curMsg == null ? Enumerable.Empty<CoordinateObservation>() : _parser.Parse(curMsg).OfType<CoordinateObservation>().ToList();
            var lat = coordinates.FirstOrDefault(c => c.CoordinateType == CoordinateType.Latitude);
            var lon = coordinates.FirstOrDefault(c => c.CoordinateType == CoordinateType.Longitude);
            return $",{AOML_DESIGNATOR_LAT}:{lat?.AsValueString},{AOML_DESIGNATOR_LON}:{lon?.AsValueString}";
        }
    }
}
