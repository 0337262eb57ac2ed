/*
 * Fatal FsdbSync error for configuration problems. Deriving from FsdbSyncFatalException puts it
 * under the same catch as the other fatal sync errors.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]

    public class FsdbSyncConfigurationException : FsdbSyncFatalException
    {
        public FsdbSyncConfigurationException() : base()
        {
        }

        public FsdbSyncConfigurationException(string message) : base(message)
        {
        }

        public FsdbSyncConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Hands serialized data straight to the base; this class adds no fields of its own to
        /// restore.
        /// </summary>
        protected FsdbSyncConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
