/*
 * Defines one data field inside a message definition for a ship: its type, category, units,
 * display name and order, numeric precision and optional formats for latitude, longitude,
 * date-time and time values. It also holds reference-source settings, a samos exclusion flag and
 * optional ids for wind direction convention, sea-level pressure adjustment, radiometer direction
 * and an anemometer zero line in degrees. Three single links, delimited_data_field_def,
 * fixed_data_field_def and derived_data_field_def, hold kind-specific details.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class data_field_definition
    {
        public data_field_definition()
        {
            this.calculation_parameter = new HashSet<calculation_parameter>();
        }

        public System.Guid data_field_def_id { get; set; }
        public int data_field_type_id { get; set; }
        public System.Guid message_definition_id { get; set; }
        public int ship_id { get; set; }
        public int data_field_cat_id { get; set; }
        /// <summary>
        /// other_data_field_category and other_units are free-text strings kept next to the integer
        /// category and units ids.
        /// </summary>
        public string other_data_field_category { get; set; }
        public string display_name { get; set; }
        public string name_suffix { get; set; }
        public int units_id { get; set; }
        public string other_units { get; set; }
        public bool is_eligible_base_data_field { get; set; }
        /// <summary>
        /// numeric_precision is a nullable byte, so when it is set its value lies between 0 and
        /// 255.
        /// </summary>
        public Nullable<byte> numeric_precision { get; set; }
        public short display_order { get; set; }
        public Nullable<int> latitude_format_id { get; set; }
        public Nullable<int> longitude_format_id { get; set; }
        public Nullable<int> datetime_value_format_id { get; set; }
        public Nullable<int> time_value_format_id { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
        public bool is_included_as_ref_data_source_for_cat { get; set; }
        /// <summary>
        /// reference_order_in_cat is a plain int, so it holds a value even when
        /// is_included_as_ref_data_source_for_cat is false.
        /// </summary>
        public int reference_order_in_cat { get; set; }
        public bool is_excluded_from_samos { get; set; }
        public Nullable<int> wind_dir_convention_id { get; set; }
        public Nullable<int> press_adjusted_to_sea_level_id { get; set; }
        public Nullable<int> radiometer_direction_id { get; set; }
        /// <summary>
        /// anemometer_zero_line_ref_deg is a nullable int with no link, unlike the three nullable
        /// ids above it.
        /// </summary>
        public Nullable<int> anemometer_zero_line_ref_deg { get; set; }

        public virtual ICollection<calculation_parameter> calculation_parameter { get; set; }
        public virtual data_field_category data_field_category { get; set; }
        public virtual delimited_data_field_def delimited_data_field_def { get; set; }
        public virtual derived_data_field_def derived_data_field_def { get; set; }
        public virtual fixed_data_field_def fixed_data_field_def { get; set; }
        public virtual data_field_type data_field_type { get; set; }
        public virtual datetime_value_format datetime_value_format { get; set; }
        public virtual latitude_format latitude_format { get; set; }
        public virtual longitude_format longitude_format { get; set; }
        public virtual message_definition message_definition { get; set; }
        public virtual precision_ref precision_ref { get; set; }
        public virtual ship ship { get; set; }
        public virtual time_value_format time_value_format { get; set; }
        public virtual unit units { get; set; }
        public virtual press_adjusted_to_sea_level press_adjusted_to_sea_level { get; set; }
        public virtual radiometer_direction radiometer_direction { get; set; }
        public virtual wind_dir_convention wind_dir_convention { get; set; }
    }
}
