namespace CALLAREL.QAQCModel.Definitions
{
    /// <summary>
    /// Positions of a time source check's result fields (013 numbers them): the severity is 1,
    /// the offset of the external time source 2.
    /// </summary>
    public enum DerivedDataFieldPosition
    {
        ExternalTime = 2
    }
}
