/*
 * Declares the Guid-keyed store contracts for ASP.NET Identity: a user store that joins the
 * standard user interfaces and adds deletion, external-login and per-user setting calls, and a
 * role store that adds nothing to the queryable one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.IdentityModels {
  public interface ICallarelUserStore
    : IQueryableUserStore<user, Guid>
      , IUserPasswordStore<user, Guid>
      , IUserLoginStore<user, Guid>
      , IUserClaimStore<user, Guid>
      , IUserRoleStore<user, Guid>
      , IUserSecurityStampStore<user, Guid>
      , IUserEmailStore<user, Guid>
      , IUserTwoFactorStore<user, Guid>
      , IUserLockoutStore<user, Guid>
  {
    /// <summary>
    /// The second id names the user who takes over what the deleted user owns.
    /// </summary>
    Task DeleteAsync(Guid userId, Guid transferOwnershipToUserID);
    void SetExternalLogin(Guid userId, string provider, string key);

    void SetUserSetting(Guid userId, string key, string value);
    string GetUserSetting(Guid userId, string key);

    List<user_setting> GetAllUserSettings(string key);
  }

  public interface ICallarelRoleStore
      : IQueryableRoleStore<role, Guid>
  {
  }
}
