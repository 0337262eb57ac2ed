/*
 * Discriminator read by ObservationConverter, with explicit numbers; Error (0) has no converter
 * case, so it deserializes to null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing.Observations
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum ObservationType
	{
		Error = 0,
		String = 1,
		Double = 2,
		Decimal = 3,
		Integer = 4,
		Long = 5,
		DateTime = 6,
		TimeSpan = 7,
		Coordinate = 8,
		GeographicPoint = 9,
		Quartile = 10,
		Message = 11,
        QualityMessage = 12,
        QualityDataField = 13
    }
}
