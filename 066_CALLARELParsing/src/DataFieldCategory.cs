/*
 * Six kinds of value a data field can carry, from Coordinate to String.
 */
namespace CALLAREL.Parsing
{
	public enum DataFieldCategory
	{
		Coordinate,
		TimeSpan,
		DateTime,
		Int,
		Double,
		String,
	}
}
