namespace CALLAREL.CFEModel.Models
{
    public enum ConfigurationStatus
    {
        /// <summary>
        /// Ordered from least to most final.
        /// </summary>
        UnsavedChanges,
        SavedNotPublished,
        CurrentlyInUse
    }
}
