using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Web.Models
{
    public class LoginViewModel
    {
        /// <summary>
        /// Required fails on null, empty or whitespace-only input by default.
        /// </summary>
        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }
}
