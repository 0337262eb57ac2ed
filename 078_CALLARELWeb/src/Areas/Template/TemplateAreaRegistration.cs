using System.Web.Mvc;

namespace CALLAREL.Web.Areas.Template
{
    public class TemplateAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Template";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // The controller segment has no default, so a bare /Template URL matches no route
            // here.
            context.MapRoute(
                "Template_default",
                "Template/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
