/*
 * Supplies one value for a function parameter within a quality definition, together with its unit
 * and an optional severity.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class quality_function_argument
    {
        public System.Guid quality_function_argument_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        public int quality_function_parameter_id { get; set; }
        /// <summary>
        /// The value is kept as a string whatever the parameter is, and because quality_severity_id
        /// is nullable an argument can leave its severity unset.
        /// </summary>
        public string quality_argument_value { get; set; }
        public int units_id { get; set; }
        public Nullable<int> quality_severity_id { get; set; }
    
        public virtual quality_definition quality_definition { get; set; }
        public virtual quality_function_parameter quality_function_parameter { get; set; }
        public virtual quality_severity quality_severity { get; set; }
        public virtual unit units { get; set; }
    }
}
