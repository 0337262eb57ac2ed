/*
 * Defines a derived message for a sentence label, holding a calculation expression string and an
 * optional calculation function with its arguments, plus the calculation parameters feeding it. It
 * uses the same message_definition_id Guid as the message_definition it links to.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class derived_message_def
    {
        public derived_message_def()
        {
            // Both sets start empty so arguments and parameters can be added without a null check.
            this.calculation_function_argument = new HashSet<calculation_function_argument>();
            this.calculation_parameter = new HashSet<calculation_parameter>();
        }

        public System.Guid message_definition_id { get; set; }
        public int sentence_label_id { get; set; }
        public string calculation_expression { get; set; }
        /// <summary>
        /// function_id is nullable, so a derived message may have no calculation function.
        /// </summary>
        public Nullable<int> function_id { get; set; }

        public virtual calculation_function calculation_function { get; set; }
        public virtual ICollection<calculation_function_argument> calculation_function_argument { get; set; }
        public virtual ICollection<calculation_parameter> calculation_parameter { get; set; }
        public virtual sentence_label sentence_label { get; set; }
        public virtual message_definition message_definition { get; set; }
    }
}
