/*
 * Logs one diagnostic message for an event with timestamp, level, user, computer and source, plus
 * a signalr_context_id Guid and a user_access_level string.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class event_diagnostics_log
    {
        /// <summary>
        /// The id is a decimal, as in detected_message.
        /// </summary>
        public decimal event_diagnostics_log_id { get; set; }
        public System.Guid event_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public string level { get; set; }
        public string message { get; set; }
        public System.Guid signalr_context_id { get; set; }
        public string user_access_level { get; set; }
        public string user_name { get; set; }
        public string computer { get; set; }
        public string source { get; set; }

        public virtual event_data_store event_data_store { get; set; }
    }
}
