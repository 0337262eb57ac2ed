using System.Web.Mvc;
using System.Web.Routing;

namespace CALLAREL.Web
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Each area has a HomeController too, so the default route looks in the root controllers only.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional },
                namespaces: new[] { "CALLAREL.Web.Controllers" }
            );
        }
    }
}
