/*
 * Projects a stored user entity, along with its roles and claims, into a flat view model for
 * listing and editing accounts in the Config area. The display strings for roles and claims are
 * built once in the constructor. The two admin flags are recomputed from the claims on every read.
 * CreateUserViewModel adds an authentication type to these fields.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class UserViewModel
    {
        [Required]
        public Guid Id { get; set; }

        [Required]
        [Display(Name = "Username")]
        public string UserName { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; }

        [Display(Name = "Can Lockout", Description = "Is account eligible for being locked out")]
        public bool CanLockout { get; set; }

        [Display(Name = "Lock timeout expires on", Description = "Account is locked until this time")]
        public DateTime? LockTimeout { get; set; }

        /// <summary>
        /// Role names taken from the user's role links, in the order the entity returns them.
        /// </summary>
        public string[] Roles { get; set; }

        [System.ComponentModel.DisplayName("In Roles")]
        public string RolesAsString { get; set; }

        /// <summary>
        /// Each entry holds the claim type as key and the claim value as value; several claims of
        /// the same type are all kept.
        /// </summary>
        public KeyValuePair<string, string>[] Claims { get; set; }

        [System.ComponentModel.DisplayName("Has Claims")]
        public string ClaimsAsString { get; set; }

        /// <summary>
        /// Not marked required, so a blank value passes validation; a value that is given must be 6
        /// to 100 characters long.
        /// </summary>
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public virtual string Password { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public virtual string ConfirmPassword { get; set; }

        [Display(Name = "Last Login Time")]
        public DateTime? LastLoginTime { get; set; }

        [Display(Name = "QA/QC Admin", Description= "Is account allowed to administer (Create/Edit/Delete) the Quality Assurance portion of CALLAREL?")]
        public bool IsQaQcAdmin
        {
            get
            {
                // Null Claims, as left by the parameterless constructor, means no admin rights
                // rather than an exception.
                if (Claims != null)
                {
                    return Claims.Any(c => c.Key == "http://schemas.renvaria.dalmelia.gov/identity/claims/qaqcEditor");
                }
                return false; 
            }
        }

        [Display(Name = "GMI Admin", Description = "Is account allowed to administer (Create/Edit/Delete) Global Meta Items (events)?")]
        public bool IsGMIAdmin
        {
            get
            {
                if (Claims != null)
                {
                    return Claims.Any(c => c.Key == "http://schemas.renvaria.dalmelia.gov/identity/claims/gmiEditor");
                }
                return false;
            }
        }

        public UserViewModel(user model)
        {
            // A null model leaves every property at its default value.
            if (null != model)
            {
                Id = model.Id;
                UserName = model.user_name;
                Email = model.email;
                CanLockout = model.lockout_enabled;
                // When lockout is disabled the stored end date is ignored and the result is null.
                LockTimeout = CanLockout ? model.lockout_end_date : (DateTime?)null;
                Roles = (model.user_role.Select(ur => ur.role.Name).ToArray());
                RolesAsString = string.Join(", ", Roles);
                Claims = model.user_claim.Select(cl => new KeyValuePair<string, string>(cl.claim_type, cl.claim_value)).ToArray();
                // For example, the two claims (a, 1) and (b, 2) give "(a: 1), (b: 2)".
                ClaimsAsString = string.Join(", ", Claims.Select(x => string.Format("({0}: {1})", x.Key, x.Value)));
                // This is a fixed placeholder, never the hash, so Password is non-null exactly
                // when a hash exists.
                Password = string.IsNullOrWhiteSpace(model.PasswordHash) ? null : "PASSWORD HERE";
                LastLoginTime = model.last_login_time;
            }            
        }

        /// <summary>
        /// Used by model binding, which fills the properties from the request instead of from an
        /// entity.
        /// </summary>
        public UserViewModel()
        {

        }
    }

    /// <summary>
    /// Extends the user fields with an authentication type and redeclares the password pair with
    /// the same validation attributes.
    /// </summary>
    public class CreateUserViewModel : UserViewModel
    {
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public override string Password { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public override string ConfirmPassword { get; set; }

        [Display(Name = "Authentication Type")]
        public string AuthenticationType { get; set; }
    }
}
