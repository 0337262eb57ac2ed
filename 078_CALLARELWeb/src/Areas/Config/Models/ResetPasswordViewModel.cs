/*
 * Binds a password reset for one user. Validation requires a password of 6 to 100 characters and a
 * matching confirmation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class ResetPasswordViewModel
    {
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        [Required]
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        /// <summary>
        /// Not marked required, but Compare fails whenever this differs from Password, including
        /// when it is blank.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }
    }
}
