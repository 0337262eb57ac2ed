/*
 * Fatal FsdbSync error for a corrupted file, handled by any catch on FsdbSyncFatalException; it
 * adds no data beyond message and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]
    public class FsdbSyncFileCorruptedException : FsdbSyncFatalException
    {
        public FsdbSyncFileCorruptedException() : base()
        {
        }

        public FsdbSyncFileCorruptedException(string message) : base(message)
        {
        }

        public FsdbSyncFileCorruptedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FsdbSyncFileCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
