/*
 * Describes one date-time format by name and description with a .NET format string, and collects
 * the quality field and data field definitions that use it.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class datetime_value_format
    {
        public datetime_value_format()
        {
            // Both sets start empty so definitions can be attached without a null check.
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }

        public int datetime_value_format_id { get; set; }
        public string datetime_value_format_name { get; set; }
        public string datetime_value_format_desc { get; set; }
        public string dotnet_format_string { get; set; }
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
