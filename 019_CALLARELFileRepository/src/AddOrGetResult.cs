namespace CALLAREL.FileRepository
{
    /// <summary>
    /// Values are 0, 1 and 3; there is no 2.
    /// </summary>
    public enum AddOrGetResult
    {
        FileIsNew = 0,
        ExstgFileFound = 1,
        ERROR = 3,

        // Other names callers use for the same results.
        Created = FileIsNew,
        AddedNew = FileIsNew,
        AlreadyExists = ExstgFileFound,
        ExistingFileFound = ExstgFileFound,
        Error = ERROR
    }
}
