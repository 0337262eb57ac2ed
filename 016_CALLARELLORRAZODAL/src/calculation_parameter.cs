/*
 * Ties one named parameter of a derived message definition to a data field definition, with a
 * position in that field, series and compute-on-update flags and a display order. The link to a
 * function parameter is optional because function_parameter_id is nullable.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_parameter
    {
        public System.Guid calculation_parameter_id { get; set; }
        public System.Guid message_definition_id { get; set; }
        public System.Guid data_field_def_id { get; set; }
        public Nullable<int> function_parameter_id { get; set; }
        public string parameter_name { get; set; }
        /// <summary>
        /// parameter_data_field_position is a short here, while the same field in
        /// calculation_template_parameter is an int.
        /// </summary>
        public short parameter_data_field_position { get; set; }
        public bool is_series { get; set; }
        public bool is_compute_on_update { get; set; }
        public short display_order { get; set; }

        public virtual calculation_function_parameter calculation_function_parameter { get; set; }
        public virtual derived_message_def derived_message_def { get; set; }
        public virtual data_field_definition data_field_definition { get; set; }
    }
}
