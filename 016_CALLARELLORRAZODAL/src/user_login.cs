/*
 * Ties a user's Guid to an external login provider name and that provider's key.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class user_login
    {
        public System.Guid user_id { get; set; }
        public string login_provider { get; set; }
        public string provider_key { get; set; }
    
        public virtual user user { get; set; }
    }
}
