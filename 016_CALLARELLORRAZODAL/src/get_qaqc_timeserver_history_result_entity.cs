/*
 * A quality log history row tied to a physical device instead of a message, carrying the data
 * string, severity, definition and function.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class get_qaqc_timeserver_history_result_entity
    {
        public int quality_log_id { get; set; }
        public string data_as_string { get; set; }
        public Nullable<System.DateTime> timestamp { get; set; }
        public Nullable<int> quality_severity_id { get; set; }
        public Nullable<System.Guid> quality_definition_id { get; set; }
        public string display_name { get; set; }
        public Nullable<int> quality_function_id { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no device id.
        /// </summary>
        public Nullable<System.Guid> physical_device_id { get; set; }
        public string message_value { get; set; }
    }
}
