/*
 * A named device type with a description, a code, two Guid category node ids and a
 * has_subtype_table flag, linked to its models, its devices and one sentence_label. The
 * constructor creates empty sets for models and physical_device only, so sentence_label stays null
 * until it is assigned.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class physical_device_type
    {
        public physical_device_type()
        {
            this.models = new HashSet<model>();
            this.physical_device = new HashSet<physical_device>();
        }
    
        public int physical_device_type_id { get; set; }
        public string physical_device_type_name { get; set; }
        public string physical_device_type_desc { get; set; }
        public string nvs_code { get; set; }
        public System.Guid physical_device_cat_node_id { get; set; }
        public System.Guid sensor_interface_cat_node_id { get; set; }
        public bool has_subtype_table { get; set; }
    
        public virtual ICollection<model> models { get; set; }
        public virtual sentence_label sentence_label { get; set; }
        public virtual ICollection<physical_device> physical_device { get; set; }
    }
}
