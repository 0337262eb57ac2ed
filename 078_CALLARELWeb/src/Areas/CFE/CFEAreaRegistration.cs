using System.Web.Mvc;

namespace CALLAREL.Web.Areas.CFE
{
    public class CFEAreaRegistration : AreaRegistration
    {
        public override string AreaName => "CFE";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // The controller segment has no default, so a bare /CFE URL matches no route here.
            context.MapRoute(
                "CFE_default",
                "CFE/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
