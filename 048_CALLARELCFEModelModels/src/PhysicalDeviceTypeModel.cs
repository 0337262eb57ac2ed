/*
 * Reference item for a physical device type. It adds an NVS code, two category node IDs and the
 * concrete model type the device type maps to.
 */
using System;

namespace CALLAREL.CFEModel.Models
{
    public class PhysicalDeviceTypeModel : UERefModel
    {
        #region Property

        public string NvsCode { get; private set; }
        public Guid PhysicalDeviceCatNodeID { get; private set; }
        public Guid SensorInterfaceCatNodeID { get; private set; }
        public ConcreteType AssociatedType { get; private set; }

        // helper
        public bool IsStandardPhysicalDevice => AssociatedType == ConcreteType.StandardPhysicalDeviceModel;
        #endregion

        #region Methods

        public void Load(int id, string name, string description, bool isOtherItem, string nvsCode, Guid physicalDeviceCatNodeID, Guid sensorInterfaceCatNodeID, ConcreteType associatedType)
        {
            // The base Load also takes isOtherItem. IsStandardPhysicalDevice follows from the
            // AssociatedType set here.
            this.Load(id, name, description, isOtherItem);
            
            this.NvsCode = nvsCode;
            this.PhysicalDeviceCatNodeID = physicalDeviceCatNodeID;
            this.SensorInterfaceCatNodeID = sensorInterfaceCatNodeID;
            this.AssociatedType = associatedType;
        }


        #endregion
    }
}
