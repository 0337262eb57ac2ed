/*
 * Carries one general log entry with exactly the same fields as app_error_log; the ship is kept as
 * a plain integer id with no link, and the level, exception and stack trace are strings.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class app_log
    {
        public int app_log_id { get; set; }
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
