/*
 * Fatal FsdbSync error for a conflict between releases; it is caught with the other fatal sync
 * errors and holds no data beyond message and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]
    public class FsdbSyncReleaseConflictException : FsdbSyncFatalException
    {
        public FsdbSyncReleaseConflictException() : base()
        {
        }

        public FsdbSyncReleaseConflictException(string message) : base(message)
        {
        }

        public FsdbSyncReleaseConflictException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Passes serialized data to the base unchanged, since there are no extra fields to
        /// restore.
        /// </summary>
        protected FsdbSyncReleaseConflictException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
