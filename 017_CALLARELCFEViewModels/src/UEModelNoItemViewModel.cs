namespace CALLAREL.CFEViewModels
{
    /// <summary>View model representing a UE specific model number.</summary>
    public class UEModelNoItemViewModel : UEReferenceItemViewModel
    {
        /// <summary>Gets or sets foreign key to the Manufacturer that produced device.</summary>
        public int ManufacturerID { get; set; }

        /// <summary>Gets or sets foreign key to the device type that identifies the kind of device.</summary>
        public int DeviceTypeID { get; set; }

        /// <summary>Gets or sets a value indicating the type name.</summary>
        public string DeviceTypeName { get; set; }
    }
}
