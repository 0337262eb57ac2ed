/*
 * Guarded by the AuthorizeAdminOnly filter, this MVC controller manages user accounts. It lists
 * users for a Kendo grid, shows and edits them and their roles, creates users, resets passwords
 * and deletes accounts, and switches per-user claims on and off, including one claim per ship.
 * Most reads and writes go through the injected user store. Account creation, role assignment on
 * create and the claim read for the ship grid go through the OWIN user manager, which is resolved
 * per request. Each Create and Edit action fills ViewBag.Roles first, even on post paths that only
 * re-render the form, so the role checkbox list can always draw.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using NLog;
using Kendo.Mvc;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using CALLAREL.IdentityModels;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Web.Areas.Config.Models;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using CALLAREL.AppSettingsRepositories;
using WebGrease.Css.Extensions;

namespace CALLAREL.Web.Areas.Config.Controllers
{

    [AuthorizeAdminOnly]
    public class UserController : Controller
    {
        /// <summary>
        /// The value of a claim of this type is the ship ID as a string, which is how the ship grid
        /// read and update match claims to ships.
        /// </summary>
        private const string ShipClaimType = "http://schemas.renvaria.dalmelia.gov/identity/claims/shipid";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Resolved from the OWIN context on each access rather than injected, so it always belongs
        /// to the current request.
        /// </summary>
        private ApplicationUserManager UserManager => HttpContext.GetOwinContext().GetUserManager<ApplicationUserManager>();
        /// <summary>
        /// Taken from the same manager, so hashes written by ResetPassword use the hasher that
        /// CreateAsync uses for new accounts.
        /// </summary>
        public IPasswordHasher PasswordHasher => HttpContext.GetOwinContext().GetUserManager<ApplicationUserManager>().PasswordHasher;

        private ICallarelUserStore _userStore = null;
        private ICallarelRoleStore _roleStore = null;
        private IReferenceRepository _referenceRepository = null;
        private readonly IAppSettingsRepository _appSettingsRepository;

        public UserController(
            ICallarelUserStore userStore,
            ICallarelRoleStore roleStore,
            IReferenceRepository reference,
            IAppSettingsRepository appSettingsRepository)
        {
            _userStore = userStore;
            _referenceRepository = reference;
            _roleStore = roleStore;
            _appSettingsRepository = appSettingsRepository;
        }

        /// <summary>
        /// Only carries the id and name into the dialog model; the user is not looked up here.
        /// </summary>
        public PartialViewResult _ResetPassword(Guid id, string userName)
        {
            return PartialView("_ResetPassword", new ResetPasswordViewModel { UserId = id, UserName = userName });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<JsonResult> ResetPassword(ResetPasswordViewModel reset)
        {
            _logger.Info("Resetting password for {0}", reset.UserId);
            if (ModelState.IsValid)
            {
                // An unknown id returns an error object instead of throwing.
                var user = await _userStore.FindByIdAsync(reset.UserId);
                if (user != null)
                {
                    // The hash is written straight to the store, so only the view model's own
                    // validation applies to the new password, not the manager's password
                    // validators.
                    await _userStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(reset.Password));
                    return Json(new { success = "ok" });
                }
                else
                {
                    return Json(new { success = "error", error = "invalid user id" });
                }
            }
            else
            {
                // Flattens each field's error messages into one list, so the client gets a single
                // array of strings.
                var errors = ModelState.Values.Select(x => x.Errors.Select(e => e.ErrorMessage).ToList())
                    .Aggregate((val, acc) =>
                    {
                        acc.AddRange(val);
                        return acc;
                    });
                return Json(new { success = "error", error = errors.ToArray() });
            }
        }

        public ActionResult Index()
        {
            _logger.Info("Getting list of users");
            return View();
        }

        public ActionResult _readUsers([DataSourceRequest] DataSourceRequest request)
        {
            // ToArray loads every user into memory before mapping, so the Kendo request's paging,
            // sorting and filtering run in memory over UserViewModel. The account named seg.admin
            // and the system account ID are hidden from the grid.
            return Json(_userStore.Users.ToArray().Select(u => new UserViewModel(u)).Where(u => u.UserName != "seg.admin" && u.Id != ReferenceModel.SYSTEM_Account_UserID).ToDataSourceResult(request));
        }

        public ActionResult Details(Guid id)
        {
            _logger.Info("Getting details for user {0}", id);
            // Blocks synchronously on the async lookup via Result.
            var userTask = _userStore.FindByIdAsync(id);
            return View(new UserViewModel(userTask.Result));
        }

        public ActionResult Create()
        {
            _logger.Info("Creating new user");
            PopulateViewBagWithRoles();
            // The Id is generated here and posted back, so the POST uses the form's Id as the new
            // user's key. Lockout defaults to on and the authentication type to password.
            var model = new CreateUserViewModel
            {
                Roles = new string[0], //This will allow us to render a checkbox list with 0 rows selected
                Id = Guid.NewGuid(),
                CanLockout = true,
                AuthenticationType = "Password"
            };
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(CreateUserViewModel model)
        {
            // Filled before validation so every return View(model) below can render the role list.
            PopulateViewBagWithRoles();

            if (ModelState.IsValid)
            {
                try
                {
                    // With no role checked the binder leaves Roles null, so it is set to an empty
                    // array before any re-render.
                    model.Roles = model.Roles ?? new string[0];
                    // Checked before the empty-password rule, so two empty fields pass this match
                    // ("" equals "") and then fail the next check.
                    if (model.ConfirmPassword != model.Password)
                    {
                        ModelState.AddModelError("Password", "Passwords do not match");
                        return View(model);
                    }
                    if (String.IsNullOrWhiteSpace(model.Password))
                    {
                        ModelState.AddModelError("Password", "Accounts that are not Domain accounts require passwords");
                        return View(model);
                    }
                    var user = new CALLAREL.LORRAZO.DAL.user()
                    {
                        user_name = model.UserName,
                        email = model.Email,
                        Id = model.Id,
                        lockout_end_date = model.LockTimeout,
                        lockout_enabled = model.CanLockout
                    };

                    // CreateAsync runs the manager's validators and hashes the password. Roles and
                    // the ship claim are added only after it succeeds, as separate synchronous
                    // calls.
                    var result = await UserManager.CreateAsync(user, model.Password);
                    if (result.Succeeded)
                    {
                        if ((model.Roles != null) && (model.Roles.Any()))
                        {
                            UserManager.AddToRoles(user.Id, model.Roles);
                        }

                        var shipId = _appSettingsRepository.GetCurrentShipID();
                        // Each new user gets the claim for the current ship, so the ship grid
                        // shows that ship as held.
                        UserManager.AddClaim(user.Id, new Claim(ShipClaimType, shipId.ToString()));

                        return RedirectToAction("Index");
                    }
                    else
                    {
                        // Identity errors carry no field name, so they go to the form-wide
                        // summary.
                        result.Errors.ForEach(x => ModelState.AddModelError("", x));
                    }
                }
                catch (Exception ex)
                {

                    // Exceptions from any step land here and are logged and shown on the form,
                    // including those from the role and claim calls made after the user already
                    // exists.
                    _logger.Error(ex, "Error adding user ({0} {1}) ", model.UserName, model.Id);
                    ModelState.AddModelError("", "Error creating user: " + ex.Message);
                }
            }
            return View(model);
        }

        public ActionResult Edit(Guid id)
        {
            PopulateViewBagWithRoles();
            // The id is not checked here; the view model is built from whatever the lookup
            // returns.
            var model = new UserViewModel(_userStore.FindByIdAsync(id).Result);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Edit(UserViewModel changes)
        {
            PopulateViewBagWithRoles();
            try
            {
                if (ModelState.IsValid)
                {
                    Guid id = changes.Id;
                    var user = await _userStore.FindByIdAsync(id);
                    if (user != null)
                    {
                        // Roles are compared by name. Only the difference is applied: names in the
                        // form but not on the user are added, and names on the user but not in the
                        // form are removed, limited to user-assignable roles. A null Roles list,
                        // where no checkbox was posted, removes every user-assignable role.
                        var existingRoles = user.user_role.Select(r => r.role.role_name).ToArray();
                        var newRoles = changes.Roles ?? new string[0];
                        var addedRoles = newRoles.Except(existingRoles);
                        // Example: the user has Admin (assignable) and Audit (not assignable), and
                        // the form posts Admin and Ops. Ops is added and nothing is removed; Audit
                        // stays because only assignable roles can be removed.
                        var deletedRoles = user.user_role.Where(r => r.role.is_user_assignable).Select(r => r.role.role_name).Except(newRoles).ToArray();

                        foreach (var role in addedRoles)
                        {
                            await _userStore.AddToRoleAsync(user, role);
                        }
                        foreach (var role in deletedRoles)
                        {
                            await _userStore.RemoveFromRoleAsync(user, role);
                        }

                        // Email goes through the store setter, while the lockout fields are set on
                        // the entity directly. UpdateAsync then saves the entity.
                        if (user.email != changes.Email)
                        {
                            await _userStore.SetEmailAsync(user, changes.Email);
                        }
                        if (user.lockout_enabled != changes.CanLockout)
                        {
                            user.lockout_enabled = changes.CanLockout;
                        }
                        if (user.lockout_end_date != changes.LockTimeout)
                        {
                            user.lockout_end_date = changes.LockTimeout;
                        }
                        await _userStore.UpdateAsync(user);
                    }
                    else
                    {
                        ModelState.AddModelError("Exception", "Cannot find user");
                        return View(changes);
                    }

                }
                else
                {
                    return View(changes);
                }

                // Reached only after a successful update. Invalid input and a missing user return
                // the form instead.
                return RedirectToAction("Index");

            }
            catch (Exception ex)
            {
                // Store failures are shown on the form; nothing is logged on this path.
                ModelState.AddModelError("", "Error Updating: " + ex.Message);
                return View(changes);
            }
        }

        /// <summary>
        /// Builds one row for each ship whose DecommissionedDate is null and flags the current
        /// ship. HasClaim is set where the user holds a ship claim equal to that ship's ID. An
        /// empty userId skips the lookup, so every row shows HasClaim false.
        /// </summary>
        public JsonResult ReadShipClaimsForUser([DataSourceRequest] DataSourceRequest dsr, Guid userId)
        {
            int currentShip = _appSettingsRepository.GetCurrentShipID();
            CALLAREL.LORRAZO.DAL.user user = null;
            if (userId != Guid.Empty)
            {
                user = _userStore.FindByIdAsync(userId).Result;
            }

            var addedShipClaims = _referenceRepository.Reference.Ships.Values.Where(x => x.DecommissionedDate == null)
                                                                .Select(x => new ShipClaimViewModel
                                                                {
                                                                    HasClaim = false,
                                                                    ShipID = x.ID,
                                                                    ShipName = x.Name,
                                                                    IsCurrentShip = x.ID == currentShip
                                                                })
                                                                .ToList();

            // Claims are read through the user manager here but written through the store in
            // UpdateShipClaimsForUser.
            var claims = user != null ?
                UserManager.GetClaimsAsync(user.Id).Result
                .Where(x => x.Type == ShipClaimType)
                .ToList()
                : new List<Claim>();

            foreach (var ship in addedShipClaims)
            {
                // Example: a claim value of "12" marks the row for ship 12. Claims for
                // decommissioned ships have no row and are ignored.
                if (claims.Any(x => x.Value == ship.ShipID.ToString()))
                {
                    ship.HasClaim = true;
                }
            }

            return Json(addedShipClaims.ToDataSourceResult(dsr));
        }

        [ValidateAntiForgeryToken]
        public async Task<JsonResult> UpdateShipClaimsForUser(
            [DataSourceRequest]DataSourceRequest dsr,
            Guid userId,
            ShipClaimViewModel changed)
        {
            // The grid posts one changed row. The claim for that ship is removed first and added
            // again only when HasClaim is true, so unchecking drops it and re-checking replaces it
            // rather than adding a second one.
            var user = _userStore.FindByIdAsync(userId).Result;

            //we need to remove the claim if this claim exists. This allows for migration from the claim being impersonation-ship to ship
            var existingClaim = _userStore.GetClaimsAsync(user).Result.Where(x => x.Type == ShipClaimType).ToList().FirstOrDefault(x => x.Value == changed.ShipID.ToString());
            if (existingClaim != null)
            {
                await _userStore.RemoveClaimAsync(user, existingClaim);
            }

            if(changed.HasClaim)
            {
                await _userStore.AddClaimAsync(user, new Claim(ShipClaimType, changed.ShipID.ToString()));
            }

            // Echoes the row back so the grid treats the update as saved.
            return Json(new[] { changed }.ToDataSourceResult(dsr));
        }

        [ValidateAntiForgeryToken]
        public async Task<JsonResult> UpdateClaim(Guid userID, string claimType, Boolean enable)
        {
            // The lookups run outside the try, so only failures from adding or removing the claim
            // become success false.
            var user = _userStore.FindByIdAsync(userID).Result;
            var claim = _userStore.GetClaimsAsync(user).Result.Where(x => x.Type == claimType).FirstOrDefault();
            try
            {
                // Enable adds a claim of this type with the value "True" only if none exists, and
                // disable removes the first one found. Repeated calls with the same flag change
                // nothing.
                if (enable)
                {
                    if (claim == null)
                    {
                        await _userStore.AddClaimAsync(user, new Claim(claimType, Boolean.TrueString));
                    }
                }
                else
                {
                    if (claim != null)
                    {
                        await _userStore.RemoveClaimAsync(user, claim);
                    }
                }
            }
            catch (Exception)
            {
                return Json(new { success = false });
            }

            return Json(new { success = true });
        }

        [ValidateAntiForgeryToken]
        public JsonResult _DeleteUser(
            [DataSourceRequest] DataSourceRequest request,
            UserViewModel user
        )
        {
            // Deletes by id and passes the signed-in user's id as the second argument, blocking
            // with Wait before replying.
            _userStore.DeleteAsync(user.Id, Guid.Parse(User.Identity.GetUserId())).Wait();
            // Returns the posted row with ModelState so the grid can drop it from its data.
            return Json(new[] { user }.ToDataSourceResult(request, ModelState));
        }

        private void PopulateViewBagWithRoles()
        {
            // Only user-assignable roles are offered, which is the same set Edit is allowed to
            // remove.
            ViewBag.Roles = _roleStore.Roles
                .Where(r => r.is_user_assignable)
                .Select(x => 
                    new RoleViewModel
                    {
                        Name = x.role_name,
                        RoleId = x.role_id
                    })
                .ToArray();
        }
    }
}
