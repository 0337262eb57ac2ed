/*
 * Adds an Access-Control-Allow-Origin header of "*" to the response before the decorated MVC
 * action runs, then continues the base filter.
 */
using System.Web.Mvc;

namespace CALLAREL.CustomAttributes
{
    public class AllowCorsAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.RequestContext.HttpContext.Response.AddHeader("Access-Control-Allow-Origin", "*");
            base.OnActionExecuting(filterContext);
        }
    }
}
