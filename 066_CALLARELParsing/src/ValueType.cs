namespace CALLAREL.Parsing
{
	/// <summary>
	/// Shares its name with System.ValueType, but inside CALLAREL.Parsing this enum wins even with
	/// using System.
	/// </summary>
	public enum ValueType
	{
		String,
		Integer,
		Long,
		Double,
		DateTime,
		TimeSpan,
		Coordinate
    }
}
