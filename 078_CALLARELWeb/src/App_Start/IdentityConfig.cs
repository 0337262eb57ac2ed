using System;
using CALLAREL.IdentityModels;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Web.Models.Identity;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace CALLAREL.Web
{
    /// <summary>
    /// The user manager of a request, over the request's ApplicationDbContext (Startup makes one of
    /// each per OWIN context). Over CallarelUserStore: CallarelUserStore_Slim saves on every setter,
    /// so the password hash a new user gets before it is created turned into an update of no row.
    /// </summary>
    public class ApplicationUserManager : UserManager<user, Guid>
    {
        public ApplicationUserManager(IUserStore<user, Guid> store)
            : base(store)
        {
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            return new ApplicationUserManager(new CallarelUserStore(context.Get<ApplicationDbContext>()));
        }
    }
}
