namespace CALLAREL.DataDisseminationRepositories.Constants
{
    // Database reference ids (physical_device_type, manufacturer, model, data_field_category) the
    // TSG packager selects instruments and fields by.

    public enum DeviceType
    {
        Sbe45 = 3,
        Sbe38 = 4
    }

    public enum Manufacturer
    {
        Sea_Bird_Electronics_Inc = 2
    }

    public enum Manufacturer_Model
    {
        TSG = 2,
        SBE45 = 3,
        SBE38 = 4
    }

    public enum DataCategory
    {
        Latitude = 1,
        Timestamp = 4,
        Sea_Sur_Temperature = 9,
        EXT_Temperature = 10,
        Hull_Tmp_Int = 11,
        SBE45_Salinity = 12,
        Conductivity = 13
    }
}

namespace CALLAREL.DataDisseminationRepositories.Dependencies
{
}
