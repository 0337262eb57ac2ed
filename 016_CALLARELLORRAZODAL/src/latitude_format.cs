/*
 * A lookup row for a latitude format with a name, description and priority, used by
 * quality_data_field_def and data_field_definition rows.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class latitude_format
    {
        public latitude_format()
        {
            // Both sets start empty, so either can be added to straight away.
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public int latitude_format_id { get; set; }
        public string latitude_format_name { get; set; }
        public string latitude_format_desc { get; set; }
        public short priority { get; set; }
    
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
