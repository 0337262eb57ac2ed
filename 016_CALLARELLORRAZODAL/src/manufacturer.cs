/*
 * A manufacturer with notes, its set of models and its physical devices. It also has a separate
 * optional link to one model through other_model_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class manufacturer
    {
        public manufacturer()
        {
            this.models = new HashSet<model>();
            this.physical_device = new HashSet<physical_device>();
        }
    
        public int manufacturer_id { get; set; }
        public string manufacturer_name { get; set; }
        public string manufacturer_notes { get; set; }
        public Nullable<int> other_model_id { get; set; }
    
        public virtual ICollection<model> models { get; set; }
        /// <summary>
        /// A link separate from the models collection; the two are not kept in step here.
        /// </summary>
        public virtual model model { get; set; }
        public virtual ICollection<physical_device> physical_device { get; set; }
    }
}
