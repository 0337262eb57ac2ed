/*
 * Adds derived-field details to a data field definition through the same data_field_def_id Guid: a
 * position, the calculation result name and an optional direction field position.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class derived_data_field_def
    {
        public System.Guid data_field_def_id { get; set; }
        public short data_field_position { get; set; }
        public string calc_result_name { get; set; }
        public Nullable<short> lat_lon_direction_field_position { get; set; }

        public virtual data_field_definition data_field_definition { get; set; }
    }
}
