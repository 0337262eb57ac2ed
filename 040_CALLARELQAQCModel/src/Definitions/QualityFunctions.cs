namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// Values match stored function ids; Custom and Timesource change how definitions are built.
    /// </summary>
    public enum QualityFunctions
    {
        Sync = 1,
        Range = 2,
        Delta = 3,
        Timeout = 4,
        Custom = 5,
        NmeaCheck = 6,
        Timesource = 7
    }
}
