/*
 * Names a time value format and keeps its .NET pattern as text. The quality_data_field_def and
 * data_field_definition collections start as empty sets.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class time_value_format
    {
        public time_value_format()
        {
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public int time_value_format_id { get; set; }
        public string time_value_format_name { get; set; }
        public string time_value_format_desc { get; set; }
        /// <summary>
        /// Stored as text only; no formatting is done in this class.
        /// </summary>
        public string dotnet_format_string { get; set; }
    
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
