namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// A struct that holds information about changes to an object between 2 versions.  It describes whether the change is considered acquisition breaking or not.
    /// </summary>
    public struct PropertyChangeData
    {
        public string Name;
        /// <summary>
        /// True when the change counts as acquisition-breaking.
        /// </summary>
        public bool IsAcqBreaking;
    }
}
