/*
 * Records when configuration editing completed, with three publish flags, one each for sensor
 * interface, physical device and device_inst configuration.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class configuration_publish_status
    {
        public System.DateTime config_editing_complete_timestamp { get; set; }
        public bool is_sensor_interface_config_published { get; set; }
        public bool is_physical_device_config_published { get; set; }
        public bool is_device_inst_config_published { get; set; }
    }
}
