/*
 * Stores and changes user accounts, their logins, claims, role links and key/value settings
 * through one Entity Framework context, in the shape of an ASP.NET Identity user store. Most
 * methods that save or query through the context first wait on one shared semaphore and release it
 * in a finally block, so on one instance only one such operation runs at a time. The semaphore is
 * not reentrant, so locked methods never call each other while holding it. FindAsync releases it
 * before calling FindByIdAsync, and the setter and lockout methods change the entity first and
 * then call UpdateAsync, which does the locking. Several members run without the semaphore: the
 * external-login and user-setting helpers, GetLogins, IsInRoleAsync, and the getters, which mostly
 * read the entity passed in.
 */
using CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Microsoft.AspNet.Identity;
using System.Security.Claims;
using System.Threading.Tasks;
using CALLAREL.IdentityModels;
using System.Threading;

namespace CALLAREL.Web.Models.Identity
{
    /// <summary>
    /// Using the normal CallarelUserStore can cause integrity issues if more than one 
    /// change to the user is made at the same time.
    /// 
    /// This user store ensures that only one change is performed at a time based on a Semaphore.
    /// </summary>
    public class CallarelUserStore_Slim : ICallarelUserStore
    {
        /// <summary>
        /// The one context every method reads and saves through. Entities returned by the Find
        /// methods are tracked by it, which is what lets later calls save changes made to them.
        /// </summary>
        private readonly ApplicationDbContext _db;
        /// <summary>
        /// Initial and maximum count of one, so at most one caller holds it at a time. It is not
        /// reentrant: a method that holds it and then awaits another method that waits on it would
        /// never resume.
        /// </summary>
        private readonly SemaphoreSlim _slim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Rejects a null context with ArgumentNullException, so every other member can use _db
        /// without checking it.
        /// </summary>
        public CallarelUserStore_Slim(ApplicationDbContext db)
        {
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }
            _db = db;
        }

        /// <summary>
        /// Exposes the context's user set directly. No related data is eager-loaded, and reading it
        /// does not take the semaphore.
        /// </summary>
        public IQueryable<user> Users
        {
            get { return _db.users; }
        }

