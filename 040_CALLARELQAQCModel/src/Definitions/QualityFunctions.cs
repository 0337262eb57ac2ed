namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// Values match stored function ids; Custom and Timesource change how definitions are built.
    /// </summary>
    public enum QualityFunctions
    {
        /// <summary>A definition not yet given a function; no quality_function row holds it.</summary>
        Unknown = 0,
        Sync = 1,
        Range = 2,
        Delta = 3,
        Timeout = 4,
        Custom = 5,
        NmeaCheck = 6,
        Timesource = 7
    }
}
