/*
 * One named parameter of a math function, with a short position, a description and the units type
 * it expects.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class math_function_parameter
    {
        public int math_function_parameter_id { get; set; }
        public int math_function_id { get; set; }
        public string parameter_name { get; set; }
        public short parameter_position { get; set; }
        public int units_type_id { get; set; }
        public string description { get; set; }
    
        public virtual math_function math_function { get; set; }
        public virtual units_type units_type { get; set; }
    }
}
