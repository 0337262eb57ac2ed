/*
 * Tells latitude from longitude; JSON holds the member name, not its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CoordinateType
	{
		Latitude,
		Longitude
    }
}
