/*
 * Reports detection progress for one port: a running flag, status text, and a nullable completion
 * time with a reason string, so a row may carry no completion time.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class auto_detection_status
    {
        public string port_name { get; set; }
        public bool is_detecting { get; set; }
        public string status_details { get; set; }
        public Nullable<System.DateTime> detection_complete { get; set; }
        public string detection_complete_reason { get; set; }
    }
}
