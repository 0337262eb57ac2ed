namespace CALLAREL.CFEViewModels
{
    /// <summary>Denotes what kind of category node a <see cref="NavCatNodeViewModel" /> refers to.</summary>
    public enum NavCatNodeType
    {
        /// <summary>No category automatically does not display in the navigation tree.</summary>
        None = 0,

        /// <summary>Physical Device Category node ID.</summary>
        PhysicalDeviceCategory = 1,

        /// <summary>Sensor Interface Category node ID .</summary>
        SensorInterfaceCategory = 2,

        /// <summary>Calculated Interface Category node ID .</summary>
        CalculatedCategory = 3,

        /// <summary>Physcial Device Sub-Category node ID.</summary>
        PhysicalDeviceSubCat = 4,

        /// <summary>Sensor Interface Sub-Category node ID .</summary>
        SensorInterfaceSubCat = 5,

        /// <summary>SAMOS Calculated Interface Category node ID .</summary>
        SamosCalculatedCategory = 6
    }
}