        /// <summary>
        /// Runs under the semaphore. The reload overwrites the caller's object with the stored row,
        /// and an exception from saving still releases the semaphore through the finally block.
        /// </summary>
        public async Task CreateAsync(user user)
        {
            await _slim.WaitAsync();

            try
            {
                _db.users.Add(user);
                await _db.SaveChangesAsync();

                // load generated timestamp and other values
                await _db.Entry(user).ReloadAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Returns a faulted task instead of throwing, so the NotImplementedException surfaces only
        /// when the caller awaits the result.
        /// </summary>
        public Task DeleteAsync(user user) => Task.FromException(new NotImplementedException("Must use the DeleteAsync overload that accepts a user to transfer ownership to."));

        /// <summary>
        /// Deletes the user's claims, logins, role links and settings, hands every template to the
        /// given user ID, and removes the user, all in one SaveChangesAsync call. The related rows
        /// are found by walking the user's navigation collections, so only rows present in them are
        /// removed.
        /// </summary>
        public async Task DeleteAsync(user user, Guid transferOwnershipToUserID)
        {
            await _slim.WaitAsync();

            try
            {
                // mark associated user characteristics for deletion
                foreach (var claim in user.user_claim.ToArray())
                    _db.user_claim.Remove(claim);
                foreach (var login in user.user_login.ToArray())
                    _db.user_login.Remove(login);
                foreach (var role in user.user_role.ToArray())
                    _db.user_role.Remove(role);
                // These loops work on array copies, so removing a row from its set cannot
                // change the user's collection while it is being enumerated.
                foreach (var setting in user.user_setting.ToArray())
                    _db.user_setting.Remove(setting);

                // update owner of templates
                foreach (var template in user.template)
                    template.owner_id = transferOwnershipToUserID;

                // actual deletion
                _db.users.Remove(user);
                // One save commits the whole deletion together. If it fails, the finally block
                // still releases the semaphore.
                await _db.SaveChangesAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Looks the user up, then deletes it. The two calls take the semaphore one after the
        /// other, so another operation may run between them. If no user has the ID, null is passed
        /// on and the deletion fails on its first access to the user's collections.
        /// </summary>
        public async Task DeleteAsync(Guid userId, Guid transferOwnershipToUserID)
        {
            var user = await FindByIdAsync(userId);
            await DeleteAsync(user, transferOwnershipToUserID);
        }

        /// <summary>
        /// Adds a login row for an existing user and saves at once. An unknown user ID does
        /// nothing. It runs without the semaphore and does not check whether the same provider and
        /// key already exist.
        /// </summary>
        public void SetExternalLogin(Guid userId, string provider, string key)
        {
            var user = _db.users.FirstOrDefault(x => x.Id == userId);
            if (user != null)
            {
                user_login user_login = new user_login() { user_id = userId, login_provider = provider, provider_key = key };
                _db.user_login.Add(user_login);
                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Eager-loads logins, role links and claims with the user, so GetLoginsAsync,
        /// GetRolesAsync and GetClaimsAsync can answer from the entity alone. Returns null when no
        /// user has the ID.
        /// </summary>
        public async Task<user> FindByIdAsync(Guid userId)
        {
            await _slim.WaitAsync();

            try
            {
                return await _db.users
                    .Include(u => u.user_login)
                    .Include(u => u.user_role)
                    .Include(u => u.user_claim)
                    .FirstOrDefaultAsync(u => u.Id.Equals(userId));
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Uses the same eager loading as FindByIdAsync, matched on user name equality as
        /// translated to SQL. Returns the first match, or null.
        /// </summary>
        public async Task<user> FindByNameAsync(string userName)
        {
            await _slim.WaitAsync();

            try
            {
                return await _db.users
                    .Include(u => u.user_login)
                    .Include(u => u.user_role)
                    .Include(u => u.user_claim)
                    .FirstOrDefaultAsync(u => u.user_name == userName);
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Setting the entry to Modified attaches the user if it is detached and makes the save
        /// write every scalar column, not only the changed ones.
        /// </summary>
        public async Task UpdateAsync(user user)
        {
            await _slim.WaitAsync();

            try
            {
                _db.Entry(user).State = System.Data.Entity.EntityState.Modified;
                await _db.SaveChangesAsync();

                // load generated timestamp and other values
                await _db.Entry(user).ReloadAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Reads only the in-memory entity, with no database access and no semaphore.
        /// </summary>
        public Task<string> GetPasswordHashAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.password_hash);
        }

        /// <summary>
        /// A null hash means no password. A null user fails here with NullReferenceException rather
        /// than ArgumentNullException.
        /// </summary>
        public Task<bool> HasPasswordAsync(user user)
        {
            return Task.FromResult(user.password_hash != null);
        }

        /// <summary>
        /// Changes the entity first and lets UpdateAsync take the semaphore and save. Taking the
        /// semaphore here as well would block forever.
        /// </summary>
        public async Task SetPasswordHashAsync(user user, string passwordHash)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.password_hash = passwordHash;
            await UpdateAsync(user);
        }

        /// <summary>
        /// The null checks sit inside the try, so a thrown ArgumentNullException still releases the
        /// semaphore. The new row is added through the user's collection, so the save inserts it
        /// only if the user is tracked by this context.
        /// </summary>
        public async Task AddLoginAsync(user user, UserLoginInfo login)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }
                if (login == null)
                {
                    throw new ArgumentNullException("login");
                }
                var userLogin = new user_login()
                {
                    user_id = user.Id,
                    login_provider = login.LoginProvider,
                    provider_key = login.ProviderKey
                };
                user.user_login.Add(userLogin);

                // need to call SaveChanges otherwise the SignIn doesn't work:
                await _db.SaveChangesAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Finds the login row under the semaphore and releases it before calling FindByIdAsync,
        /// which takes the semaphore again; calling it inside the try would wait on itself forever.
        /// userLogin is declared outside the try so it is still in scope after the finally. Returns
        /// null when no login matches both provider and key.
        /// </summary>
        public async Task<user> FindAsync(UserLoginInfo login)
        {
            user_login  userLogin;

            await _slim.WaitAsync();

            try
            {
                if (login == null)
                {
                    throw new ArgumentNullException("login");
                }
                string provider = login.LoginProvider;
                string key = login.ProviderKey;
                var userLoginquery =
                    from _login in _db.user_login
                        where _login.login_provider == provider && _login.provider_key == key
                        select _login;
                userLogin = await userLoginquery.FirstOrDefaultAsync();
            }
            finally
            {
                _slim.Release();
            }

            if (userLogin == null)
            {
                return null;
            }
            return await FindByIdAsync(userLogin.user_id);
        }

        /// <summary>
        /// Built from the user's loaded logins, so a user from FindByIdAsync already carries them.
        /// </summary>
        public Task<IList<UserLoginInfo>> GetLoginsAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            IList<UserLoginInfo> result = user.user_login
                .Select(l => new UserLoginInfo(l.login_provider, l.provider_key))
                .ToList();
            return Task.FromResult(result);
        }
        /// <summary>
        /// Queries the login table directly by user ID instead of reading an entity, and runs
        /// without the semaphore.
        /// </summary>
        public IList<UserLoginInfo> GetLogins(Guid userID)
        {
            IList<UserLoginInfo> result = _db.user_login
                .Where(ul => ul.user_id == userID)
                .Select(l => new UserLoginInfo(l.login_provider, l.provider_key))
                .ToList();
            return result;
        }


        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if the user has more than one login
        /// with the same provider and key. Only the user's collection is changed, not the login
        /// set, and the save runs even when nothing matched.
        /// </summary>
        public async Task RemoveLoginAsync(user user, UserLoginInfo login)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }
                if (login == null)
                {
                    throw new ArgumentNullException("login");
                }
                string provider = login.LoginProvider;
                string key = login.ProviderKey;
                var entry = user.user_login.SingleOrDefault(l => l.login_provider == provider && l.provider_key == key);
                if (entry != null)
                {
                    user.user_login.Remove(entry);
                }

                await _db.SaveChangesAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Same pattern as AddLoginAsync. The claim's type and value are copied into a new row
        /// added through the user's collection, and the null checks still release the semaphore
        /// when they throw.
        /// </summary>
        public async Task AddClaimAsync(user user, Claim claim)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }
                if (claim == null)
                {
                    throw new ArgumentNullException("claim");
                }
                var userClaim = new user_claim()
                {
                    user_id = user.Id,
                    claim_type = claim.Type,
                    claim_value = claim.Value
                };
                user.user_claim.Add(userClaim);

                await _db.SaveChangesAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Only type and value carry over into each Claim. Other Claim properties, such as the
        /// issuer, are left at their constructor defaults.
        /// </summary>
        public Task<IList<Claim>> GetClaimsAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            IList<Claim> result = user.user_claim
                .Select(c => new Claim(c.claim_type, c.claim_value))
                .ToList();
            return Task.FromResult(result);
        }

        /// <summary>
        /// Matching claims are removed from the user's collection, and the database is then queried
        /// for rows with the same user, type and value, so rows not loaded into the collection are
        /// deleted too. Both loops iterate ToList copies, so removing items does not disturb the
        /// enumeration.
        /// </summary>
        public async Task RemoveClaimAsync(user user, Claim claim)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }
                if (claim == null)
                {
                    throw new ArgumentNullException("claim");
                }
                foreach (user_claim uc in
                    user.user_claim.Where(uc => uc.claim_value == claim.Value && uc.claim_type == claim.Type).ToList())
                {
                    user.user_claim.Remove(uc);
                }
                // more than we would wish to do, but we will have to delete any instance around
                foreach (user_claim uc in _db.user_claim.Where(uc => uc.user_id.Equals(user.Id) && uc.claim_value == claim.Value 
                                                                             && uc.claim_type == claim.Type).ToList())
                {
                    _db.user_claim.Remove(uc);
                }
                await _db.SaveChangesAsync();
            }
            finally
            {
                _slim.Release();
            }
        }

        #region IUserRoleStore

        /// <summary>
        /// A blank role name does nothing, and an existing link to the role also does nothing, so
        /// repeated calls add at most one link. An unknown role throws ArgumentException, and the
        /// finally block still releases the semaphore.
        /// </summary>
        public async Task AddToRoleAsync(user user, string roleName)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }

