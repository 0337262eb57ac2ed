/*
 * Registers the Event MVC area and its one route, so URLs beginning with Event/ reach this area's
 * controllers.
 */
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.Event
{
    public class EventAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Event";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // A missing action becomes Index and id may be left off, so Event/Home resolves to
            // Home.Index.
            context.MapRoute(
                "Event_default",
                "Event/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
