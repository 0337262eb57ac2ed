/*
 * Handles exceptions thrown by MVC actions. A ConfigModelRequestValidationException becomes a JSON
 * body naming the bad property and its value. Any other exception is logged as fatal together with
 * its route data, then passed on to the standard HandleErrorAttribute handling.
 */
using NLog;
using CALLAREL.Exceptions;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace CALLAREL.Web.Filters
{
    public class LogHandleErrorAttribute : HandleErrorAttribute
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public override void OnException(ExceptionContext filterContext)
        {
            var ex = filterContext.Exception;

            if (ex is ConfigModelRequestValidationException)
            {
                filterContext.Result = new JsonResult()
                {
                    Data = new { Message = ex.Message, BubbleDiagnostics = false, PropertyName = (ex as ConfigModelRequestValidationException).PropertyName, InvalidValue = (ex as ConfigModelRequestValidationException).InvalidValue }
                };

                // Marking the exception handled stops the base error handling from running, so the
                // JSON result is what gets sent back.
                filterContext.ExceptionHandled = true;
            }
            else
            {
                var area = filterContext.RouteData.DataTokens["area"] != null ? "Area: " + filterContext.RouteData.DataTokens["area"] + ", " : string.Empty;
                var values = filterContext.RouteData.Values;
                // For example, controller Ports, action Edit and id 5 give "controller: Ports,
                // action: Edit, id: 5".
                var additionalInfo = string.Join(", ", values.Select(x => string.Format("{0}: {1}", x.Key, x.Value.ToString())));
                _logger.Fatal(ex, "Uncaught exception in {0}{1}", area, additionalInfo);

                // The base class decides whether to render the error view, so logging happens even
                // when it declines.
                base.OnException(filterContext);
            }
        }
    }
}
