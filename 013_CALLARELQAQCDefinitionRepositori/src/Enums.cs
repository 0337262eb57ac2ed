namespace CALLAREL.QAQCDefinitionRepositories
{
    /// <summary>
    /// Values are ASCII codes, the keys of ReferenceModel.AsciiCharacters.
    /// </summary>
    internal enum CharactersEnum
    {
        COMMA = 44
    }

    /// <summary>
    /// Values are unit ids (units_id); 2 is the unit "None" that quality data fields carry (see
    /// the parameter units in QAQCDefinitionRepository). Declared here because inside CALLAREL the
    /// name Units also means the namespace CALLAREL.Units.
    /// </summary>
    internal enum Units
    {
        None = 2
    }
}
