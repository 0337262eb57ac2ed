/*
 * Groups units into a kind. It keeps the units, data field categories, calculation function
 * parameters and math function parameters of that kind. The constructor sets all four collections
 * to empty HashSets. Two of the assignments leave out "this.", which changes nothing because no
 * parameter or local shares those names.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class units_type
    {
        public units_type()
        {
            this.calculation_function_parameter = new HashSet<calculation_function_parameter>();
            units = new HashSet<unit>();
            data_field_category = new HashSet<data_field_category>();
            this.math_function_parameter = new HashSet<math_function_parameter>();
        }
    
        public int units_type_id { get; set; }
        public string units_type_name { get; set; }
        public string units_type_desc { get; set; }
    
        public virtual ICollection<calculation_function_parameter> calculation_function_parameter { get; set; }
        public virtual ICollection<unit> units { get; set; }
        public virtual ICollection<data_field_category> data_field_category { get; set; }
        public virtual ICollection<math_function_parameter> math_function_parameter { get; set; }
    }
}