                if (!string.IsNullOrWhiteSpace(roleName))
                {
                    // SingleOrDefault throws if this user already has two links to a role with
                    // this name.
                    var userRole =
                        _db.user_role.SingleOrDefault(r => r.user_id.Equals(user.Id) && r.role.role_name == roleName);
                    if (userRole == null)
                    {
                        var role = _db.roles.SingleOrDefault(r => r.role_name == roleName);
                        if (role == null)
                        {
                            throw new ArgumentException(string.Format("Role {0} not defined", roleName));
                        }
                        // Both the role navigation and role_id are set, so the link carries its
                        // role before the save.
                        userRole = new user_role()
                        {
                            role = role,
                            role_id = role.role_id,
                            user_id = user.Id
                        };
                        user.user_role.Add(userRole);

                        await _db.SaveChangesAsync();
                    }
                }
            }
            finally
            {
                _slim.Release();
            }
        }

        /// <summary>
        /// Role names are read through each link's role navigation, which must be loadable.
        /// Distinct collapses duplicate links: two links to a role named Admin give a single Admin
        /// entry.
        /// </summary>
        public Task<IList<string>> GetRolesAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            // Each of the user's own role links gives its role name; other users' links are not
            // read.
            IList<string> result = user.user_role
                .Select(ur => ur.role.role_name)
                .Distinct()
                .ToList();
            return Task.FromResult(result);
        }

        /// <summary>
        /// Queries the database instead of the user's collection, runs without the semaphore, and
        /// matches on the role's Name property. A blank role name throws ArgumentNullException even
        /// when it is not null.
        /// </summary>
        public Task<bool> IsInRoleAsync(user user, string roleName)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (string.IsNullOrWhiteSpace(roleName))
            {
                throw new ArgumentNullException("roleName");
            }
            return Task.FromResult(_db.users.Any(u => u.Id == user.Id &&
                                                      u.user_role.Any(r => r.role.Name == roleName)));
        }

        /// <summary>
        /// SingleOrDefault throws if the user has two links to roles with this name. A missing link
        /// does nothing and skips the save.
        /// </summary>
        public async Task RemoveFromRoleAsync(user user, string roleName)
        {
            await _slim.WaitAsync();

            try
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }

                if (string.IsNullOrWhiteSpace(roleName))
                {
                    throw new ArgumentNullException("roleName");
                }

                user_role o = user.user_role.SingleOrDefault(r => r.role.role_name == roleName);
                if (o != null)
                {
                    // Removed from the set, so the row is deleted (and leaves user.user_role too):
                    // taken only from the collection it would be an orphan with a non-nullable user_id.
                    _db.user_role.Remove(o);
                    await _db.SaveChangesAsync();
                }
            }
            finally
            {
                _slim.Release();
            }
        }

        #endregion

        #region IUserSecurityStampStore

        public Task<string> GetSecurityStampAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.security_stamp);
        }

        /// <summary>
        /// Sets the stamp on the entity, then saves through UpdateAsync, which takes the semaphore.
        /// </summary>
        public async Task SetSecurityStampAsync(user user, string stamp)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.security_stamp = stamp;
            await UpdateAsync(user);
        }

        #endregion

        #region IUserEmailStore

        /// <summary>
        /// Uses the same eager loading as FindByIdAsync, matched on the email column. Returns the
        /// first match, or null.
        /// </summary>
        public async Task<user> FindByEmailAsync(string email)
        {
            await _slim.WaitAsync();

            try
            {
                return await _db.users
                    .Include(u => u.user_login)
                    .Include(u => u.user_role)
                    .Include(u => u.user_claim)
                    .FirstOrDefaultAsync(u => u.email == email);
            }
            finally
            {
                _slim.Release();
            }
        }

        public Task<string> GetEmailAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.email);
        }

        public Task<bool> GetEmailConfirmedAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.email_confirmed);
        }

        /// <summary>
        /// Sets the address, then saves and reloads through UpdateAsync.
        /// </summary>
        public async Task SetEmailAsync(user user, string email)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.email = email;
            await UpdateAsync(user);
        }

        /// <summary>
        /// Only sets the property on the entity. Unlike SetEmailAsync it does not save, so the
        /// change reaches the database only if something later saves this context.
        /// </summary>
        public Task SetEmailConfirmedAsync(user user, bool confirmed)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.email_confirmed = confirmed;
            return Task.FromResult(0);
        }

        #endregion

        #region IUserTwoFactorStore

        /// <summary>
        /// Two-factor is always reported as off, and the setter discards its value, so nothing
        /// about two-factor is stored.
        /// </summary>
        public Task<bool> GetTwoFactorEnabledAsync(user user) => Task.FromResult(false);

        public Task SetTwoFactorEnabledAsync(user user, bool enabled) => Task.FromResult(0);

        #endregion

        #region IUserLockoutStore

        public Task<int> GetAccessFailedCountAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.access_failed_count);
        }

        public Task<bool> GetLockoutEnabledAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.lockout_enabled);
        }

        /// <summary>
        /// The stored value is treated as UTC. With no end date the result is
        /// default(DateTimeOffset), which equals DateTimeOffset.MinValue; SetLockoutEndDateAsync
        /// maps MinValue back to null, so "no end date" round-trips unchanged.
        /// </summary>
        public Task<DateTimeOffset> GetLockoutEndDateAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            return Task.FromResult(user.lockout_end_date.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(user.lockout_end_date.Value, DateTimeKind.Utc))
                : default(DateTimeOffset));
        }

        /// <summary>
        /// Increments the count in memory, saves through UpdateAsync and returns the value after
        /// the reload, so a count of 2 comes back as 3. The increment itself happens before the
        /// semaphore is taken.
        /// </summary>
        public async Task<int> IncrementAccessFailedCountAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.access_failed_count++;
            await UpdateAsync(user);
            return user.access_failed_count;
        }

        /// <summary>
        /// Sets the count to zero and saves through UpdateAsync.
        /// </summary>
        public async Task ResetAccessFailedCountAsync(user user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.access_failed_count = 0;
            await UpdateAsync(user);
        }

        public async Task SetLockoutEnabledAsync(user user, bool enabled)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.lockout_enabled = enabled;
            await UpdateAsync(user);
        }

        /// <summary>
        /// Stores the UTC instant without the offset. For example, an end of 10:00 at +02:00 is
        /// stored as 08:00, and GetLockoutEndDateAsync returns 08:00 with offset zero.
        /// </summary>
        public async Task SetLockoutEndDateAsync(user user, DateTimeOffset lockoutEnd)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            user.lockout_end_date = (lockoutEnd == DateTimeOffset.MinValue) ? null : (DateTime?)lockoutEnd.UtcDateTime;
            await UpdateAsync(user);
        }

        #endregion

        /// <summary>
        /// Follows the standard dispose pattern but releases nothing. Neither the context passed to
        /// the constructor nor the semaphore is disposed here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }

        /// <summary>
        /// Inserts or updates one setting row for the user and saves at once. An unknown user ID
        /// returns with no change. Runs without the semaphore, and SingleOrDefault throws if two
        /// rows share the user and key.
        /// </summary>
        public void SetUserSetting(Guid userId, string key, string value)
        {
            var user = _db.users.FirstOrDefault(x => x.Id == userId);
            if (user == null) return;

            user_setting setting =
                _db.user_setting.SingleOrDefault(s => s.user_id == userId && s.user_setting_key == key);
            if (setting == null)
            {
                user_setting newSetting = new user_setting()
                {
                    user_id = userId,
                    user_setting_key = key,
                    user_setting_value = value
                };
                _db.user_setting.Add(newSetting);
            }
            else
            {
                setting.user_setting_value = value;
            }
            _db.SaveChanges();
        }

        /// <summary>
        /// Returns null when the user has no setting with that key. Two rows with the same user and
        /// key make SingleOrDefault throw.
        /// </summary>
        public string GetUserSetting(Guid userId, string key)
        {
            user_setting setting = _db.user_setting.SingleOrDefault(s => s.user_id == userId && s.user_setting_key == key);
            return setting?.user_setting_value;
        }
        /// <summary>
        /// Returns the rows of every user that have this exact key. An unknown key gives an empty
        /// list.
        /// </summary>
        public List<user_setting> GetAllUserSettings(string key)
        {
            var res = _db.user_setting.Where(s => s.user_setting_key == key);

            return (res == null ? null : res.ToList());
        }
    }
}
