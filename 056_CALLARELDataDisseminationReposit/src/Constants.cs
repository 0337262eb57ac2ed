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

    // Seeded categories: Latitude, Datetime, Sea Surface Temperature, Water Temperature, Water
    // Salinity, Water Conductivity. EXT (the SBE38) and INT (the SBE45's own temperature) are each
    // read inside their instrument's message definition, so both are Water Temperature; SST is
    // the reference source of its own category, from any instrument.
    public enum DataCategory
    {
        Latitude = 6,
        Timestamp = 9,
        Sea_Sur_Temperature = 18,
        EXT_Temperature = 25,
        Hull_Tmp_Int = 25,
        SBE45_Salinity = 27,
        Conductivity = 26
    }
}

namespace CALLAREL.DataDisseminationRepositories.Dependencies
{
}
