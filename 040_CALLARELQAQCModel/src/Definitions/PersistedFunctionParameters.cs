namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// quality_function_parameter ids of the built-in functions' parameters that the system
    /// definitions (range, timeout, NMEA and time source checks) store, in parameter position
    /// order within each function.
    /// </summary>
    public enum PersistedFunctionParameters
    {
        DataFieldID = 1,
        RangeLow = 2,
        RangeHigh = 3,
        TimeoutDataFieldID = 4,
        Timeout = 5,
        NmeaDataFieldID = 6,
        NmeaMessageLabel = 7,
        TimesourceTimesource = 8,
        Frequency = 9,
        FrequencyLimit = 10
    }
}
