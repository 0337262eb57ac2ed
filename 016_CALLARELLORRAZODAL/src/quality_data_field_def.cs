/*
 * Describes one result field of a quality definition for a ship. It holds a category, a position,
 * display and result names, units, a precision and a display order, along with optional latitude,
 * longitude, datetime and time formats. Each foreign key has a matching virtual reference, and
 * none of them is set in this class.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class quality_data_field_def
    {
        public System.Guid quality_data_field_def_id { get; set; }
        public int ship_id { get; set; }
        public System.Guid quality_definition_id { get; set; }
        public int data_field_cat_id { get; set; }
        public short data_field_position { get; set; }
        public string display_name { get; set; }
        public string calc_result_name { get; set; }
        public int units_id { get; set; }
        /// <summary>
        /// other_units is a free-text companion to units_id, following the same other_ pattern as
        /// physical_device.
        /// </summary>
        public string other_units { get; set; }
        public bool is_eligible_base_field { get; set; }
        /// <summary>
        /// A nullable byte of the same type as precision_ref.numeric_precision, so a field can
        /// carry no precision at all.
        /// </summary>
        public Nullable<byte> numeric_precision { get; set; }
        public short display_order { get; set; }
        /// <summary>
        /// The four format ids are nullable independently, so a field sets only the ones that apply
        /// and the rest stay null.
        /// </summary>
        public Nullable<int> latitude_format_id { get; set; }
        public Nullable<int> longitude_format_id { get; set; }
        public Nullable<int> datetime_value_format_id { get; set; }
        public Nullable<int> time_value_format_id { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
    
        public virtual data_field_category data_field_category { get; set; }
        public virtual datetime_value_format datetime_value_format { get; set; }
        public virtual latitude_format latitude_format { get; set; }
        public virtual longitude_format longitude_format { get; set; }
        public virtual precision_ref precision_ref { get; set; }
        public virtual time_value_format time_value_format { get; set; }
        public virtual unit unit { get; set; }
        public virtual ship ship { get; set; }
        public virtual quality_definition quality_definition { get; set; }
    }
}
