namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// Values are ASCII codes, the keys of ReferenceModel.AsciiCharacters.
    /// </summary>
    public enum CharactersEnum
    {
        COMMA = 44
    }
}
