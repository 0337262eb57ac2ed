/*
 * Four ways a data field is classed, with Unknown as fallback.
 */
namespace CALLAREL.Parsing
{
	public enum DataFieldType
	{
		Fixed,
		Delimited,
		Derived,
		Unknown
	}
}
