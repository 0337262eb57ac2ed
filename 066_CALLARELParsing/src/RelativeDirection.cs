/*
 * Two signs, Positive and Negative, written to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum RelativeDirection
	{
		Positive,
		Negative,
	}
}
