/*
 * One precision value shared by quality field definitions and data field definitions, each held in
 * a collection that the constructor starts empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class precision_ref
    {
        public precision_ref()
        {
            this.quality_data_field_def = new HashSet<quality_data_field_def>();
            this.data_field_definition = new HashSet<data_field_definition>();
        }
    
        /// <summary>
        /// A byte, so the precision ranges from 0 to 255.
        /// </summary>
        public byte numeric_precision { get; set; }
    
        public virtual ICollection<quality_data_field_def> quality_data_field_def { get; set; }
        public virtual ICollection<data_field_definition> data_field_definition { get; set; }
    }
}
