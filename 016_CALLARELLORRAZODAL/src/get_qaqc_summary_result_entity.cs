/*
 * A quality summary row for each pair of message and quality definition. It holds counts, the last
 * severity, and total warning and error time in hours.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class get_qaqc_summary_result_entity
    {
        public System.Guid message_definition_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        public Nullable<int> last_severity_id { get; set; }
        public Nullable<System.DateTime> last_transition_timestamp { get; set; }
        public Nullable<int> warning_count { get; set; }
        public Nullable<int> error_count { get; set; }
        /// <summary>
        /// Hours are stored as a single-precision float, which keeps about seven significant
        /// digits.
        /// </summary>
        public Nullable<float> total_warning_time_hours { get; set; }
        public Nullable<float> total_error_time_hours { get; set; }
    }
}
