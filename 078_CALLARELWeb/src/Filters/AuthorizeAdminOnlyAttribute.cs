using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using CALLAREL.IdentityModels;

namespace CALLAREL.Web
{
    /// <summary>
    /// Lets in administrators (System, Developer, Administrator), members of the listed Roles and
    /// holders of the given claim type (as the user screens grant it, e.g. .../claims/qaqcEditor).
    /// [AllowAnonymous] on the action or controller still wins (AuthorizeAttribute checks it first).
    /// </summary>
    public class AuthorizeAdminOnlyAttribute : AuthorizeAttribute
    {
        private readonly string _claimType;

        public AuthorizeAdminOnlyAttribute(string claimType = null)
        {
            _claimType = claimType;
        }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var user = httpContext.User;
            if (user == null || !user.Identity.IsAuthenticated)
                return false;

            return user.IsAdmin()
                || (!string.IsNullOrWhiteSpace(Roles) && user.IsInAnyRoles(new[] { Roles }))
                || (_claimType != null && user is ClaimsPrincipal principal && principal.HasClaim(c => c.Type == _claimType));
        }
    }
}
