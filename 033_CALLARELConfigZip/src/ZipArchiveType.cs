namespace CALLAREL.ConfigZip
{
    /// <summary>
    /// The types of zip archive.
    /// </summary>
    public enum ZipArchiveType
    {
        /// <summary>
        /// Selects how an archive is built, validated and imported.
        /// </summary>
        ZipShip,
        FsdbPush,
        FsdbPull
    }
}
