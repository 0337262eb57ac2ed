/*
 * Names one data field type and collects the data field definitions of that type, starting with an
 * empty set.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class data_field_type
    {
        public data_field_type()
        {
            this.data_field_definition = new HashSet<data_field_definition>();
        }

        public int data_field_type_id { get; set; }
        public string data_field_type_name { get; set; }
        public string data_field_type_desc { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
