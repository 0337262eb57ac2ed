/*
 * Three coordinate notations, serialized to JSON by member name instead of number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CoordinateFormat
	{
		DecimalDegrees,
		DegreesDecimalMinutes,
		DegreesDecimalMinutesSeconds
	}
}
