/*
 * Assigns one role to one user, by both Guids, under a short key.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class user_role
    {
        public short user_role_id { get; set; }
        public System.Guid user_id { get; set; }
        public System.Guid role_id { get; set; }
    
        public virtual user user { get; set; }
        public virtual role role { get; set; }
    }
}
