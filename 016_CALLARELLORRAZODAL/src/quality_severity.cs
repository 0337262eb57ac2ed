/*
 * A named severity level with a description. Log rows must name one and function arguments can
 * refer to one, and the constructor starts both collections empty.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class quality_severity
    {
        public quality_severity()
        {
            this.quality_log = new HashSet<quality_log>();
            this.quality_function_argument = new HashSet<quality_function_argument>();
        }
    
        public int quality_severity_id { get; set; }
        public string quality_severity_name { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<quality_log> quality_log { get; set; }
        public virtual ICollection<quality_function_argument> quality_function_argument { get; set; }
    }
}
