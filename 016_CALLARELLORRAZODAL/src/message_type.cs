/*
 * A lookup row naming a message type, with a description and the calculation templates and message
 * definitions that use it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class message_type
    {
        public message_type()
        {
            // Both sets start empty, so new rows can be attached without null checks.
            this.calculation_template = new HashSet<calculation_template>();
            this.message_definition = new HashSet<message_definition>();
        }
    
        public int message_type_id { get; set; }
        public string message_type_name { get; set; }
        public string message_type_desc { get; set; }
    
        public virtual ICollection<calculation_template> calculation_template { get; set; }
        public virtual ICollection<message_definition> message_definition { get; set; }
    }
}
