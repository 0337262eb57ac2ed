/*
 * Lookup of action kinds by id, name and description. trigger_action starts as an empty set for
 * the actions of each kind.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class trigger_action_type
    {
        public trigger_action_type()
        {
            this.trigger_action = new HashSet<trigger_action>();
        }
    
        public int trigger_action_type_id { get; set; }
        public string trigger_action_type_name { get; set; }
        public string trigger_action_type_desc { get; set; }
    
        public virtual ICollection<trigger_action> trigger_action { get; set; }
    }
}
