/*
 * Read-only release data shared by the missing-file and out-of-order sync exceptions.
 */
namespace CALLAREL.Exceptions
{
    public interface IFsdbSyncReleaseInfo
    {
        string FsdbSyncType { get; }
        System.Guid XmlReleaseID { get; }
        System.Guid? PreviousXmlReleaseID { get; }
    }
}
