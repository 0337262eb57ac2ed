/*
 * One timestamped message string with a decimal id, linked to its definition only by
 * message_definition_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class message
    {
        public decimal message_id { get; set; }
        public System.DateTime timestamp { get; set; }
        public System.Guid message_definition_id { get; set; }
        public string message_value { get; set; }
    }
}
