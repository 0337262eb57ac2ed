// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core), which is not served here:
// the user/role and store interfaces, as CALLAREL's entities (016) and stores (026) implement them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Unlike Identity 2, this stub declares only the generic-keyed forms. The string-keyed
    /// shorthands such as IUser and IUserStore&lt;TUser&gt;, and stores such as
    /// IUserPhoneNumberStore, are absent here.
    /// </summary>
    public interface IUser<out TKey>
    {
        TKey Id { get; }
        string UserName { get; set; }
    }

    public interface IRole<out TKey>
    {
        TKey Id { get; }
        string Name { get; set; }
    }

    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task DeleteAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IQueryableUserStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        IQueryable<TUser> Users { get; }
    }

    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<bool> HasPasswordAsync(TUser user);
    }

    public interface IUserLoginStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddLoginAsync(TUser user, UserLoginInfo login);
        Task RemoveLoginAsync(TUser user, UserLoginInfo login);
        Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user);
        Task<TUser> FindAsync(UserLoginInfo login);
    }

    public interface IUserClaimStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<Claim>> GetClaimsAsync(TUser user);
        Task AddClaimAsync(TUser user, Claim claim);
        Task RemoveClaimAsync(TUser user, Claim claim);
    }

    public interface IUserRoleStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddToRoleAsync(TUser user, string roleName);
        Task RemoveFromRoleAsync(TUser user, string roleName);
        Task<IList<string>> GetRolesAsync(TUser user);
        Task<bool> IsInRoleAsync(TUser user, string roleName);
    }

    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetSecurityStampAsync(TUser user, string stamp);
        Task<string> GetSecurityStampAsync(TUser user);
    }

    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetEmailAsync(TUser user, string email);
        Task<string> GetEmailAsync(TUser user);
        Task<bool> GetEmailConfirmedAsync(TUser user);
        Task SetEmailConfirmedAsync(TUser user, bool confirmed);
        Task<TUser> FindByEmailAsync(string email);
    }

    public interface IUserTwoFactorStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetTwoFactorEnabledAsync(TUser user, bool enabled);
        Task<bool> GetTwoFactorEnabledAsync(TUser user);
    }

    public interface IUserLockoutStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user);
        Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd);
        Task<int> IncrementAccessFailedCountAsync(TUser user);
        Task ResetAccessFailedCountAsync(TUser user);
        Task<int> GetAccessFailedCountAsync(TUser user);
        Task<bool> GetLockoutEnabledAsync(TUser user);
        Task SetLockoutEnabledAsync(TUser user, bool enabled);
    }

    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : IRole<TKey>
    {
        Task CreateAsync(TRole role);
        Task UpdateAsync(TRole role);
        Task DeleteAsync(TRole role);
        Task<TRole> FindByIdAsync(TKey roleId);
        Task<TRole> FindByNameAsync(string roleName);
    }

    public interface IQueryableRoleStore<TRole, in TKey> : IRoleStore<TRole, TKey> where TRole : IRole<TKey>
    {
        IQueryable<TRole> Roles { get; }
    }

    public sealed class UserLoginInfo
    {
        public UserLoginInfo(string loginProvider, string providerKey)
        {
            LoginProvider = loginProvider;
            ProviderKey = providerKey;
        }

        public string LoginProvider { get; set; }

        public string ProviderKey { get; set; }
    }
}
