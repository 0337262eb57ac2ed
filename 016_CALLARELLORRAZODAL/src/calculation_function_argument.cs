/*
 * Binds one value to one function parameter for one derived message definition, storing the value
 * as a string together with the unit it is given in.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_function_argument
    {
        public System.Guid calculation_function_argument_id { get; set; }
        /// <summary>
        /// message_definition_id pairs with the derived_message_def link, whose own key is a
        /// message_definition_id Guid.
        /// </summary>
        public System.Guid message_definition_id { get; set; }
        public int function_parameter_id { get; set; }
        public string argument_value { get; set; }
        public int units_id { get; set; }
        public virtual calculation_function_parameter calculation_function_parameter { get; set; }
        public virtual derived_message_def derived_message_def { get; set; }
        public virtual unit unit { get; set; }
    }
}
