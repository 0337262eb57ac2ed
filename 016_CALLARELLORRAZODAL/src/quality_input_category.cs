/*
 * A named input category with a description. Both function parameters and quality parameters refer
 * to it through quality_input_category_id, and the constructor starts both collections as empty
 * HashSets.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class quality_input_category
    {
        public quality_input_category()
        {
            this.quality_function_parameter = new HashSet<quality_function_parameter>();
            this.quality_parameter = new HashSet<quality_parameter>();
        }
    
        public int quality_input_category_id { get; set; }
        public string quality_input_category_name { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<quality_function_parameter> quality_function_parameter { get; set; }
        public virtual ICollection<quality_parameter> quality_parameter { get; set; }
    }
}
