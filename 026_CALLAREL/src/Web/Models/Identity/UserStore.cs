/*
 * Implements the ASP.NET Identity user-store interfaces (users, passwords, external logins,
 * claims, roles, security stamps, email, two-factor, lockout) over one Entity Framework context,
 * plus per-user key/value settings. The finders eager-load each user's logins, roles and claims,
 * and the getters then read those navigation collections in memory. Some methods write to the
 * database at once: CreateAsync, UpdateAsync, both delete paths, AddClaimAsync, RemoveClaimAsync,
 * SetExternalLogin and SetUserSetting. The other setters only change the tracked entity, so a
 * caller must follow them with UpdateAsync, or another save on the same context, for the change to
 * persist.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using CALLAREL.IdentityModels;
using System.Linq.Expressions;

namespace CALLAREL.Web.Models.Identity
{
  /// <summary>
  /// Every user is keyed by Guid, and every method goes through the single context given to the
  /// constructor; the Obsolete attribute makes the compiler warn wherever this class is used.
  /// </summary>
  [Obsolete("Use CallarelUserStore or CallarelUserStore_Slim instead")]
  public class UserStore : IQueryableUserStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserPasswordStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserLoginStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserClaimStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserRoleStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserSecurityStampStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserEmailStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserTwoFactorStore<CALLAREL.LORRAZO.DAL.user, Guid>, IUserLockoutStore<CALLAREL.LORRAZO.DAL.user, Guid>, CALLAREL.IdentityModels.ICallarelUserStore
  {
    /// <summary>
    /// Entities returned by the finders stay tracked by this context, which is why a later
    /// SaveChanges here also writes changes made by the setter-only methods.
    /// </summary>
    private readonly ApplicationDbContext _db;
    public UserStore(ApplicationDbContext db)
    {
      if (db == null)
        throw new ArgumentNullException("db");
      this._db = db;
    }

    /// <summary>
    /// Exposes the DbSet directly as a query, so callers' filters are translated to SQL; unlike the
    /// finders, it applies no Include.
    /// </summary>
    public IQueryable<CALLAREL.LORRAZO.DAL.user> Users => (IQueryable<CALLAREL.LORRAZO.DAL.user>) this._db.users;

    public Task CreateAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      this._db.users.Add(user);
      this._db.SaveChanges();
      // Reloading after the save re-reads the row into the same entity, so values the database
      // fills in become visible to the caller.
      this._db.Entry<CALLAREL.LORRAZO.DAL.user>(user).Reload();
      // The save above is synchronous, so the returned task is already complete.
      return Task.FromResult<int>(0);
    }

    public Task DeleteAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      // This overload always throws; deletion has to go through an overload that names the user
      // who receives ownership.
      throw new NotImplementedException("Must use the DeleteAsync overload that accepts a user to transfer ownership to.");
    }

    /// <summary>
    /// Each dependent collection is copied to an array before the loop, because removing an entity
    /// from its set can also take it out of the navigation collection that is being enumerated.
    /// </summary>
    public Task DeleteAsync(CALLAREL.LORRAZO.DAL.user user, Guid transferOwnershipToUserID)
    {
      foreach (CALLAREL.LORRAZO.DAL.user_claim user_claim in ((IEnumerable<CALLAREL.LORRAZO.DAL.user_claim>) user.user_claim).ToArray<CALLAREL.LORRAZO.DAL.user_claim>())
        this._db.user_claim.Remove(user_claim);
      foreach (CALLAREL.LORRAZO.DAL.user_login user_login in ((IEnumerable<CALLAREL.LORRAZO.DAL.user_login>) user.user_login).ToArray<CALLAREL.LORRAZO.DAL.user_login>())
        this._db.user_login.Remove(user_login);
      foreach (CALLAREL.LORRAZO.DAL.user_role user_role in ((IEnumerable<CALLAREL.LORRAZO.DAL.user_role>) user.user_role).ToArray<CALLAREL.LORRAZO.DAL.user_role>())
        this._db.user_role.Remove(user_role);
      foreach (CALLAREL.LORRAZO.DAL.user_setting userSetting in ((IEnumerable<CALLAREL.LORRAZO.DAL.user_setting>) user.user_setting).ToArray<CALLAREL.LORRAZO.DAL.user_setting>())
        this._db.user_setting.Remove(userSetting);
      // Templates are kept and reassigned to the given user instead of being deleted, so they
      // survive the owner's removal.
      foreach (CALLAREL.LORRAZO.DAL.template template in (IEnumerable<CALLAREL.LORRAZO.DAL.template>) user.template)
        template.owner_id = transferOwnershipToUserID;
      // The user row is marked for deletion after all of its dependents, and everything is written
      // by the same save.
      this._db.users.Remove(user);
      int num = this._db.SaveChanges();
      Console.Error.WriteLine("Error: " + num.ToString());
      return this._db.SaveChangesAsync();
    }

    public Task DeleteAsync(Guid userId, Guid transferOwnershipToUserID)
    {
      // Looks the user up with FindByIdAsync and blocks on its Result before delegating to the
      // two-argument overload.
      return this.DeleteAsync(this.FindByIdAsync(userId).Result, transferOwnershipToUserID);
    }

    public void SetExternalLogin(Guid userId, string provider, string key)
    {
      // An unknown userId makes this a silent no-op rather than an error.
      if (this._db.users.FirstOrDefault<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (x => x.Id == userId)) == null)
        return;
      CALLAREL.LORRAZO.DAL.user_login entity = new CALLAREL.LORRAZO.DAL.user_login()
      {
        user_id = userId,
        login_provider = provider,
        provider_key = key
      };
      // The login row is saved immediately, unlike AddLoginAsync, which only adds it to the user's
      // collection; no check is made for an existing identical provider/key pair.
      this._db.user_login.Add(entity);
      this._db.SaveChanges();
    }

    public Task<CALLAREL.LORRAZO.DAL.user> FindByIdAsync(Guid userId)
    {
      // Eager-loads logins, roles and claims so GetLoginsAsync, GetRolesAsync and GetClaimsAsync
      // can work on the returned entity without further queries; the result is null when no row
      // matches.
      return this._db.users.Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>>) (u => u.user_login)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>>) (u => u.user_role)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>>) (u => u.user_claim)).FirstOrDefaultAsync<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (u => u.Id.Equals(userId)));
    }

    public Task<CALLAREL.LORRAZO.DAL.user> FindByNameAsync(string userName)
    {
      // Same includes as FindByIdAsync; the name comparison is translated to SQL and the first
      // matching row wins.
      return this._db.users.Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>>) (u => u.user_login)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>>) (u => u.user_role)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>>) (u => u.user_claim)).FirstOrDefaultAsync<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (u => u.user_name == userName));
    }

    public Task UpdateAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      // Marking the whole entry Modified makes the save write every scalar column, and the save
      // also flushes pending changes from this context, e.g. SetEmailAsync followed by UpdateAsync
      // persists the new email.
      this._db.Entry<CALLAREL.LORRAZO.DAL.user>(user).State = EntityState.Modified;
      return this._db.SaveChangesAsync();
    }

    public Task<string> GetPasswordHashAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Returns the stored hash; hashing and verification are left to the caller.
      return Task.FromResult<string>(user.password_hash);
    }

    /// <summary>
    /// A null hash means the user has no password.
    /// </summary>
    public Task<bool> HasPasswordAsync(CALLAREL.LORRAZO.DAL.user user) => Task.FromResult<bool>(user.password_hash != null);

    public Task SetPasswordHashAsync(CALLAREL.LORRAZO.DAL.user user, string passwordHash)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Only the entity changes here; the new hash reaches the database with the next save,
      // normally through UpdateAsync.
      user.password_hash = passwordHash;
      return Task.FromResult<int>(0);
    }

    public Task AddLoginAsync(CALLAREL.LORRAZO.DAL.user user, UserLoginInfo login)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (login == null)
        throw new ArgumentNullException(nameof (login));
      CALLAREL.LORRAZO.DAL.user_login userLogin = new CALLAREL.LORRAZO.DAL.user_login();
      userLogin.user_id = user.Id;
      userLogin.login_provider = login.LoginProvider;
      userLogin.provider_key = login.ProviderKey;
      CALLAREL.LORRAZO.DAL.user_login entity = userLogin;
      // The login is added to the navigation collection only, so it is inserted on the next save
      // of this context.
      user.user_login.Add(entity);
      return Task.FromResult<int>(0);
    }

    /// <summary>
    /// Uses two queries: the first finds the login row for the provider/key pair, the second loads
    /// its user with the same includes as the other finders; it returns null when no login matches.
    /// </summary>
    public async Task<CALLAREL.LORRAZO.DAL.user> FindAsync(UserLoginInfo login)
    {
      if (login == null)
        throw new ArgumentNullException(nameof (login));
      // The provider and key are copied into locals so the query compares against plain string
      // values.
      string provider = login.LoginProvider;
      string key = login.ProviderKey;
      CALLAREL.LORRAZO.DAL.user_login foundLogin = await this._db.user_login.FirstOrDefaultAsync<CALLAREL.LORRAZO.DAL.user_login>((Expression<Func<CALLAREL.LORRAZO.DAL.user_login, bool>>) (l => l.login_provider == provider && l.provider_key == key));
      CALLAREL.LORRAZO.DAL.user_login userLogin = foundLogin;
      return userLogin == null ? (CALLAREL.LORRAZO.DAL.user) null : await this._db.users.Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>>) (u => u.user_login)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>>) (u => u.user_role)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>>) (u => u.user_claim)).FirstOrDefaultAsync<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (u => u.Id.Equals(userLogin.user_id)));
    }

    public Task<IList<UserLoginInfo>> GetLoginsAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Projects the already loaded collection, so it reflects unsaved additions and removals; a
      // user with no logins yields an empty list.
      return Task.FromResult<IList<UserLoginInfo>>((IList<UserLoginInfo>) ((IEnumerable<CALLAREL.LORRAZO.DAL.user_login>) user.user_login).Select<CALLAREL.LORRAZO.DAL.user_login, UserLoginInfo>((Func<CALLAREL.LORRAZO.DAL.user_login, UserLoginInfo>) (l => new UserLoginInfo(l.login_provider, l.provider_key))).ToList<UserLoginInfo>());
    }

    /// <summary>
    /// Reads the logins straight from the database by user id, without needing a loaded user
    /// entity.
    /// </summary>
    public IList<UserLoginInfo> GetLogins(Guid userID)
    {
      IQueryable<CALLAREL.LORRAZO.DAL.user_login> source = this._db.user_login.Where<CALLAREL.LORRAZO.DAL.user_login>((Expression<Func<CALLAREL.LORRAZO.DAL.user_login, bool>>) (ul => ul.user_id == userID));
      // AsEnumerable moves the projection into memory, because Entity Framework cannot translate a
      // call to the UserLoginInfo constructor into SQL.
      return (IList<UserLoginInfo>) source.AsEnumerable<CALLAREL.LORRAZO.DAL.user_login>().Select<CALLAREL.LORRAZO.DAL.user_login, UserLoginInfo>((Func<CALLAREL.LORRAZO.DAL.user_login, UserLoginInfo>) (l => new UserLoginInfo(l.login_provider, l.provider_key))).ToList<UserLoginInfo>();
    }

    public Task RemoveLoginAsync(CALLAREL.LORRAZO.DAL.user user, UserLoginInfo login)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (login == null)
        throw new ArgumentNullException(nameof (login));
      string provider = login.LoginProvider;
      string key = login.ProviderKey;
      // SingleOrDefault throws InvalidOperationException if the collection holds two logins with
      // the same provider and key; a pair that is not found is ignored.
      CALLAREL.LORRAZO.DAL.user_login entity = ((IEnumerable<CALLAREL.LORRAZO.DAL.user_login>) user.user_login).SingleOrDefault<CALLAREL.LORRAZO.DAL.user_login>((Func<CALLAREL.LORRAZO.DAL.user_login, bool>) (l => l.login_provider == provider && l.provider_key == key));
      if (entity != null)
        user.user_login.Remove(entity);
      return Task.FromResult<int>(0);
    }

    public Task AddClaimAsync(CALLAREL.LORRAZO.DAL.user user, Claim claim)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (claim == null)
        throw new ArgumentNullException(nameof (claim));
      CALLAREL.LORRAZO.DAL.user_claim userClaim = new CALLAREL.LORRAZO.DAL.user_claim();
      userClaim.user_id = user.Id;
      userClaim.claim_type = claim.Type;
      userClaim.claim_value = claim.Value;
      CALLAREL.LORRAZO.DAL.user_claim entity = userClaim;
      // The claim is added to the collection and the returned task is the save itself, so it is
      // written immediately together with any other pending changes on the context.
      user.user_claim.Add(entity);
      return this._db.SaveChangesAsync();
    }

    public Task<IList<Claim>> GetClaimsAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Builds a new Claim from each stored type and value; a user without claims gives an empty
      // list.
      return Task.FromResult<IList<Claim>>((IList<Claim>) ((IEnumerable<CALLAREL.LORRAZO.DAL.user_claim>) user.user_claim).Select<CALLAREL.LORRAZO.DAL.user_claim, Claim>((Func<CALLAREL.LORRAZO.DAL.user_claim, Claim>) (c => new Claim(c.claim_type, c.claim_value))).ToList<Claim>());
    }

    public Task RemoveClaimAsync(CALLAREL.LORRAZO.DAL.user user, Claim claim)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (claim == null)
        throw new ArgumentNullException(nameof (claim));
      // First pass removes matches from the loaded collection; a claim matches only when both
      // value and type are equal, and every duplicate is removed. The list is copied before the
      // loop so removal does not disturb the enumeration.
      foreach (CALLAREL.LORRAZO.DAL.user_claim user_claim in ((IEnumerable<CALLAREL.LORRAZO.DAL.user_claim>) ((IEnumerable<CALLAREL.LORRAZO.DAL.user_claim>) user.user_claim).Where<CALLAREL.LORRAZO.DAL.user_claim>((Func<CALLAREL.LORRAZO.DAL.user_claim, bool>) (uc => uc.claim_value == claim.Value && uc.claim_type == claim.Type)).ToList<CALLAREL.LORRAZO.DAL.user_claim>()))
        user.user_claim.Remove(user_claim);
      // Second pass queries the database for this user's matching claims and marks each one
      // deleted, so rows that were never loaded into the collection are removed as well.
      foreach (CALLAREL.LORRAZO.DAL.user_claim user_claim in this._db.user_claim.Where<CALLAREL.LORRAZO.DAL.user_claim>((Expression<Func<CALLAREL.LORRAZO.DAL.user_claim, bool>>) (uc => uc.user_id.Equals(user.Id) && uc.claim_value == claim.Value && uc.claim_type == claim.Type)).ToList<CALLAREL.LORRAZO.DAL.user_claim>())
        this._db.user_claim.Remove(user_claim);
      Task task = this._db.SaveChangesAsync();
      return task;
    }

    public Task AddToRoleAsync(CALLAREL.LORRAZO.DAL.user user, string roleName)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // A blank role name is treated as nothing to add, whereas IsInRoleAsync and
      // RemoveFromRoleAsync throw for it.
      if (string.IsNullOrWhiteSpace(roleName))
        return Task.FromResult<int>(0);
      // Checks the database, through the role navigation, for an existing membership;
      // SingleOrDefault throws if more than one row matches.
      CALLAREL.LORRAZO.DAL.user_role entity1 = this._db.user_role.SingleOrDefault<CALLAREL.LORRAZO.DAL.user_role>((Expression<Func<CALLAREL.LORRAZO.DAL.user_role, bool>>) (r => r.user_id == user.Id && r.role.role_name == roleName));
      if (entity1 == null)
      {
        CALLAREL.LORRAZO.DAL.role entity2 = this._db.roles.SingleOrDefault<CALLAREL.LORRAZO.DAL.role>((Expression<Func<CALLAREL.LORRAZO.DAL.role, bool>>) (r => r.role_name == roleName));
        // A role name with no role row is rejected with ArgumentException instead of being
        // created.
        if (entity2 == null)
          throw new ArgumentException("Role " + roleName + " not defined");
        entity1 = new CALLAREL.LORRAZO.DAL.user_role()
        {
          role = entity2,
          role_id = entity2.role_id,
          user_id = user.Id
        };
        // The membership is added to the collection only and is inserted on the next save of this
        // context.
        user.user_role.Add(entity1);
      }
      return Task.FromResult<int>(0);
    }

    public Task<IList<string>> GetRolesAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Maps each membership to its role's role_name, in collection order.
      return Task.FromResult<IList<string>>((IList<string>) ((IEnumerable<CALLAREL.LORRAZO.DAL.user_role>) user.user_role).Select<CALLAREL.LORRAZO.DAL.user_role, string>((Func<CALLAREL.LORRAZO.DAL.user_role, string>) (ur => ur.role.role_name)).ToList<string>());
    }

    public Task<bool> IsInRoleAsync(CALLAREL.LORRAZO.DAL.user user, string roleName)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (string.IsNullOrWhiteSpace(roleName))
        throw new ArgumentNullException(nameof (roleName));
      // Runs as a database query against the role's Name rather than against the loaded
      // collection, so memberships that are added but not yet saved are not seen.
      return Task.FromResult<bool>(this._db.users.Any<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (u => u.Id == user.Id && u.user_role.Any<CALLAREL.LORRAZO.DAL.user_role>((Func<CALLAREL.LORRAZO.DAL.user_role, bool>) (r => r.role.Name == roleName)))));
    }

    public Task RemoveFromRoleAsync(CALLAREL.LORRAZO.DAL.user user, string roleName)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      if (string.IsNullOrWhiteSpace(roleName))
        throw new ArgumentNullException(nameof (roleName));
      // Searches the loaded collection; SingleOrDefault throws if two memberships share the name,
      // and a missing membership is ignored.
      CALLAREL.LORRAZO.DAL.user_role entity = ((IEnumerable<CALLAREL.LORRAZO.DAL.user_role>) user.user_role).SingleOrDefault<CALLAREL.LORRAZO.DAL.user_role>((Func<CALLAREL.LORRAZO.DAL.user_role, bool>) (r => r.role.role_name == roleName));
      if (entity != null)
        user.user_role.Remove(entity);
      return Task.FromResult<int>(0);
    }

    public Task<string> GetSecurityStampAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      return Task.FromResult<string>(user.security_stamp);
    }

    public Task SetSecurityStampAsync(CALLAREL.LORRAZO.DAL.user user, string stamp)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // The new stamp is stored on the entity only, and persists with the next save.
      user.security_stamp = stamp;
      return Task.FromResult<int>(0);
    }

    public Task<CALLAREL.LORRAZO.DAL.user> FindByEmailAsync(string email)
    {
      // Same includes as the other finders; the first user whose email equals the argument is
      // returned, or null if none does.
      return this._db.users.Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_login>>>) (u => u.user_login)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_role>>>) (u => u.user_role)).Include<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>((Expression<Func<CALLAREL.LORRAZO.DAL.user, ICollection<CALLAREL.LORRAZO.DAL.user_claim>>>) (u => u.user_claim)).FirstOrDefaultAsync<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (u => u.email == email));
    }

    public Task<string> GetEmailAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      return Task.FromResult<string>(user.email);
    }

    public Task<bool> GetEmailConfirmedAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      return Task.FromResult<bool>(user.email_confirmed);
    }

    public Task SetEmailAsync(CALLAREL.LORRAZO.DAL.user user, string email)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Changing the email does not reset email_confirmed; each flag is set on its own and saved
      // later.
      user.email = email;
      return Task.FromResult<int>(0);
    }

    public Task SetEmailConfirmedAsync(CALLAREL.LORRAZO.DAL.user user, bool confirmed)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      user.email_confirmed = confirmed;
      return Task.FromResult<int>(0);
    }

    /// <summary>
    /// Two-factor is always reported as off, whatever is stored.
    /// </summary>
    public Task<bool> GetTwoFactorEnabledAsync(CALLAREL.LORRAZO.DAL.user user) => Task.FromResult<bool>(false);

    /// <summary>
    /// The requested setting is ignored and nothing is stored.
    /// </summary>
    public Task SetTwoFactorEnabledAsync(CALLAREL.LORRAZO.DAL.user user, bool enabled) => Task.FromResult<int>(0);

    public Task<int> GetAccessFailedCountAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      return Task.FromResult<int>(user.access_failed_count);
    }

    public Task<bool> GetLockoutEnabledAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      return Task.FromResult<bool>(user.lockout_enabled);
    }

    public Task<DateTimeOffset> GetLockoutEndDateAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // A null end date becomes default(DateTimeOffset), which equals DateTimeOffset.MinValue; a
      // stored value is marked as UTC, so the result carries a zero offset.
      return Task.FromResult<DateTimeOffset>(!user.lockout_end_date.HasValue ? new DateTimeOffset() : new DateTimeOffset(DateTime.SpecifyKind(user.lockout_end_date.Value, DateTimeKind.Utc)));
    }

    public Task<int> IncrementAccessFailedCountAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Increments the in-memory count and returns the new value, e.g. 2 becomes 3; the count is
      // saved later.
      ++user.access_failed_count;
      return Task.FromResult<int>(user.access_failed_count);
    }

    public Task ResetAccessFailedCountAsync(CALLAREL.LORRAZO.DAL.user user)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      // Reset only on the entity; it needs a save to persist.
      user.access_failed_count = 0;
      return Task.FromResult<int>(0);
    }

    public Task SetLockoutEnabledAsync(CALLAREL.LORRAZO.DAL.user user, bool enabled)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      user.lockout_enabled = enabled;
      return Task.FromResult<int>(0);
    }

    public Task SetLockoutEndDateAsync(CALLAREL.LORRAZO.DAL.user user, DateTimeOffset lockoutEnd)
    {
      if (user == null)
        throw new ArgumentNullException(nameof (user));
      CALLAREL.LORRAZO.DAL.user user1 = user;
      DateTime? nullable1;
      // MinValue is stored as null, so a value round-trips through the getter: null reads as
      // MinValue and MinValue writes back as null.
      if (!(lockoutEnd == DateTimeOffset.MinValue))
        nullable1 = new DateTime?(lockoutEnd.UtcDateTime);
      else
        nullable1 = new DateTime?();
      DateTime? nullable2 = nullable1;
      user1.lockout_end_date = nullable2;
      return Task.FromResult<int>(0);
    }

    /// <summary>
    /// Inserts or updates one setting per user and key, and saves immediately; an unknown userId
    /// makes it a silent no-op.
    /// </summary>
    public void SetUserSetting(Guid userId, string key, string value)
    {
      CALLAREL.LORRAZO.DAL.user user = this._db.users.FirstOrDefault<CALLAREL.LORRAZO.DAL.user>((Expression<Func<CALLAREL.LORRAZO.DAL.user, bool>>) (x => x.Id == userId));
      if (user == null)
        return;
      // SingleOrDefault throws if two rows exist for the same user and key.
      CALLAREL.LORRAZO.DAL.user_setting user_setting = this._db.user_setting.SingleOrDefault<CALLAREL.LORRAZO.DAL.user_setting>((Expression<Func<CALLAREL.LORRAZO.DAL.user_setting, bool>>) (s => s.user_id == userId && s.user_setting_key == key));
      if (user_setting == null)
      {
        CALLAREL.LORRAZO.DAL.user_setting entity = new CALLAREL.LORRAZO.DAL.user_setting()
        {
          user_id = new Guid?(userId),
          user_setting_key = key,
          user_setting_value = value
        };
        this._db.user_setting.Add(entity);
      }
      else
        user_setting.user_setting_value = value;
      this._db.SaveChanges();
    }

    public string GetUserSetting(Guid userId, string key)
    {
      CALLAREL.LORRAZO.DAL.user_setting user_setting = this._db.user_setting.SingleOrDefault<CALLAREL.LORRAZO.DAL.user_setting>((Expression<Func<CALLAREL.LORRAZO.DAL.user_setting, bool>>) (s => s.user_id == userId && s.user_setting_key == key));
      // Returns null both when no row exists and when the stored value is null; callers cannot
      // tell these cases apart.
      return user_setting == null ? (string) null : user_setting.user_setting_value;
    }

    public List<CALLAREL.LORRAZO.DAL.user_setting> GetAllUserSettings(string key)
    {
      // Returns the settings of all users for this key, not just one user's.
      return this._db.user_setting.Where<CALLAREL.LORRAZO.DAL.user_setting>((Expression<Func<CALLAREL.LORRAZO.DAL.user_setting, bool>>) (s => s.user_setting_key == key))?.ToList<CALLAREL.LORRAZO.DAL.user_setting>();
    }

    /// <summary>
    /// The context is not disposed here, so whoever created it keeps ownership of its lifetime.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
        return;
    }
  }
}
