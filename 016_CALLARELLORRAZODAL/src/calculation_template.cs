/*
 * Stores a reusable calculation as an expression template for one message type, together with its
 * parameters and named results. A flag marks baseline templates, and a nullable source ship id
 * ties the template to a ship through the ship link.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_template
    {
        /// <summary>
        /// Both child sets start empty, so a new template can be given parameters and results right
        /// away.
        /// </summary>
        public calculation_template()
        {
            this.calculation_template_parameter = new HashSet<calculation_template_parameter>();
            this.calculation_template_result = new HashSet<calculation_template_result>();
        }

        public System.Guid calculation_template_id { get; set; }
        public int message_type_id { get; set; }
        public string expression_template { get; set; }
        public bool is_baseline_template { get; set; }
        public Nullable<int> source_ship_id { get; set; }

        public virtual ICollection<calculation_template_parameter> calculation_template_parameter { get; set; }
        public virtual ICollection<calculation_template_result> calculation_template_result { get; set; }
        public virtual message_type message_type { get; set; }
        public virtual ship ship { get; set; }
    }
}
