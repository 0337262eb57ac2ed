/*
 * Registers the Config area so its controllers can be reached under the Config URL prefix.
 */
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.Config
{
    public class ConfigAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Config";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // Config/Home maps to HomeController.Index because the action has a default and the id
            // may be omitted.
            context.MapRoute(
                "Config_default",
                "Config/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
