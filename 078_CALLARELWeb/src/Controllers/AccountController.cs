using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using CALLAREL.Web.Models;
using Microsoft.AspNet.Identity.Owin;

namespace CALLAREL.Web.Controllers
{
    /// <summary>Sign-in with a user name and password from the users table, held in the application cookie.</summary>
    [Authorize]
    public class AccountController : Controller
    {
        private ApplicationUserManager UserManager => HttpContext.GetOwinContext().GetUserManager<ApplicationUserManager>();

        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login(LoginViewModel model, string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            if (!ModelState.IsValid)
                return View(model);

            // FindAsync checks the name and password together and gives null when either is wrong.
            var user = await UserManager.FindAsync(model.UserName, model.Password);
            if (user == null)
            {
                // One message covers a wrong name and a wrong password, so the form does not show
                // which user names exist.
                ModelState.AddModelError("", "Invalid user name or password.");
                return View(model);
            }

            HttpContext.GetOwinContext().Authentication.SignIn(await user.GenerateUserIdentityAsync(UserManager));

            // Only a local returnUrl is followed; null, empty or external values go to Home.
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Index", "Home");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult LogOff()
        {
            // This scheme name must match the cookie authentication type the sign-in identity
            // carries, or the cookie stays.
            HttpContext.GetOwinContext().Authentication.SignOut("ApplicationCookie");
            return RedirectToAction("Index", "Home");
        }
    }
}
