/*
 * Names one kind of config model template and collects the templates of that kind; the constructor
 * starts that set empty so templates can be added without a null check.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class config_model_template_type
    {
        public config_model_template_type()
        {
            this.config_model_template = new HashSet<config_model_template>();
        }

        public int config_model_template_type_id { get; set; }
        public string config_model_template_type_name { get; set; }
        public string config_model_template_type_desc { get; set; }

        public virtual ICollection<config_model_template> config_model_template { get; set; }
    }
}
