namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// quality_function_parameter ids (db/callarel.sql) of the built-in functions' parameters that
    /// the system definitions (range, timeout, NMEA and time source checks) store; 3/4 (range
    /// bounds) and 16 (time source frequency) are the ids 013 and 068 name as numbers.
    /// </summary>
    public enum PersistedFunctionParameters
    {
        DataFieldID = 2,
        RangeLow = 3,
        RangeHigh = 4,
        TimeoutDataFieldID = 8,
        Timeout = 9,
        NmeaDataFieldID = 10,
        NmeaMessageLabel = 11,
        TimesourceTimesource = 15,
        Frequency = 16,
        FrequencyLimit = 17
    }
}
