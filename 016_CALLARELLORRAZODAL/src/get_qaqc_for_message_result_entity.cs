/*
 * A flat result row of quality log data for a message: definition, function, severity, field, and
 * both message and log values.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class get_qaqc_for_message_result_entity
    {
        public int quality_log_id { get; set; }
        /// <summary>
        /// Every column except quality_log_id may be null, so check HasValue before reading it.
        /// </summary>
        public Nullable<System.DateTime> timestamp { get; set; }
        public Nullable<System.Guid> quality_definition_id { get; set; }
        public string display_name { get; set; }
        public Nullable<int> quality_function_id { get; set; }
        public Nullable<int> quality_severity_id { get; set; }
        public Nullable<System.Guid> message_definition_id { get; set; }
        public Nullable<System.Guid> data_field_def_id { get; set; }
        public string message_value { get; set; }
        public string log_value { get; set; }
    }
}
