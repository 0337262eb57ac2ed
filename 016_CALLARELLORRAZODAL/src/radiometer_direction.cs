/*
 * A named, described radiometer direction that data field definitions refer to, with their
 * collection created empty in the constructor.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class radiometer_direction
    {
        public radiometer_direction()
        {
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        public int radiometer_direction_id { get; set; }
        public string radiometer_direction_name { get; set; }
        public string radiometer_direction_desc { get; set; }
    
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
