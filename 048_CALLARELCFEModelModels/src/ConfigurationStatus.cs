namespace CALLAREL.CFEModel.Models
{
    public enum ConfigurationStatus
    {
        /// <summary>
        /// Ordered from least to most final.
        /// </summary>
        UnsavedChanges,
        SavedNotPublished,
        CurrentlyInUse,

        // Other names the repositories and the web use for the same statuses.
        Edit = UnsavedChanges,
        Unsaved = UnsavedChanges,
        Saved = SavedNotPublished,
        Published = CurrentlyInUse,
        Unchanged = CurrentlyInUse
    }
}
