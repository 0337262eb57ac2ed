/*
 * Common base of the fatal FsdbSync errors in this code. Catching it handles configuration,
 * corrupted-file, missing-file, out-of-order, release-conflict and release-not-found failures in
 * one place.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]
    public class FsdbSyncFatalException : CALLARELException
    {
        public FsdbSyncFatalException() : base()
        {
        }

        public FsdbSyncFatalException(string message) : base(message)
        {
        }

        public FsdbSyncFatalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets subclasses rebuild from serialized data by chaining down to CALLARELException.
        /// </summary>
        protected FsdbSyncFatalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
