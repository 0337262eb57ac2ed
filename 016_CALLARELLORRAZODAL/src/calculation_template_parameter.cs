/*
 * Describes one parameter of a calculation template by name, data field position and optional data
 * field category, with flags for series input and computing on update.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_template_parameter
    {
        public System.Guid calculation_template_parameter_id { get; set; }
        public System.Guid calculation_template_id { get; set; }
        public Nullable<int> parameter_data_field_cat_id { get; set; }
        public string parameter_name { get; set; }
        /// <summary>
        /// The position is an int here, unlike the short used by calculation_parameter.
        /// </summary>
        public int parameter_data_field_position { get; set; }
        public bool is_series { get; set; }
        public bool is_compute_on_update { get; set; }

        public virtual calculation_template calculation_template { get; set; }
        public virtual data_field_category data_field_category { get; set; }
    }
}
