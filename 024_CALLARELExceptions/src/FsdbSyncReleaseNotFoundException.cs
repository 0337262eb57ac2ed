/*
 * Fatal FsdbSync error for a release that cannot be found; it is caught with the other fatal sync
 * errors and holds no extra data.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]
    public class FsdbSyncReleaseNotFoundException : FsdbSyncFatalException
    {
        public FsdbSyncReleaseNotFoundException() : base()
        {
        }

        public FsdbSyncReleaseNotFoundException(string message) : base(message)
        {
        }

        public FsdbSyncReleaseNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Passes serialized data to the base unchanged, since there are no extra fields to
        /// restore.
        /// </summary>
        protected FsdbSyncReleaseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
