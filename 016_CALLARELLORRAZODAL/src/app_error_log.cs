/*
 * Carries one error log entry: when it happened, the ship id, the user and machine involved, its
 * origin and level, the message, exception text, stack trace and source application, all as plain
 * values with no links.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class app_error_log
    {
        public int app_error_log_id { get; set; }
        public DateTime timestamp { get; set; }
        public int ship_id { get; set; }
        public string user_name { get; set; }
        public string machine_name { get; set; }
        public string origin { get; set; }
        public string log_level { get; set; }
        public string message { get; set; }
        public string exception { get; set; }
        public string stack_trace { get; set; }
        public string source_app { get; set; }
    }
}
