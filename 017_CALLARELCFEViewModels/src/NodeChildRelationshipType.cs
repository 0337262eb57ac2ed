namespace CALLAREL.CFEViewModels
{
    /// <summary>Represents the various types of hierarchy relationships that can exist between two nodes.</summary>
    public enum NodeChildRelationshipType
    {
        /// <summary>This node has the child model as a direct owner.</summary>
        Owner,

        /// <summary>This node has the child as consumer of some data.</summary>
        Consumer,

        /// <summary>This node (a Sensor Interface) is on indirect owner because the child (a Physical Device) is currnetly installed to it.</summary>
        CurrentInstallation,
    }
}
