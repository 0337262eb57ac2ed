/*
 * Lookup of vessel types by string code and name. ship starts as an empty set for the ships whose
 * vessel_type_code refers to the type.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class vessel_type
    {
        public vessel_type()
        {
            this.ship = new HashSet<ship>();
        }
    
        public string vessel_type_code { get; set; }
        public string vessel_type_name { get; set; }
    
        public virtual ICollection<ship> ship { get; set; }
    }
}
