/*
 * Describes one unit of measure: its name, symbol, aliases, description and the units_type it
 * belongs to. The constructor gives all eight collections an empty HashSet. Callers can then add
 * the calculation and quality function arguments, quality fields, default ranges, data field
 * definitions and categories that use the unit without a null check. units_type is the only
 * single-object navigation, and it starts null.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class unit
    {
        public unit()
        {
            this.calculation_function_argument = new HashSet<calculation_function_argument>();
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.quality_default_range = new HashSet<quality_default_range>();
            this.data_field_definition = new HashSet<data_field_definition>();
            this.quality_function_argument = new HashSet<quality_function_argument>();
            this.quality_function_parameter = new HashSet<quality_function_parameter>();
            this.quality_definition_data_field = new HashSet<quality_definition_data_field>();
            this.data_field_category = new HashSet<data_field_category>();
        }
    
        /// <summary>
        /// units_id is the key. units_type_id ties the unit to its units_type, whose units
        /// collection is the other end of that link.
        /// </summary>
        public int units_id { get; set; }
        public string units_name { get; set; }
        public string units_symbol { get; set; }
        /// <summary>
        /// All aliases sit in one string; nothing in this class splits or parses them.
        /// </summary>
        public string units_aliases { get; set; }
        public string units_desc { get; set; }
        public int units_type_id { get; set; }
    
        public virtual ICollection<calculation_function_argument> calculation_function_argument { get; set; }
        public virtual units_type units_type { get; set; }
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<quality_default_range> quality_default_range { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
        public virtual ICollection<quality_function_argument> quality_function_argument { get; set; }
        public virtual ICollection<quality_function_parameter> quality_function_parameter { get; set; }
        public virtual ICollection<quality_definition_data_field> quality_definition_data_field { get; set; }
        public virtual ICollection<data_field_category> data_field_category { get; set; }
    }
}
