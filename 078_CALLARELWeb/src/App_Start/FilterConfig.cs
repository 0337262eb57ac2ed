/*
 * Registers two filters globally, so MVC applies them to every action of every controller.
 */
using System.Web.Mvc;
using CALLAREL.Web.Filters;

namespace CALLAREL.Web
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new LogHandleErrorAttribute());
            filters.Add(new ApplicationViewbagDataActionFilter());
        }
    }
}
