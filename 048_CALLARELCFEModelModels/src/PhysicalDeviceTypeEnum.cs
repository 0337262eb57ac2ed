namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// physical_device_type ids of the devices that can be a time source.
    /// </summary>
    public enum PhysicalDeviceTypeEnum
    {
        Time = 23,
        GNSS = 5
    }
}
