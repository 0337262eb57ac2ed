/*
 * Defines one parameter of a calculation function: its name, position, unit type, and flags for
 * whether it takes a series or a data field. It links back to its function and to the arguments
 * and calculation parameters that fill it, and may name a data field category for the values it
 * accepts.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_function_parameter
    {
        public calculation_function_parameter()
        {
            this.calculation_function_argument = new HashSet<calculation_function_argument>();
            this.calculation_parameter = new HashSet<calculation_parameter>();
        }

        public int function_parameter_id { get; set; }
        public int function_id { get; set; }
        public string parameter_name { get; set; }
        /// <summary>
        /// parameter_position is a short, so positions are limited to the short range.
        /// </summary>
        public short parameter_position { get; set; }
        public int units_type_id { get; set; }
        public string description { get; set; }
        public bool is_series { get; set; }
        public bool is_datafield { get; set; }
        public string display_name { get; set; }
        /// <summary>
        /// data_field_cat_id is nullable, so a parameter need not name a data field category at
        /// all.
        /// </summary>
        public Nullable<int> data_field_cat_id { get; set; }

        public virtual calculation_function calculation_function { get; set; }
        public virtual ICollection<calculation_function_argument> calculation_function_argument { get; set; }
        public virtual ICollection<calculation_parameter> calculation_parameter { get; set; }
        public virtual units_type units_type { get; set; }
        public virtual data_field_category data_field_category { get; set; }
    }
}
