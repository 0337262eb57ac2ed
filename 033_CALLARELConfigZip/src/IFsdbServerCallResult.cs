/*
 * Settable result of an FSDB server call: a success flag plus the type and message of a fatal
 * exception.
 */
namespace CALLAREL.ConfigZip
{
    public interface IFsdbServerCallResult
    {
        bool Success { get; set; }
        string FatalExceptionType { get; set; }
        string FatalExceptionMessage { get; set; }
    }
}
