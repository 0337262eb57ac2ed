/*
 * Adapts a user row to ASP.NET Identity's IUser<Guid>, exposing UserName, Email and PasswordHash
 * as wrappers over the snake_case columns. It builds a claims identity for sign-in through the
 * user manager. The claim, login, role, template and setting sets start empty in the constructor.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using Microsoft.AspNet.Identity;
    using System;
    using System.Collections.Generic;
    using System.Security.Claims;
    using System.Threading.Tasks;

    public partial class user : IUser<Guid>
    {
        public async Task<ClaimsIdentity> GenerateUserIdentityAsync(Microsoft.AspNet.Identity.UserManager<user, Guid> manager)
        {
            // CreateIdentityAsync builds the identity from this user with the authentication type
            // "ApplicationCookie", and the result is returned as is.
            var userIdentity = await manager.CreateIdentityAsync(this, "ApplicationCookie");

            return userIdentity;
        }

        public string UserName
        {
            get
            {
                // Each wrapper reads and writes the same stored value as its snake_case property,
                // so a change made through either name is seen by the other.
                return this.user_name;
            }

            set
            {
                this.user_name = value;
            }
        }

        public string Email
        {
            get
            {
                return this.email;
            }

            set
            {
                this.email = value;
            }
        }

        public string PasswordHash
        {
            get
            {
                return this.password_hash;
            }

            set
            {
                this.password_hash = value;
            }
        }

        public user()
        {
            this.user_claim = new HashSet<user_claim>();
            this.user_login = new HashSet<user_login>();
            this.user_role = new HashSet<user_role>();
            this.template = new HashSet<template>();
            this.user_setting = new HashSet<user_setting>();
        }

        /// <summary>
        /// Unlike UserName, Email and PasswordHash, Id is its own property, not a wrapper.
        /// </summary>
        public Guid Id { get; set; }
        public string user_name { get; set; }
        public string password_hash { get; set; }
        public string email { get; set; }
        public string security_stamp { get; set; }
        public bool email_confirmed { get; set; }
        public Nullable<System.DateTime> lockout_end_date { get; set; }
        public bool lockout_enabled { get; set; }
        public int access_failed_count { get; set; }
        public Nullable<System.DateTime> last_login_time { get; set; }

        public virtual ICollection<user_claim> user_claim { get; set; }
        public virtual ICollection<user_login> user_login { get; set; }
        public virtual ICollection<user_role> user_role { get; set; }
        public virtual ICollection<template> template { get; set; }
        public virtual ICollection<user_setting> user_setting { get; set; }
    }
}
