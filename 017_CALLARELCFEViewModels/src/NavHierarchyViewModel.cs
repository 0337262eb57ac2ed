namespace CALLAREL.CFEViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CALLAREL.CFEModel.Interfaces;
    using CALLAREL.CFEModel.Models;

    /// <summary>
    /// Represents an entire navigation outline incuding root nodes, categry nodes, and references to device and
    /// interface nodes
    /// </summary>
    public class NavHierarchyViewModel
    {
        // For physical device interfaces
        private Guid UnknownPhysicalDeviceTypeCatID = Guid.Parse("f34b2f0c-e30c-43df-bc24-8d07f84e963d");

        // For sensor interfaces
        private Guid NotInstalledSensorInterfaceTypeCatID = Guid.Parse("7de94337-bc99-42de-9cbf-5a5a0b0a782a");
        private Guid UnknownSensorInterfaceTypeCatID = Guid.Parse("7c878d32-ff37-49a8-87e6-4b7570c4b36e");

        /// <summary>Initializes a new instance of the <see cref="NavHierarchyViewModel" /> class.</summary>
        /// <param name="useDisplayNamesForIdent">
        /// A value indicating whether nodes should include extra
        /// identification information (use only when 2 nodes can have the same name, like sensor interfaces)
        /// </param>
        public NavHierarchyViewModel(bool useDisplayNamesForIdent = false)
        {
            // The node dictionary is created empty; callers fill it after construction, keyed by
            // node ID.
            this.NavNodeViewModels = new Dictionary<Guid, NavNodeViewModel>();
            // The category list reads ReferenceModel.Instance, so the reference model must be
            // loaded before this hierarchy is built.
            this.NavCatNodeReference = this.getNavCatNodeRef();
            this.UseDisplayNamesForIdent = useDisplayNamesForIdent;
        }

        /// <summary>Gets the container for holding nested navigation nodes.</summary>
        public Dictionary<Guid, NavNodeViewModel> NavNodeViewModels { get; private set; }

        /// <summary>Gets the top-level root and category node elements.</summary>
        public List<NavCatNodeViewModel> NavCatNodeReference { get; private set; }

        /// <summary>Gets a value indicating whether nodes should include extra identification information.</summary>
        public bool UseDisplayNamesForIdent { get; private set; }

        /// <summary>Gets or sets which compile status this navigation hierarchy represents</summary>
        public ConfigurationStatus ConfigStatus { get; set; }

        /// <summary>Gets or sets which compile status preceeds this navigation hierarchy</summary>
        public ConfigurationStatus PreviousConfigStatus { get; set; }

        /// <summary>Gets or sets a value indicating whether the FSDb sync subsystem is enabled.</summary>
        public bool FsdbSubsystemEnabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the CFE service has definitively determined the service to be running.</summary>
        public bool FsdbSyncClientServiceRunning { get; set; }

        /// <summary>Builds up the navigation tree structure that contains references to all top level navigation nodes.</summary>
        /// <returns>A list of all catagories that appear in the tree under the root nodes.</returns>
        private List<NavCatNodeViewModel> getNavCatNodeRef()
        {
            List<NavCatNodeViewModel> catNodeRef = new List<NavCatNodeViewModel>();

            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.PhysicalDeviceCategory));
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.SensorInterfaceCategory));
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.CalculatedCategory));
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.SamosCalculatedCategory));

            // Add special cat nodes for Physical Devices
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.PhysicalDeviceSubCat, this.UnknownPhysicalDeviceTypeCatID, "Unknown", 1));

            // Add special cat nodes for Sensor Interfaces
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.SensorInterfaceSubCat, this.NotInstalledSensorInterfaceTypeCatID, "Not Installed", 1));
            // Unknown comes second here, after Not Installed, so the device-type sub-categories
            // under sensor interfaces start after it.
            catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.SensorInterfaceSubCat, this.UnknownSensorInterfaceTypeCatID, "Unknown", 2));

            // Add the rest
            short startNumber = 1;

            // Sorting by name gives each device type the same position in both loops below, so its
            // two sub-categories line up.
            foreach (PhysicalDeviceTypeModel deviceType in ReferenceModel.Instance.PhysicalDeviceTypes.Values.OrderBy(t => t.Name))
            {
                // The counter is incremented before use so that order 1 stays with the Unknown
                // node; with three types the orders are 2, 3 and 4.
                startNumber++;
                catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.PhysicalDeviceSubCat, deviceType.PhysicalDeviceCatNodeID, deviceType.Name, startNumber));
            }

            // The counter restarts at 2 because orders 1 and 2 are taken by Not Installed and
            // Unknown; with three types the orders are 3, 4 and 5.
            startNumber = 2;

            foreach (PhysicalDeviceTypeModel deviceType in ReferenceModel.Instance.PhysicalDeviceTypes.Values.OrderBy(t => t.Name))
            {
                startNumber++;
                catNodeRef.Add(new NavCatNodeViewModel(NavCatNodeType.SensorInterfaceSubCat, deviceType.SensorInterfaceCatNodeID, deviceType.Name, startNumber));
            }

            return catNodeRef;
        }
    }
}
