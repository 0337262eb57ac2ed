namespace CALLAREL.NetCdf.Models.Errors
{
    /// <summary>
    /// How bad a data set's error is; the quick view corrects those of level Ok and Warn.
    /// </summary>
    public enum ErrorLevel
    {
        Ok,
        Warn
    }
}
