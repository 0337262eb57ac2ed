/*
 * A named, described entry keyed by press_adjusted_to_sea_level_id, which data field definitions
 * refer to. The constructor starts that collection as an empty HashSet.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class press_adjusted_to_sea_level
    {
        public press_adjusted_to_sea_level()
        {
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public int press_adjusted_to_sea_level_id { get; set; }
        public string press_adjusted_to_sea_level_name { get; set; }
        public string press_adjusted_to_sea_level_desc { get; set; }
    
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
