/*
 * A named math function carrying C# source text, a description and a display name, plus its
 * positioned parameters.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class math_function
    {
        public math_function()
        {
            this.math_function_parameter = new HashSet<math_function_parameter>();
        }
    
        public int math_function_id { get; set; }
        public string math_function_name { get; set; }
        /// <summary>
        /// Held only as a string; nothing here compiles or checks it.
        /// </summary>
        public string math_function_csharp { get; set; }
        public string description { get; set; }
        public string display_name { get; set; }
    
        public virtual ICollection<math_function_parameter> math_function_parameter { get; set; }
    }
}
