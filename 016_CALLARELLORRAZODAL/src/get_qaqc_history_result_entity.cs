/*
 * A flat quality log history row that carries the data as a string, along with severity,
 * definition, function and the message it came from.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class get_qaqc_history_result_entity
    {
        public int quality_log_id { get; set; }
        public string data_as_string { get; set; }
        public Nullable<System.DateTime> timestamp { get; set; }
        public Nullable<int> quality_severity_id { get; set; }
        public Nullable<System.Guid> quality_definition_id { get; set; }
        public string display_name { get; set; }
        public Nullable<int> quality_function_id { get; set; }
        public Nullable<System.Guid> message_definition_id { get; set; }
        /// <summary>
        /// Decimal, matching the decimal message_id of message rows.
        /// </summary>
        public Nullable<decimal> message_id { get; set; }
        public string message_value { get; set; }
    }
}
