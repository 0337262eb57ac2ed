using System;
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
  }
}
