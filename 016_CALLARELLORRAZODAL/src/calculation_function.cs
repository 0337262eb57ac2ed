/*
 * Describes one named calculation function within a category, with its parameters and the derived
 * message definitions that use it.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_function
    {
        /// <summary>
        /// Both collections start as empty sets, so parameters or derived messages can be added to
        /// a new function straight away.
        /// </summary>
        public calculation_function()
        {
            this.calculation_function_parameter = new HashSet<calculation_function_parameter>();
            this.derived_message_def = new HashSet<derived_message_def>();
        }

        public int function_id { get; set; }
        /// <summary>
        /// function_category_id holds the same category that the calculation_function_category link
        /// reaches.
        /// </summary>
        public int function_category_id { get; set; }
        public string function_name { get; set; }
        public string description { get; set; }
        public string display_name { get; set; }
        public virtual ICollection<calculation_function_parameter> calculation_function_parameter { get; set; }
        public virtual calculation_function_category calculation_function_category { get; set; }
        public virtual ICollection<derived_message_def> derived_message_def { get; set; }
    }
}
