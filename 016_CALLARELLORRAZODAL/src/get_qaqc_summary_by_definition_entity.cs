/*
 * A per-definition quality summary row with error and warning counts, plus the last severity and
 * its transition time.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class get_qaqc_summary_by_definition_entity
    {
        public System.Guid quality_definition_id { get; set; }
        public string function_name { get; set; }
        public string display_name { get; set; }
        /// <summary>
        /// A null count is distinct from a count of 0.
        /// </summary>
        public Nullable<int> error_count { get; set; }
        public Nullable<int> warning_count { get; set; }
        public Nullable<int> last_severity_id { get; set; }
        public Nullable<System.DateTime> last_transition_timestamp { get; set; }
    }
}
