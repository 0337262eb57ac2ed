// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core), which is not served here: the
// user manager as CALLAREL calls it (create with validation, password sign-in check, the sign-in
// identity with the user's roles and claims, roles and claims by user id), over the stores in 026.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        internal const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        internal const string SecurityStampClaimType = "AspNet.Identity.SecurityStamp";

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordValidator = new PasswordValidator { RequiredLength = 6 };
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }

        public IPasswordHasher PasswordHasher { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }

        public IIdentityValidator<string> PasswordValidator { get; set; }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            if (Store is IUserSecurityStampStore<TUser, TKey> stampStore)
                await stampStore.SetSecurityStampAsync(user, Guid.NewGuid().ToString());
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var passwordStore = Store as IUserPasswordStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserPasswordStore<TUser>.");
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (password == null) throw new ArgumentNullException(nameof(password));
            var result = await PasswordValidator.ValidateAsync(password);
            if (!result.Succeeded) return result;
            await passwordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
            return await CreateAsync(user);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            if (userName == null) throw new ArgumentNullException(nameof(userName));
            return Store.FindByNameAsync(userName);
        }

        /// <summary>The user with this name and password, or null.</summary>
        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await FindByNameAsync(userName);
            return user != null && await CheckPasswordAsync(user, password) ? user : null;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            var passwordStore = Store as IUserPasswordStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserPasswordStore<TUser>.");
            if (user == null) return false;
            var hash = await passwordStore.GetPasswordHashAsync(user);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        /// <summary>The sign-in identity: id, name, identity provider, security stamp, roles and the user's claims.</summary>
        public virtual async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, Convert.ToString(user.Id), ClaimValueTypes.String));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName, ClaimValueTypes.String));
            identity.AddClaim(new Claim(IdentityProviderClaimType, "ASP.NET Identity", ClaimValueTypes.String));
            if (Store is IUserSecurityStampStore<TUser, TKey> stampStore)
                identity.AddClaim(new Claim(SecurityStampClaimType, await stampStore.GetSecurityStampAsync(user)));
            if (Store is IUserRoleStore<TUser, TKey> roleStore)
                foreach (var role in await roleStore.GetRolesAsync(user))
                    identity.AddClaim(new Claim(ClaimTypes.Role, role, ClaimValueTypes.String));
            if (Store is IUserClaimStore<TUser, TKey> claimStore)
                identity.AddClaims(await claimStore.GetClaimsAsync(user));
            return identity;
        }

        public virtual async Task<IdentityResult> AddToRolesAsync(TKey userId, params string[] roles)
        {
            var roleStore = Store as IUserRoleStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserRoleStore<TUser>.");
            if (roles == null) throw new ArgumentNullException(nameof(roles));
            var user = await FindUserAsync(userId);
            var userRoles = await roleStore.GetRolesAsync(user);
            foreach (var role in roles)
            {
                if (userRoles.Contains(role)) return IdentityResult.Failed("User already in role.");
                await roleStore.AddToRoleAsync(user, role);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> AddClaimAsync(TKey userId, Claim claim)
        {
            var claimStore = Store as IUserClaimStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserClaimStore<TUser>.");
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            var user = await FindUserAsync(userId);
            await claimStore.AddClaimAsync(user, claim);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<Claim>> GetClaimsAsync(TKey userId)
        {
            var claimStore = Store as IUserClaimStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IUserClaimStore<TUser>.");
            return await claimStore.GetClaimsAsync(await FindUserAsync(userId));
        }

        private async Task<TUser> FindUserAsync(TKey userId) =>
            await FindByIdAsync(userId) ?? throw new InvalidOperationException($"UserId not found: {userId}.");

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each call disposes the store again, and nothing marks the manager as disposed, so its
        /// other methods keep working afterwards. ASP.NET Identity disposes the store only once and
        /// then throws ObjectDisposedException from its public methods.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) Store.Dispose();
        }
    }

    /// <summary>The synchronous forms of the user manager's calls.</summary>
    public static class UserManagerExtensions
    {
        /// <summary>
        /// A null manager shows up only from inside the task, as a NullReferenceException. ASP.NET
        /// Identity's synchronous extensions check it first and throw ArgumentNullException.
        /// AddClaim and Find below behave the same way.
        /// </summary>
        public static IdentityResult AddToRoles<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId, params string[] roles)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => RunSync(() => manager.AddToRolesAsync(userId, roles));

        public static IdentityResult AddClaim<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId, Claim claim)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => RunSync(() => manager.AddClaimAsync(userId, claim));

        public static TUser Find<TUser, TKey>(this UserManager<TUser, TKey> manager, string userName, string password)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => RunSync(() => manager.FindAsync(userName, password));

        // Run on the thread pool, so a request's synchronization context cannot deadlock the wait.
        private static T RunSync<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
    }

    public static class IdentityExtensions
    {
        /// <summary>The user id claim (NameIdentifier) of a claims identity, else null.</summary>
        public static string GetUserId(this IIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            return (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
}
