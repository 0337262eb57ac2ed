/*
 * A named quality function with a description. Definitions, parameters, result data fields and log
 * rows all refer back to it through quality_function_id, and the constructor starts each of those
 * four collections empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class quality_function
    {
        public quality_function()
        {
            this.quality_log = new HashSet<quality_log>();
            this.quality_definition = new HashSet<quality_definition>();
            this.quality_function_parameter = new HashSet<quality_function_parameter>();
            this.quality_definition_data_field = new HashSet<quality_definition_data_field>();
        }
    
        /// <summary>
        /// The key is an int, unlike quality_definition's Guid key, and quality_log stores both.
        /// </summary>
        public int quality_function_id { get; set; }
        public string quality_function_name { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<quality_log> quality_log { get; set; }
        public virtual ICollection<quality_definition> quality_definition { get; set; }
        public virtual ICollection<quality_function_parameter> quality_function_parameter { get; set; }
        public virtual ICollection<quality_definition_data_field> quality_definition_data_field { get; set; }
    }
}
