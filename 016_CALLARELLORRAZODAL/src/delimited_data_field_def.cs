/*
 * Adds delimited-field details to a data field definition through the same data_field_def_id Guid:
 * the field's position, an optional latitude or longitude direction field position, and code
 * translations.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class delimited_data_field_def
    {
        public delimited_data_field_def()
        {
            this.delimited_data_field_code_translation = new HashSet<delimited_data_field_code_translation>();
        }

        public System.Guid data_field_def_id { get; set; }
        public short data_field_position { get; set; }
        /// <summary>
        /// lat_lon_direction_field_position is nullable, so a field can be defined without a
        /// direction field position.
        /// </summary>
        public Nullable<short> lat_lon_direction_field_position { get; set; }

        public virtual ICollection<delimited_data_field_code_translation> delimited_data_field_code_translation { get; set; }
        public virtual data_field_definition data_field_definition { get; set; }
    }
}
