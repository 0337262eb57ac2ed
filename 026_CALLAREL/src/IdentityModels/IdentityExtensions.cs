using System;
using System.Linq;
using System.Security.Principal;
using Microsoft.AspNet.Identity;
using NLog;
using CALLAREL.Web.Models.Identity;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.IdentityModels {
  public static class IdentityExtensions {

    private static Logger _logger = LogManager.GetCurrentClassLogger();

    public static Guid GetUserIdAsGuid(this IIdentity identity) {

      // An unauthenticated identity returns Guid.Empty, which here means no user.
      if (!identity.IsAuthenticated) return Guid.Empty;

      var userIdFromClaims = identity.GetUserId(); //This is essentially "ClaimTypes.NameIdentifier" but leaving it abstract for future changes to logic.

      if (String.IsNullOrWhiteSpace(userIdFromClaims)) {

        // With no id claim, look the user up by name, blocking on .Result.
        var userStore = new UserStore(ApplicationDbContext.Create());

        var user = userStore.FindByNameAsync(identity.Name).Result;

        return user != null ? user.Id : Guid.Empty;

      }

      Guid returnGuid;

      // A claim that is not a GUID also yields Guid.Empty.
      return Guid.TryParse(userIdFromClaims, out returnGuid) ? returnGuid : Guid.Empty;
    }

    /// <summary>
    /// True when the principal holds any of the roles; each entry may list several, comma-separated,
    /// as in an Authorize attribute's Roles.
    /// </summary>
    public static bool IsInAnyRoles(this IPrincipal principal, string[] roles) {
      return roles.SelectMany(r => r.Split(',')).Any(r => principal.IsInRole(r.Trim()));
    }

    /// <summary>
    /// Administrators are the roles that may edit any user's template (System, Developer,
    /// Administrator; see EditableTemplateRepository.GetTemplateRightsForUser).
    /// </summary>
    public static bool IsAdmin(this IPrincipal principal) {
      return principal.IsInAnyRoles(new[] { "System", "Developer", "Administrator" });
    }
  }
}
