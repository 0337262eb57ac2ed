/*
 * Routes DataHub/{controller}/{action}/{id} to this area's controllers, defaulting to the Index
 * action with id optional.
 */
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.DataHub
{
    public class DataHubAreaRegistration : AreaRegistration 
    {
        public override string AreaName => "DataHub";

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "DataHub_default",
                "DataHub/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
