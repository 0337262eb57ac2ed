/*
 * Four compass directions, written to and read from JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CoordinateDirection
	{
		North,
		South,
		East,
		West,
	}
}
