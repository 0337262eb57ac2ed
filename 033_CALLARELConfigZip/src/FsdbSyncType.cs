/*
 * The two sync directions; the ZipFsdbSync constructor picks one to match the archive type.
 */
namespace CALLAREL.ConfigZip
{
    public enum FsdbSyncType
    {
        Push,
        Pull
    }
}
