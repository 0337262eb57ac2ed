/*
 * Lookup of wind direction conventions by id, name and description. data_field_definition starts
 * as an empty set for the definitions that use each convention.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class wind_dir_convention
    {
        public wind_dir_convention()
        {
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public int wind_dir_convention_id { get; set; }
        public string wind_dir_convention_name { get; set; }
        public string wind_dir_convention_desc { get; set; }
    
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
