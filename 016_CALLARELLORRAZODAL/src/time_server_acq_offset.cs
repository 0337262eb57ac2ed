/*
 * Records a timestamp from acquisition beside one from the time server for a physical device,
 * under a decimal key, with no navigations.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class time_server_acq_offset
    {
        public decimal time_server_acq_offset_id { get; set; }
        public System.Guid physical_device_id { get; set; }
        public System.DateTime acq_timestamp { get; set; }
        public System.DateTime time_server_timestamp { get; set; }
    }
}
