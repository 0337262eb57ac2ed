/*
 * Stores ASP.NET Identity users, logins, claims, roles, lockout data and per-user key/value
 * settings through one Entity Framework context given to the constructor. Every method runs
 * synchronously against that context and returns an already-completed task. CreateAsync,
 * UpdateAsync, the DeleteAsync overloads, SetExternalLogin and SetUserSetting call SaveChanges
 * themselves. The Identity setters, counters and add/remove methods only change the tracked user
 * or mark rows, so a later SaveChanges, such as the one in UpdateAsync, writes them. Lookups by
 * id, name and email eager-load logins, roles and claims, and the getters that read those
 * collections rely on that. Deleting needs a second user id, and the deleted user's templates are
 * handed to that user.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.IdentityModels;
using CALLAREL;

namespace CALLAREL.Web.Models.Identity
{
    // Implements all required interfaces for ASP.NET Identity
    public class CallarelUserStore : ICallarelUserStore, IQueryableUserStore<user, Guid>, IUserPasswordStore<user, Guid>, IUserLoginStore<user, Guid>, IUserClaimStore<user, Guid>, IUserRoleStore<user, Guid >, IUserSecurityStampStore<user, Guid>, IUserEmailStore<user, Guid>, IUserTwoFactorStore<user, Guid>, IUserLockoutStore<user, Guid>
    {
        /// <summary>
        /// Shared context that every member reads and writes. Changes left pending by one method
        /// are saved by whichever method next calls SaveChanges on it.
        /// </summary>
        private readonly ApplicationDbContext _db;

        public CallarelUserStore(ApplicationDbContext db)
        {
            // A null context is rejected here, so no other member has to check _db.
            if (db == null)
                throw new ArgumentNullException("db");
            _db = db;
        }

        #region IQueryableUserStore<user, Guid> Members
        public IQueryable<user> Users
        {
            // Exposes the DbSet as a query with no eager loading, so navigation collections on
            // users from here are not loaded up front the way FindByIdAsync loads them.
            get { return _db.users; }
        }

        public Task CreateAsync(user user)
        {
            _db.users.Add(user);
            // Saves at once, unlike most members. Task.FromResult(0) only wraps the finished
            // synchronous work in a completed task.
            _db.SaveChanges();
            return Task.FromResult(0);
        }

        public Task DeleteAsync(user user)
        {
            // The Identity interface overload always throws, so callers have to supply a user to
            // take over ownership.
            throw new NotImplementedException("Must use the DeleteAsync overload that accepts a user to transfer ownership to.");
        }

        public Task DeleteAsync(user user, Guid transferOwnershipToUserID)
        {
            //To prevent orphaned records we'll transfer all parent records to another user
            foreach (user_claim record in user.user_claim.ToArray())
                _db.user_claim.Remove(record);
            // ToArray copies each collection first, because removing an entity from its DbSet
            // while enumerating the live navigation collection would modify it during the loop.
            foreach (user_login record in user.user_login.ToArray())
                _db.user_login.Remove(record);
            foreach (user_role record in user.user_role.ToArray())
                _db.user_role.Remove(record);
            foreach (user_setting record in user.user_setting.ToArray())
                _db.user_setting.Remove(record);
            // Templates are reassigned rather than removed, so this loop changes no collection and
            // needs no copy.
            foreach (template record in user.template)
                record.owner_id = transferOwnershipToUserID;
            // The user is removed only after its child rows, and a single SaveChanges writes all
            // the deletes and owner changes together.
            _db.users.Remove(user);
            _db.SaveChanges();
            return Task.FromResult(0);
        }

        public Task DeleteAsync(Guid userId, Guid transferOwnershipToUserID)
        {
            // Reading .Result does not block, because FindByIdAsync returns a task that is already
            // completed.
            user user = FindByIdAsync(userId).Result;
            return DeleteAsync(user, transferOwnershipToUserID);
        }
        #endregion

        public void SetExternalLogin(Guid userId, string provider, string key)
        {
            // Unknown user ids are ignored silently. Otherwise the login row is added and saved
            // immediately.
            var user = _db.users.FirstOrDefault(x => x.Id == userId);
            if (user != null)
            {
                user_login login = new user_login() { user_id = userId, login_provider = provider, provider_key = key };
                _db.user_login.Add(login);
                _db.SaveChanges();
            }
        }

        #region IUserStore<user, Guid> Members
        public Task<user> FindByIdAsync(Guid userId)
        {
            // Eager-loading logins, roles and claims lets GetLoginsAsync, GetClaimsAsync,
            // GetRolesAsync and RemoveLoginAsync work from the user's collections without further
            // queries.
            var user = _db.users
                .Include(u => u.user_login)
                .Include(u => u.user_role)
                .Include(u => u.user_claim)
                .FirstOrDefault(u => u.Id.Equals(userId));
            return Task.FromResult(user);
        }

        public Task<user> FindByNameAsync(string userName)
        {
            //Linq to entity does not apply the ordinal comparison so we can't do an Equals test here
            var user = _db.users
                .Include(u => u.user_login)
                .Include(u => u.user_role)
                .Include(u => u.user_claim)
                .FirstOrDefault(u => u.user_name == userName);
            return Task.FromResult(user);
        }

        public Task UpdateAsync(user user)
        {
            // Marking the whole entity Modified makes SaveChanges write every scalar column. It
            // also flushes any changes the setter methods left pending on the context.
            _db.Entry(user).State = EntityState.Modified;
            _db.SaveChanges();
            return Task.FromResult(0);
        }
        #endregion

        #region IUserPasswordStore<user, Guid> Members
        // Password methods
        public Task<string> GetPasswordHashAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            return Task.FromResult(user.password_hash);
        }

        public Task<bool> HasPasswordAsync(user user)
        {
            // Only a null hash counts as having no password, so an empty string still reports
            // true.
            return Task.FromResult(user.password_hash != null);
        }

        public Task SetPasswordHashAsync(user user, string passwordHash)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Only the in-memory entity changes. The hash is stored when a later SaveChanges runs,
            // for example in UpdateAsync.
            user.password_hash = passwordHash;
            return Task.FromResult(0);
        }
        #endregion

        #region IUserLoginStore<user, Guid> Members
        // Login methods
        public Task AddLoginAsync(user user, UserLoginInfo login)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (login == null)
                throw new ArgumentNullException("login");

            var userLogin = new user_login { user_id = user.Id, login_provider = login.LoginProvider, provider_key = login.ProviderKey };
            // Adding the login to the navigation collection lets EF insert it on the next
            // SaveChanges. Nothing is saved here.
            user.user_login.Add(userLogin);
            return Task.FromResult(0);
        }

        public Task RemoveLoginAsync(user user, UserLoginInfo login)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (login == null)
                throw new ArgumentNullException("login");


            var provider = login.LoginProvider;
            var key = login.ProviderKey;
            // SingleOrDefault throws if the loaded collection holds two logins with the same
            // provider and key. No match is simply ignored.
            var userLogin = user.user_login.SingleOrDefault(l => l.login_provider == provider && l.provider_key == key);

            if (userLogin != null)
                user.user_login.Remove(userLogin);

            return Task.FromResult(0);
        }

        public Task<user> FindAsync(UserLoginInfo login)
        {
            if (login == null)
                throw new ArgumentNullException("login");

            var provider = login.LoginProvider;
            var key = login.ProviderKey;

            // The login row is found first, then the full user is loaded by its user_id through
            // FindByIdAsync, so the result has its collections loaded. When no login matches, the
            // result is a completed task holding null.
            var userLogin = _db.user_login.FirstOrDefault(_login =>
               _login.login_provider == provider &&
               _login.provider_key == key);

            if (userLogin == null)
                return Task.FromResult<user>(null);

            return FindByIdAsync(userLogin.user_id);
        }

        public Task<IList<UserLoginInfo>> GetLoginsAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Builds the result from the loaded collection, so it reflects logins added but not
            // yet saved.
            return Task.FromResult<IList<UserLoginInfo>>(user.user_login.Select(l => new UserLoginInfo(l.login_provider, l.provider_key)).ToList());
        }

        public IList<UserLoginInfo> GetLogins(Guid userID)
        {
            // Unlike GetLoginsAsync, this queries the database by id directly, so it needs no
            // loaded user and does not see unsaved logins.
            return this._db.user_login.Where(ul => ul.user_id == userID).Select(l => new UserLoginInfo(l.login_provider, l.provider_key)).ToList();
        }
        #endregion

        #region IUserClaimStore<user, Guid> Members
        // Claim methods       
        public Task AddClaimAsync(user user, Claim claim)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (claim == null)
                throw new ArgumentNullException("claim");

            var userClaim = new user_claim { user_id = user.Id, claim_type = claim.Type, claim_value = claim.Value };

            // Like AddLoginAsync, the claim is only attached to the collection and is inserted on
            // the next SaveChanges.
            user.user_claim.Add(userClaim);
            return Task.FromResult(0);
        }

        public Task<IList<Claim>> GetClaimsAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Each stored type/value pair becomes a new Claim. Issuer and other claim properties
            // are not stored, so they come back as defaults.
            return Task.FromResult<IList<Claim>>(user.user_claim.Select(c => new Claim(c.claim_type, c.claim_value)).ToList());
        }

        public Task RemoveClaimAsync(user user, Claim claim)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (claim == null)
                throw new ArgumentNullException("claim");

            // Matches on both type and value, so a claim with the same type and a different value
            // stays. ToList copies the matches before the collection is changed.
            foreach (user_claim uc in user.user_claim.Where(uc => uc.claim_value == claim.Value && uc.claim_type == claim.Type).ToList())
                user.user_claim.Remove(uc);

            // This second pass marks the matching database rows themselves as deleted in the
            // context, while the first pass only takes them out of the user's collection. Both
            // take effect at the next SaveChanges.
            foreach (user_claim uc in _db.user_claim.Where(uc => uc.user_id.Equals(user.Id) && uc.claim_value == claim.Value && uc.claim_type == claim.Type).ToList())
                _db.user_claim.Remove(uc);

            return Task.FromResult(0);
        }
        #endregion

        #region IUserRoleStore<user, Guid> Members
        // Role methods
        public Task AddToRoleAsync(user user, string roleName)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            // A blank role name is silently ignored here, while IsInRoleAsync and
            // RemoveFromRoleAsync throw for one.
            if (String.IsNullOrWhiteSpace(roleName))
                return Task.FromResult(0);

            var userRole = _db.user_role.SingleOrDefault(r => r.user_id == user.Id && r.role.role_name == roleName);

            // Adding only when no membership exists means repeated calls create no duplicate row.
            // A role name missing from the roles table throws ArgumentException instead.
            if (userRole == null)
            {
                var idr = _db.roles.SingleOrDefault(r => r.role_name == roleName);

                if (idr == null)
                    throw new ArgumentException(String.Format("Role {0} not defined", roleName));

                // Setting both the role reference and role_id links the new row to the loaded role
                // entity and to its key. It is inserted on the next SaveChanges.
                userRole = new user_role { role = idr, role_id = idr.role_id, user_id = user.Id };
                user.user_role.Add(userRole);
            }
            return Task.FromResult(0);
        }

        public Task<IList<string>> GetRolesAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // The user's loaded role rows are joined in memory with the roles set on role_id. For
            // example, rows with role ids 3 and 7 give the names of roles 3 and 7, and a row with
            // no matching role drops out.
            return Task.FromResult<IList<string>>(user.user_role.Join(_db.roles, ur => ur.role_id, r => r.role_id, (ur, r) => r.role_name).ToList());
        }

        public Task<bool> IsInRoleAsync(user user, string roleName)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (String.IsNullOrWhiteSpace(roleName))
                throw new ArgumentNullException("roleName");

            // This queries the database rather than the loaded collection, so a role added by
            // AddToRoleAsync but not yet saved is not reported.
            return Task.FromResult<bool>(_db.users.Any(u => u.Id == user.Id && u.user_role.Any(r => r.role.Name == roleName)));
        }

        public Task RemoveFromRoleAsync(user user, string roleName)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (String.IsNullOrWhiteSpace(roleName))
                throw new ArgumentNullException("roleName");

            // The membership row is only marked for deletion. It disappears from the database at
            // the next SaveChanges.
            var userRole = _db.user_role.SingleOrDefault(r => r.role.role_name == roleName && r.user_id == user.Id);
            if (userRole != null)
                _db.user_role.Remove(userRole);
            return Task.FromResult(0);
        }
        #endregion

        #region IUserSecurityStampStore<user, Guid> Members
        // Security stamp methods

        public Task<string> GetSecurityStampAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            return Task.FromResult(user.security_stamp);
        }

        public Task SetSecurityStampAsync(user user, string stamp)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Only the tracked entity changes. The new stamp is stored when a later SaveChanges
            // runs.
            user.security_stamp = stamp;
            return Task.FromResult(0);
        }
        #endregion

        #region IUserEmailStore<user, Guid> Members
        // Email methods
        public virtual Task<user> FindByEmailAsync(string email)
        {
            // An exact match on email, loaded with the same navigation collections as
            // FindByIdAsync. FirstOrDefault returns the first of any duplicate emails.
            var user = _db.users
                .Include(u => u.user_login)
                .Include(u => u.user_role)
                .Include(u => u.user_claim)
                .FirstOrDefault(u => u.email == email);
            return Task.FromResult(user);
        }

        public virtual Task<string> GetEmailAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.email);
        }

        public virtual Task<bool> GetEmailConfirmedAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            return Task.FromResult(user.email_confirmed);
        }

        public virtual Task SetEmailAsync(user user, string email)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            user.email = email;
            // Any email change, even to the same address, clears confirmation and has to be
            // confirmed again.
            user.email_confirmed = false;
            return Task.FromResult(0);
        }

        public virtual Task SetEmailConfirmedAsync(user user, bool confirmed)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            user.email_confirmed = confirmed;
            return Task.FromResult(0);
        }
        #endregion

        #region IUserTwoFactorStore<user, Guid> Members
        /// <summary>
        /// Two-factor sign-in is always reported as disabled, and the setter below discards the
        /// requested value.
        /// </summary>
        public Task<bool> GetTwoFactorEnabledAsync(user user) => Task.FromResult(false);
        public Task SetTwoFactorEnabledAsync(user user, bool enabled) => Task.FromResult(0);
        #endregion

        #region IUserLockoutStore<user, Guid> Members
        public Task<int> GetAccessFailedCountAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            return Task.FromResult<int>(user.access_failed_count);
        }

        public Task<bool> GetLockoutEnabledAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            return Task.FromResult<bool>(user.lockout_enabled);
        }

        public Task<DateTimeOffset> GetLockoutEndDateAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            //Need to specify UTC or the date will be returned to the caller as Local instead of UTC
            return Task.FromResult<DateTimeOffset>(user.lockout_end_date.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(user.lockout_end_date.Value, DateTimeKind.Utc)) : default(DateTimeOffset));
        }

        public Task<int> IncrementAccessFailedCountAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Returns the new count, for example 2 becomes 3. Like the other lockout setters, it
            // is stored only at the next SaveChanges.
            user.access_failed_count++;

            return Task.FromResult<int>(user.access_failed_count);
        }

        public Task ResetAccessFailedCountAsync(user user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            user.access_failed_count = 0;
            return Task.FromResult<int>(0);
        }

        public Task SetLockoutEnabledAsync(user user, bool enabled)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            user.lockout_enabled = enabled;
            return Task.FromResult<int>(0);
        }

        public Task SetLockoutEndDateAsync(user user, DateTimeOffset lockoutEnd)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Stores the instant as a UTC DateTime. For example, 10:00 at +02:00 is stored as
            // 08:00 and later read back as 08:00 at +00:00.
            user.lockout_end_date = lockoutEnd == DateTimeOffset.MinValue ? default(DateTime?) : lockoutEnd.UtcDateTime;
            return Task.FromResult<int>(0);
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern. Since Dispose(bool) releases nothing, calling Dispose
            // leaves the shared context usable.
            GC.SuppressFinalize(this);
        }

        // Dispose does nothing. We should not dispose the db context that was passed in, as
        // it may be in use elsewhere in the request.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {

            }
        }
        #endregion

        #region ICallarelUserStore Members
        public void SetUserSetting(Guid userId, string key, string value)
        {
            // Settings for an unknown user are ignored silently, with nothing saved.
            user userRecord = _db.users.FirstOrDefault(x => x.Id == userId);
            if (userRecord == null)
                return;

            // Updates the row if it exists and inserts one if not, so each user and key pair is
            // kept to a single row. SingleOrDefault throws if duplicates already exist.
            user_setting settingRecord = _db.user_setting.SingleOrDefault(s => s.user_id == userId && s.user_setting_key == key);
            if (settingRecord == null)
            {
                user_setting _setting = new user_setting()
                {
                    user_id = userId
                    , user_setting_key = key
                    , user_setting_value = value
                };
                _db.user_setting.Add(_setting);
            }
            else
            {
                settingRecord.user_setting_value = value;
            }
            // Saves immediately, which also writes any other changes pending on the shared
            // context.
            _db.SaveChanges();
        }

        public string GetUserSetting(Guid userId, string key)
        {
            // Returns null both when the setting is missing and when its stored value is null.
            return _db.user_setting.SingleOrDefault(s => s.user_id == userId && s.user_setting_key == key)?.user_setting_value;
        }

        public List<user_setting> GetAllUserSettings(string key)
        {
            // Collects the settings of every user that have this key, not the settings of one
            // user.
            var x = _db.user_setting.Where(s => s.user_setting_key == key);
            return x==null ? null : x.ToList();
        }
        #endregion
    }
}
