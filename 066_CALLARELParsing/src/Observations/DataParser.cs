namespace CALLAREL.Parsing.Observations
{
    /// <summary>
    /// Reads the rows an event output stores: its fields joined by commas (coordinates are
    /// written in NMEA form, which holds none).
    /// </summary>
    public static class DataParser
    {
        public static string[] ParseOutputValue(string outputValue)
        {
            return outputValue.Split(',');
        }
    }
}
