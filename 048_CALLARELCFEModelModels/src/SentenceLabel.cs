namespace CALLAREL.Core.Enums
{
    /// <summary>
    /// sentence_label ids the configuration editor tests for.
    /// </summary>
    public enum SentenceLabel
    {
        Proprietary = 4
    }
}
