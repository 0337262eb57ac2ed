/*
 * Groups calculation functions under a named, described category; the constructor starts the
 * function set empty so functions can be added without a null check.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_function_category
    {
        public calculation_function_category()
        {
            this.calculation_function = new HashSet<calculation_function>();
        }

        public int function_category_id { get; set; }
        public string function_category_name { get; set; }
        public string function_category_desc { get; set; }

        public virtual ICollection<calculation_function> calculation_function { get; set; }
    }
}
