/*
 * Runs AuthorizeAdminOnlyAttribute against a real System.Web HttpContext for various signed-in
 * users and actions. A request counts as allowed when the attribute leaves no result on the
 * AuthorizationContext.
 */
using System.IO;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using CALLAREL.Web;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class AuthorizeAdminOnlyTests
    {
        private const string QaqcEditor = "http://schemas.renvaria.dalmelia.gov/identity/claims/qaqcEditor";

        /// <summary>
        /// Its actions are only looked up by name; Open carries AllowAnonymous so the attribute can
        /// see it.
        /// </summary>
        public class PagesController : Controller
        {
            public ActionResult Admin() => null;

            [AllowAnonymous]
            public ActionResult Open() => null;
        }

        /// <summary>Whether the attribute lets the user (null: nobody signed in) through to the action.</summary>
        private static bool Allowed(AuthorizeAdminOnlyAttribute attribute, ClaimsIdentity user, string action = "Admin")
        {
            var http = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            // A null user becomes an identity with no authentication type, which counts as not
            // signed in.
            http.User = new ClaimsPrincipal(user ?? new ClaimsIdentity());
            var controller = new ReflectedControllerDescriptor(typeof(PagesController));
            var context = new AuthorizationContext(
                new ControllerContext(new HttpContextWrapper(http), new System.Web.Routing.RouteData(), new PagesController()),
                controller.FindAction(new ControllerContext(), action));
            attribute.OnAuthorization(context);
            // The attribute sets Result only when it refuses, so null means the request goes
            // through.
            return context.Result == null;
        }

        /// <summary>
        /// Giving an authentication type makes the identity authenticated.
        /// </summary>
        private static ClaimsIdentity User(params Claim[] claims) => new ClaimsIdentity(claims, "ApplicationCookie");

        [Fact]
        public void AdminsListedRolesAndClaimHoldersGetIn()
        {
            // The default constructor admits the Developer role but not Scientist, and nobody who
            // is not signed in.
            Assert.True(Allowed(new AuthorizeAdminOnlyAttribute(), User(new Claim(ClaimTypes.Role, "Developer"))));
            Assert.False(Allowed(new AuthorizeAdminOnlyAttribute(), User(new Claim(ClaimTypes.Role, "Scientist"))));
            Assert.False(Allowed(new AuthorizeAdminOnlyAttribute(), null));

            // With null passed and Roles set, the listed role gets in. With a claim type passed, a
            // holder of that claim with value "True" gets in, but a role alone does not.
            Assert.True(Allowed(new AuthorizeAdminOnlyAttribute(null) { Roles = "Scientist" }, User(new Claim(ClaimTypes.Role, "Scientist"))));
            Assert.True(Allowed(new AuthorizeAdminOnlyAttribute(QaqcEditor), User(new Claim(QaqcEditor, "True"))));
            Assert.False(Allowed(new AuthorizeAdminOnlyAttribute(QaqcEditor), User(new Claim(ClaimTypes.Role, "Scientist"))));
        }

        [Fact]
        public void AllowAnonymousActionIsOpenToAll()
        {
            Assert.True(Allowed(new AuthorizeAdminOnlyAttribute(), null, "Open"));
        }
    }
}
