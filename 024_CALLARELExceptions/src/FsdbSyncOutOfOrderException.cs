/*
 * Fatal FsdbSync error for a release applied out of sequence. It records the sync type, the
 * release and its expected predecessor, and exposes them through IFsdbSyncReleaseInfo.
 * GetObjectData and the protected constructor use matching keys so these values survive
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.Exceptions
{
    [Serializable]
    public class FsdbSyncOutOfOrderException : FsdbSyncFatalException, IFsdbSyncReleaseInfo
    {
        public FsdbSyncOutOfOrderException() : base()
        {
        }

        public FsdbSyncOutOfOrderException(string message) : base(message)
        {
        }

        public FsdbSyncOutOfOrderException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Records the release data; constructors without these arguments leave FsdbSyncType null
        /// and XmlReleaseID at its default.
        /// </summary>
        public FsdbSyncOutOfOrderException(string message, string fsdbSyncType, Guid xmlReleaseID, Guid? previousXmlReleaseID) : base(message)
        {
            FsdbSyncType = fsdbSyncType;
            XmlReleaseID = xmlReleaseID;
            PreviousXmlReleaseID = previousXmlReleaseID;
        }

        public FsdbSyncOutOfOrderException(string message, string fsdbSyncType, Guid xmlReleaseID, Guid? previousXmlReleaseID, Exception innerException) : base(message, innerException)
        {
            FsdbSyncType = fsdbSyncType;
            XmlReleaseID = xmlReleaseID;
            PreviousXmlReleaseID = previousXmlReleaseID;
        }

        /// <summary>
        /// Mirror of GetObjectData: each key read here must match the key written there.
        /// </summary>
        protected FsdbSyncOutOfOrderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info != null)
            {
                FsdbSyncType = info.GetString("FsdbSyncType");
                XmlReleaseID = (Guid)info.GetValue("XmlReleaseID", typeof(Guid));
                // PreviousXmlReleaseID is nullable, so it is read back as Guid? rather than Guid.
                PreviousXmlReleaseID = (Guid?)info.GetValue("PreviousXmlReleaseID", typeof(Guid?));
            }
        }

        public string FsdbSyncType { get; }

        public Guid XmlReleaseID { get; }

        public Guid? PreviousXmlReleaseID { get; }
        /// <summary>
        /// Base data goes first, then the three release values under the keys the deserializing
        /// constructor expects.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                info.AddValue("FsdbSyncType", FsdbSyncType, typeof(string));
                info.AddValue("XmlReleaseID", XmlReleaseID, typeof(Guid));
                info.AddValue("PreviousXmlReleaseID", PreviousXmlReleaseID, typeof(Guid?));
            }
        }
    }
}
