/*
 * Records one test of a device, with its date, result text and tester, tied to its physical_device
 * through physical_device_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class physical_device_test
    {
        public System.Guid physical_device_test_id { get; set; }
        public System.Guid physical_device_id { get; set; }
        public System.DateTime test_date { get; set; }
        public string test_results { get; set; }
        public string tester { get; set; }
    
        public virtual physical_device physical_device { get; set; }
    }
}
