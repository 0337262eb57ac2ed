/*
 * One claim type and value for a user, keyed by a long claim_id next to the user's Guid.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class user_claim
    {
        public System.Guid user_id { get; set; }
        public long claim_id { get; set; }
        public string claim_type { get; set; }
        public string claim_value { get; set; }
    
        public virtual user user { get; set; }
    }
}
