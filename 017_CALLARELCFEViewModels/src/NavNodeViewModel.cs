namespace CALLAREL.CFEViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CALLAREL.CFEModel.Interfaces;
    using CALLAREL.CFEModel.Models;

    /// <summary>
    /// Represents an entire navigation hierarchy consisting of  and model
    /// elements indicating the relaitonships for automated navigation generation.
    /// </summary>
    public class NavNodeViewModel : IDisplayOrderedObject
    {
        /// <summary>
        /// Only one of the two constructors sets the config-model fields and the other sets the
        /// category type, so these stay at their defaults on the unused side.
        /// </summary>
        private readonly Guid _nodeId;
        private readonly bool _isConfigModelNode;
        private readonly NavCatNodeType _catNodeType;
        private readonly ConcreteType _configModelType;
        private readonly RootModelType _rootModelType;

        /// <summary>Initializes a new instance of the <see cref="NavNodeViewModel" /> class.</summary>
        /// <param name="catNode">The <see cref="NavCatNodeViewModel" /> this new navigation node represents.</param>
        /// <param name="isSelected">A value indicating whether this <see cref="NavNodeViewModel" /> should be in the selected state.</param>
        /// <param name="isExpanded">
        /// A value indicating whether this <see
        /// cref="NavNodeViewModel" /> should be in the expanded state
        /// </param>
        public NavNodeViewModel(NavCatNodeViewModel catNode, bool isSelected, bool isExpanded)
        {
            // Both lists start empty rather than null, so HasChildren and callers adding children
            // never need a null check.
            this.ChildNodes = new List<NodeChildRelationship>();
            this.Children = new List<NavNodeViewModel>();

            this._isConfigModelNode = false;
            this._catNodeType = catNode.NodeType;
            this._nodeId = catNode.NodeId;
            this.Name = catNode.Name;
            this.ImageUrl = catNode.ImageUrl;
            // Category nodes are never disabled, so they count as enabled on all owners.
            this.IsEnabledAllOwners = true; 
            this.DisplayOrder = catNode.DisplayOrder;
            this.IsCurrentInstNode = false;
            this.IsSelected = isSelected;
            this.IsExpanded = isExpanded;
        }

        /// <summary>Initializes a new instance of the <see cref="NavNodeViewModel" /> class.</summary>
        /// <param name="model">The <see cref="ConfigModel" /> this new navigation node represents.</param>
        /// <param name="isSelected">A value indicating whether this <see cref="NavNodeViewModel" /> should be in the selected state.</param>
        /// <param name="isExpanded">A value indicating whether this <see cref="NavNodeViewModel" /> should be in the expanded state.</param>
        /// <param name="hasError">A value indicating whether this <see cref="NavNodeViewModel" /> should be in the error state.</param>
        /// <param name="useDisplayNameForIdent">A value indicating whether to append extra information to the end of the Name property.</param>
        /// <param name="hasWarning">A value indicating whether this <see cref="NavNodeViewModel" /> should be in the warning state.</param>
        public NavNodeViewModel(ConfigModel model, bool isSelected, bool isExpanded, bool hasError, bool useDisplayNameForIdent, bool hasWarning)
        {
            // A config-model node has no category type, which keeps CatNodeTypeAsString empty for
            // it.
            this._catNodeType = NavCatNodeType.None;
            this._isConfigModelNode = true;

            this.ChildNodes = new List<NodeChildRelationship>();
            this.Children = new List<NavNodeViewModel>();

            // DisplayName is used only when asked for and when the model supports it; otherwise
            // the plain Name is kept.
            string name = (useDisplayNameForIdent && model is IDisplayNameObject) ? (model as IDisplayNameObject).DisplayName : model.Name;

            // Sensor interfaces can share a name, so their type name is appended in brackets, for
            // example "Gyro (NMEA)"; derived interfaces are left alone.
            if (model is SensorInterfaceModel && !(model is DerivedInterfaceModel))
            {
                name = name + " (" + ReferenceModel.Instance.ConcreteTypeMetadata[model.ConfigModelType].DbTypeName + ")";
            }

            this._nodeId = model.ID;
            this.Name = name;
            this._configModelType = model.ConfigModelType;
            // This lookup throws if ConcreteTypeMetadata has no entry for the model's type, so
            // every concrete type shown in the tree needs metadata.
            this._rootModelType = ReferenceModel.Instance.ConcreteTypeMetadata[model.ConfigModelType].RootType;

            // Models that are not display-ordered keep DisplayOrder at 0.
            if (model is IDisplayOrderedObject)
            {
                this.DisplayOrder = (model as IDisplayOrderedObject).DisplayOrder;
            }

            this.IsCurrentInstNode = false;
            this.State = model.State;
            this.IsSelected = isSelected;
            this.IsExpanded = isExpanded;
            this.HasError = hasError;
            this.HasWarning = hasWarning;
            this.IsEnabledAllOwners = model.IsEnabledAllOwners; 

            if (model is IInstallableConfigModel)
            {
                // The installed model is cast to ConfigModel to get its ID; the result stays null
                // when nothing is installed.
                this.CurrentlyInstalledModelID = (model as IInstallableConfigModel)?.CurrentlyInstalledModel != null ? (((model as IInstallableConfigModel).CurrentlyInstalledModel) as ConfigModel).ID : (Guid?)null;
            }

            // DerivedInterfaceModel is checked first because it is also a SensorInterfaceModel and
            // would otherwise get the sensor icon.
            if (model is DerivedInterfaceModel)
            {
                this.ImageUrl = "/Content/images/Calculated.png";
            }
            else if (model is SensorInterfaceModel)
            {
                this.ImageUrl = "/Content/images/SensorInterface.png";
            }

            // This is a separate chain from the icon chain above, so a COM interface keeps its
            // sensor icon and also gets a port such as "COM3".
            if (model is ComInterfaceModel)
            {
                this.ComPort = "COM" + (model as ComInterfaceModel).ComPort;
            }
            else if (model is MessageDefinitionModel)
            {
                this.ImageUrl = "/Content/images/MessageDef.png";
            }
            else if (model is DataFieldDefinitionModel)
            {
                this.ImageUrl = "/Content/images/DataFieldDef.png";
            }
            else if (model is PhysicalDeviceModel)
            {
                this.ImageUrl = "/Content/images/PhysicalDevice.png";
            }
            else if (model is DeviceImageModel)
            {
                this.ImageUrl = "/Content/images/DeviceImage.png";
            }
        }

        /// <summary>Gets the tree node's primary key.</summary>
        public Guid NodeId
        {
            get { return this._nodeId; }
        }

        /// <summary>Gets a value indicating whether node refers to a <see cref="ConfigModel" />.</summary>
        public bool IsConfigModelNode
        {
            get { return this._isConfigModelNode; }
        }

        /// <summary>Gets or sets a value indicating whether node refers to a the currently installed device on a interface or via the installation record.</summary>
        public bool IsCurrentInstNode { get; set; }

        /// <summary>Gets the type of category node if the node is a <see cref="NavCatNodeViewModel" />, else this value is None.</summary>
        public NavCatNodeType CatNodeType
        {
            get { return this._catNodeType; }
        }

        /// <summary>Gets a string version of the <see cref="CatNodeType" />.</summary>
        public string CatNodeTypeAsString
        {
            get
            {
                // Category nodes report their category type and config-model nodes report an empty
                // string, the mirror of the two properties below.
                return !this._isConfigModelNode ? this._catNodeType.ToString() : string.Empty;
            }
        }

        /// <summary>Gets the type of ConfigModel if the node is a <see cref="ConfigModel" />, else this value is None.</summary>
        public ConcreteType ConfigModelType
        {
            get { return this._configModelType; }
        }

        /// <summary>Gets a string version of the <see cref="ConfigModelType" />.</summary>
        public string ConfigModelTypeAsString
        {
            get
            {
                return this._isConfigModelNode ? this._configModelType.ToString() : string.Empty;
            }
        }

        /// <summary>Gets the inner most root type for the underlying <see cref="ConfigModel" />.</summary>
        public RootModelType RootModelType
        {
            get { return this._rootModelType; }
        }

        /// <summary>Gets a string version of the <see cref="RootModelType" />.</summary>
        public string RootModelTypeAsString
        {
            get
            {
                return this._isConfigModelNode ? this._rootModelType.ToString() : string.Empty;
            }
        }

        /// <summary>Gets or sets name or description of the node as displayed in the tree.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the devices application specific sort order.</summary>
        public short DisplayOrder { get; set; }

        /// <summary>Gets or sets the relative URL of the image tooltip show beside the name.</summary>
        public string ImageUrl { get; set; }

        /// <summary>Gets or sets the State of the ConfigModelNode.</summary>
        public CallarelModelState State { get; set; }

        /// <summary>Gets or sets a value indicating whether the node is initially selected.</summary>
        public bool IsSelected { get; set; }

        /// <summary>Gets or sets a value indicating whether the node is in the expanded state.</summary>
        public bool IsExpanded { get; set; }

        /// <summary>Gets or sets a value indicating whether the node is in the error state.</summary>
        public bool HasError { get; set; }

        /// <summary>Gets or sets a value indicating whether the node is in the warning state.</summary>
        public bool HasWarning { get; set; }

        /// <summary>Gets or sets a value indicating whether the node is enabled on all owners</summary>
        public bool IsEnabledAllOwners { get; set; }

        /// <summary>Gets or sets the Port does the device communicate on, if applicable.</summary>
        public string ComPort { get; set; }

        /// <summary>Gets or sets how does this node relate to the other nodes in the NavTree.</summary>
        public List<NodeChildRelationship> ChildNodes { get; set; }

        /// <summary>Gets or sets a hierarchical references to the navigation elements nested under this node.</summary>
        public List<NavNodeViewModel> Children { get; set; }

        /// <summary>Gets or sets the Id of the Phyiscal Device that is currently installed on this Sensor Interface, or null if none is.</summary>
        public Guid? CurrentlyInstalledModelID { get; set; }

        /// <summary>Gets a value indicating whether this node has any <see cref="ChildNodes" /> associated with it.</summary>
        public bool HasChildren
        {
            // HasChildren looks only at ChildNodes, not at the Children list.
            get { return this.ChildNodes.Any(); }
        }
    }
}
