/*
 * Base of the exception types in this code: each one derives from it, either directly or through
 * NetCdfExceptions or FsdbSyncFatalException. One catch on CALLARELException therefore handles
 * them all. Being abstract, it is never thrown itself.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    public abstract class CALLARELException : ApplicationException
    {
        public CALLARELException() : base()
        {
        }

        public CALLARELException(string message) : base(message)
        {
        }

        public CALLARELException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores Message and the inner exception from serialized data; the FsdbSync subclasses
        /// chain their own protected constructors to this one.
        /// </summary>
        protected CALLARELException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Adds no state; subclasses with extra fields override this and call base first, as
        /// FsdbSyncFileMissingException does.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
