/*
 * A device model of one manufacturer and one physical device type. It holds a model name, an
 * nvs_code, an optional r2r_id and the physical devices of that model.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class model
    {
        public model()
        {
            // manufacturers is a second relationship back to manufacturer, separate from the
            // single manufacturer reference keyed by manufacturer_id.
            this.manufacturers = new HashSet<manufacturer>();
            this.physical_device = new HashSet<physical_device>();
        }
    
        public int model_id { get; set; }
        public int manufacturer_id { get; set; }
        public int physical_device_type_id { get; set; }
        public string model_name { get; set; }
        public string nvs_code { get; set; }
        public Nullable<int> r2r_id { get; set; }
    
        public virtual manufacturer manufacturer { get; set; }
        public virtual ICollection<manufacturer> manufacturers { get; set; }
        public virtual physical_device_type physical_device_type { get; set; }
        public virtual ICollection<physical_device> physical_device { get; set; }
    }
}
