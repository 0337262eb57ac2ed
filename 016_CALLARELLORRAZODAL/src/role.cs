/*
 * Adapts a role row to ASP.NET Identity's IRole<Guid>: Id reads role_id, and Name reads and writes
 * role_name, so both views share one stored value.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using Microsoft.AspNet.Identity;
    using System.Collections.Generic;
    using System;

    public partial class role : IRole<Guid>
    {
        /// <summary>
        /// Read-only, so a role's id must be set through role_id.
        /// </summary>
        public Guid Id
        {
            get
            {
                return this.role_id;
            }
        }

        public string Name
        {
            get
            {
                return this.role_name;
            }

            set
            {
                this.role_name = value;
            }
        }

        public role()
        {
            this.user_role = new HashSet<user_role>();
        }

        public System.Guid role_id { get; set; }
        public string role_name { get; set; }
        public bool is_user_assignable { get; set; }
        public virtual ICollection<user_role> user_role { get; set; }
    }
}
