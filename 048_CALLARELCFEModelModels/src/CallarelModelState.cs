namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// This is a state that is used to indicate the state of a <see cref="ConfigModel"/> with respect to database operations
    /// </summary>
    public enum CallarelModelState
    {
        Unchanged = 0,
        /// <summary>
        /// Added and Modified models, plus any deleted entries, make a working configuration report
        /// unsaved changes.
        /// </summary>
        Added = 1,
        Modified = 2,
        Deleted = 3,

        // Other names the repositories use for the same states.
        None = Unchanged,
        Active = Unchanged,
        New = Added,
        Import = Added,
        Edit = Modified,
        MODIFIED = Modified
    }

}
