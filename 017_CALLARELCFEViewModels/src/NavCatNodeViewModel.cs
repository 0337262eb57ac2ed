namespace CALLAREL.CFEViewModels
{
    using System;

    /// <summary>View model that that provdes information reguarding a category node on the hierarchy tree.</summary>
    public class NavCatNodeViewModel
    {
        /// <summary>Name for the Category node under the device root node.</summary>
        public const string PhysicalDeviceCatName = "Physical Device Inventory";

        /// <summary>Name for the Category node under the sensor interface root node.</summary>
        public const string SensorInterfaceCatName = "Sensor Interfaces";

        /// <summary>Name for the category node under the calculated interface root node.</summary>
        public const string CalculatedCatName = "Calculated Interfaces";

        /// <summary>Name for the category node under the SAMOS calculated interface root node.</summary>
        public const string SamosCalculatedCatName = "SAMOS Calculated Interfaces";

        /// <summary>
        /// All fields are readonly and set only in the constructors, so a category node never
        /// changes after creation.
        /// </summary>
        private readonly NavCatNodeType _nodeType;
        private readonly Guid _nodeId;
        private readonly string _name;
        private readonly short _displayOrder;
        private readonly string _imageUrl;

        // For Sensor/Physical sub-categories
        private Guid PhysicalDeviceCatID = Guid.Parse("410cd1dd-61c2-4981-a0ee-b39c26b22145");
        /// <summary>
        /// These IDs are fixed so each top-level category keeps the same node key every time the
        /// tree is built.
        /// </summary>
        private Guid SensorInterfaceCatID = Guid.Parse("755fbb3b-e86d-46e5-9d23-40adb937d287");
        private Guid CalculatedCatID = Guid.Parse("24185b91-21bd-4909-85b4-9882c3980fbb");
        private Guid SamosCalculatedCatID = Guid.Parse("b55d45ce-9421-4e8d-9cf3-2de9ddb88835");

        /// <summary>Initializes a new instance of the <see cref="NavCatNodeViewModel"/> class.</summary>
        /// <param name="topLevelCatNodeType">A category node that appear immediatly under the root node in the hierarchy tree.</param>
        public NavCatNodeViewModel(NavCatNodeType topLevelCatNodeType)
        {
            _nodeType = topLevelCatNodeType;

            // Every top-level category shares the same icon whichever branch below matches.
            _imageUrl = "/Content/images/Category.ico";

            // The four branches are independent ifs; a node type with no branch, such as None or a
            // sub-category, leaves the ID empty, the name null and the display order 0.
            if (topLevelCatNodeType == NavCatNodeType.PhysicalDeviceCategory)
            {
                _nodeId = PhysicalDeviceCatID;
                _name = PhysicalDeviceCatName;
                // Display orders 1 to 4 place the top-level categories as Physical Device, Sensor
                // Interface, Calculated, then SAMOS Calculated.
                _displayOrder = 1;
            }

            if (topLevelCatNodeType == NavCatNodeType.SensorInterfaceCategory)
            {
                _nodeId = SensorInterfaceCatID;
                _name = SensorInterfaceCatName;
                _displayOrder = 2;
            }

            if (topLevelCatNodeType == NavCatNodeType.CalculatedCategory)
            {
                _nodeId = CalculatedCatID;
                _name = CalculatedCatName;
                _displayOrder = 3;
            }

            if (topLevelCatNodeType == NavCatNodeType.SamosCalculatedCategory)
            {
                _nodeId = SamosCalculatedCatID;
                _name = SamosCalculatedCatName;
                _displayOrder = 4;
            }
        }

        /// <summary>Initializes a new instance of the <see cref="NavCatNodeViewModel"/> class.</summary>
        /// <param name="subCatNodeType">A category node used for sorting devices inside a device root node.</param>
        /// <param name="nodeId">The devices unique primary key.</param>
        /// <param name="name">The device name.</param>
        /// <param name="displayOrder">Device sort ordering value.</param>
        public NavCatNodeViewModel(NavCatNodeType subCatNodeType, Guid nodeId, string name, short displayOrder)
        {
            _nodeId = nodeId;
            _nodeType = subCatNodeType;
            _name = name;
            _displayOrder = displayOrder;

            // Only the two sub-category types get an icon here; any other type passed to this
            // constructor leaves ImageUrl null.
            if (subCatNodeType == NavCatNodeType.PhysicalDeviceSubCat)
            {
                _imageUrl = "/Content/images/SubCategory.png";
            }

            if (subCatNodeType == NavCatNodeType.SensorInterfaceSubCat)
            {
                _imageUrl = "/Content/images/SubCategory.png";
            }
        }

        /// <summary>Gets the value indicating what type of category is represented by the node.</summary>
        public NavCatNodeType NodeType
        {
            get { return _nodeType; }
        }

        /// <summary>Gets the Node's primary key.</summary>
        public Guid NodeId
        {
            get { return _nodeId; }
        }

        /// <summary>Gets the name of the node as displayed in the tree.</summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>Gets the relative URL of the image tooltip show beside the name.</summary>
        public string ImageUrl
        {
            get { return _imageUrl; }
        }

        /// <summary>Gets the Sort ordering value.</summary>
        public short DisplayOrder
        {
            get { return _displayOrder; }
        }
    }
}
