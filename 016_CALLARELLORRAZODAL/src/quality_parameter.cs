/*
 * Binds a named input, through parameter_input_id and an input category, to a quality definition.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class quality_parameter
    {
        public System.Guid quality_parameter_id { get; set; }
        /// <summary>
        /// Nullable, so a parameter row can exist without any quality_function_parameter, while
        /// quality_definition_id is a non-nullable Guid.
        /// </summary>
        public Nullable<int> quality_function_parameter_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        public string quality_parameter_name { get; set; }
        public System.Guid parameter_input_id { get; set; }
        public int quality_input_category_id { get; set; }
    
        public virtual quality_definition quality_definition { get; set; }
        public virtual quality_function_parameter quality_function_parameter { get; set; }
        public virtual quality_input_category quality_input_category { get; set; }
    }
}
