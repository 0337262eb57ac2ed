/*
 * Holds a call's success flag plus the fatal exception's type name and message.
 */
using CALLAREL.ConfigZip;

namespace CALLAREL.FsdbSyncServer
{
    public class FsdbServerCallResult : IFsdbServerCallResult
    {
        public bool Success { get; set; }
        public string FatalExceptionType { get; set; }
        public string FatalExceptionMessage { get; set; }
    }
}
