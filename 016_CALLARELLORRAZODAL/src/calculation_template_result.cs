/*
 * Names one result that a calculation template produces, with its data field position, optional
 * category and display order.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class calculation_template_result
    {
        public int calculation_template_result_id { get; set; }
        /// <summary>
        /// calculation_template_id is nullable, so a result row need not belong to any template.
        /// </summary>
        public Nullable<System.Guid> calculation_template_id { get; set; }
        public Nullable<int> data_field_cat_id { get; set; }
        public string calc_result_name { get; set; }
        public int calc_result_data_field_position { get; set; }
        public short display_order { get; set; }

        public virtual calculation_template calculation_template { get; set; }
        public virtual data_field_category data_field_category { get; set; }
    }
}
