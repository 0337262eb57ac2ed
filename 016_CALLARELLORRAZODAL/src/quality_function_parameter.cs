/*
 * Declares one parameter of a quality function, with internal and display names, a short position,
 * an input category, a unit and two flags. The arguments and quality parameters that refer to it
 * are held in collections that the constructor starts empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class quality_function_parameter
    {
        public quality_function_parameter()
        {
            this.quality_function_argument = new HashSet<quality_function_argument>();
            this.quality_parameter = new HashSet<quality_parameter>();
        }
    
        public int quality_function_parameter_id { get; set; }
        public int quality_function_id { get; set; }
        public string quality_parameter_name { get; set; }
        public string display_name { get; set; }
        public short quality_parameter_position { get; set; }
        public string description { get; set; }
        public int quality_input_category_id { get; set; }
        /// <summary>
        /// match_field_units and units_id are stored side by side, and this class does not change
        /// units_id based on the flag.
        /// </summary>
        public bool match_field_units { get; set; }
        public int units_id { get; set; }
        public bool is_severity_dependent { get; set; }
    
        public virtual quality_function quality_function { get; set; }
        public virtual ICollection<quality_function_argument> quality_function_argument { get; set; }
        public virtual ICollection<quality_parameter> quality_parameter { get; set; }
        public virtual quality_input_category quality_input_category { get; set; }
        public virtual unit units { get; set; }
    }
}
