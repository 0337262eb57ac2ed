/*
 * Stores one named configuration model template as XML text, typed by config_model_template_type
 * and optionally tied to a sentence label and a sentence label type.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class config_model_template
    {
        public int config_model_template_id { get; set; }
        public int config_model_template_type_id { get; set; }
        public string template_name { get; set; }
        public string template_desc { get; set; }
        public string template_xml { get; set; }
        /// <summary>
        /// Both sentence label ids are nullable, so a template may exist with neither link set.
        /// </summary>
        public Nullable<int> sentence_label_type_id { get; set; }
        public Nullable<int> sentence_label_id { get; set; }

        public virtual sentence_label sentence_label { get; set; }
        public virtual sentence_label_type sentence_label_type { get; set; }
        public virtual config_model_template_type config_model_template_type { get; set; }
    }
}
