/*
 * A label type string with its description, used by config model templates whose collection the
 * constructor starts as an empty HashSet.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class sentence_label_type
    {
        public sentence_label_type()
        {
            this.config_model_template = new HashSet<config_model_template>();
        }
    
        public int sentence_label_type_id { get; set; }
        public string label_type { get; set; }
        public string label_type_desc { get; set; }
    
        public virtual ICollection<config_model_template> config_model_template { get; set; }
    }
}
