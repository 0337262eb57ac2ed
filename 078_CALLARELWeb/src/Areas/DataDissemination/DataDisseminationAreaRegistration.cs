/*
 * Registers the DataDissemination area so that URLs of the form
 * DataDissemination/{controller}/{action}/{id} reach its controllers, with Index as the default
 * action and id optional.
 */
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.DataDissemination
{
    public class DataDisseminationAreaRegistration : AreaRegistration 
    {
        public override string AreaName => "DataDissemination";

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "DataDissemination_default",
                "DataDissemination/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
