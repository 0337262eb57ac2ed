namespace CALLAREL.CFEModel.Models
{    
    /// <summary>
    /// Each concrete type defined in this enum (besides PhysicalDevice, SensorInterface, and MessageDefinition)
    /// must map to a db type in the DB table 'CALLAREL_CONCRETE_CONFIG_TYPES'
    /// </summary>
    public enum ConcreteType
    {
        /// <summary>
        /// Members have no explicit values, so reordering changes their numbers; the database link
        /// is by type name.
        /// </summary>
        ComInterfaceModel,
        PolledComInterfaceModel,
        NetworkInterfaceModel,
        DerivedInterfaceModel,
        SamosDerivedInterfaceModel,
        ManualInterfaceModel,
        DelimitedMessageDefModel,
        FixedMessageDefModel,
        NmeaMessageDefModel,
        DerivedMessageDefModel,
        DelimitedDataFieldDefModel,
        DerivedDataFieldDefModel,
        FixedDataFieldDefModel,
        DeviceImageModel,
        StandardPhysicalDeviceModel,
        TimeServerModel,
        // Kinds 015's template helpers filter on; appended so the numbers above keep their values.
        SensorInterface,
        MessageDefinitionOutput,
        // Kinds the web's lists and tree moves test for; no model has them.
        Interface,
        SimulatedSource,
        CommandDefinition
    }
}
