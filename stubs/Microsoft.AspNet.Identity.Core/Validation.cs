// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core), which is not served here: the
// result of a user manager call and the user and password rules CreateAsync checks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors ?? new[] { "An unknown failure has occurred." };
        }

        protected IdentityResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public bool Succeeded { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        public static IdentityResult Success { get; } = new IdentityResult(true);

        public static IdentityResult Failed(params string[] errors) => new IdentityResult(errors);
    }

    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }

    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public UserValidator(UserManager<TUser, TKey> manager)
        {
            Manager = manager ?? throw new ArgumentNullException(nameof(manager));
            AllowOnlyAlphanumericUserNames = true;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }

        public bool RequireUniqueEmail { get; set; }

        private UserManager<TUser, TKey> Manager { get; }

        /// <summary>A user name, of letters, digits, @, _ and . only if so set, that no other user has;
        /// a valid e-mail address no other user has, if so set.</summary>
        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName))
                errors.Add("Name cannot be null or empty.");
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$"))
                errors.Add($"User name {item.UserName} is invalid, can only contain letters or digits.");
            else
            {
                var owner = await Manager.FindByNameAsync(item.UserName);
                if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id))
                    errors.Add($"Name {item.UserName} is already taken.");
            }
            if (RequireUniqueEmail)
                await ValidateEmailAsync(item, errors);
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }

        private async Task ValidateEmailAsync(TUser user, List<string> errors)
        {
            var emailStore = Manager.Store as IUserEmailStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserEmailStore<TUser>.");
            var email = await emailStore.GetEmailAsync(user);
            if (string.IsNullOrWhiteSpace(email))
            {
                errors.Add("Email cannot be null or empty.");
                return;
            }
            try
            {
                new MailAddress(email);
            }
            catch (FormatException)
            {
                errors.Add($"Email '{email}' is invalid.");
                return;
            }
            var owner = await emailStore.FindByEmailAsync(email);
            if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, user.Id))
                errors.Add($"Email '{email}' is already taken.");
        }
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }

        public bool RequireNonLetterOrDigit { get; set; }

        public bool RequireDigit { get; set; }

        public bool RequireLowercase { get; set; }

        public bool RequireUppercase { get; set; }

        /// <summary>
        /// The checks here use the Unicode tests char.IsLetterOrDigit, IsDigit, IsLower and
        /// IsUpper. ASP.NET Identity's PasswordValidator uses its own virtual IsDigit, IsLower,
        /// IsUpper and IsLetterOrDigit, which cover the ASCII ranges only. So with
        /// RequireLowercase, "ÉCOLE1é" passes here through 'é' but fails there. With
        /// RequireNonLetterOrDigit, "passwörd" fails here but passes there, because the library
        /// counts 'ö' as a non letter or digit.
        /// </summary>
        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength)
                errors.Add($"Passwords must be at least {RequiredLength} characters.");
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit))
                errors.Add("Passwords must have at least one non letter or digit character.");
            if (RequireDigit && !item.Any(char.IsDigit))
                errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && !item.Any(char.IsLower))
                errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            if (RequireUppercase && !item.Any(char.IsUpper))
                errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(string.Join(" ", errors)));
        }
    }
}
