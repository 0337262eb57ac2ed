/*
 * One timestamped result of a quality check, storing its log value as text along with a required
 * severity and both the function and definition keys.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class quality_log
    {
        public int quality_log_id { get; set; }
        public int quality_function_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public string log_value { get; set; }
        public int quality_severity_id { get; set; }
        /// <summary>
        /// A nullable decimal, so a row can carry no message id, while message_value is a separate
        /// string.
        /// </summary>
        public Nullable<decimal> message_id { get; set; }
        public string message_value { get; set; }
    
        public virtual quality_function quality_function { get; set; }
        public virtual quality_severity quality_severity { get; set; }
        public virtual quality_definition quality_definition { get; set; }
    }
}
