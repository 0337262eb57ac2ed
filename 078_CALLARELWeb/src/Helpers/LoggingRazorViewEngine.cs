/*
 * Razor view engine that writes a trace log entry with the path of each full or partial view it
 * creates. It then hands creation back to the stock Razor behaviour unchanged.
 */
using System.Web.Mvc;
using NLog;

namespace CALLAREL.Web.Helpers
{
    public class LoggingRazorViewEngine : RazorViewEngine
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            _logger.Trace(viewPath);
            return base.CreateView(controllerContext, viewPath, masterPath);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            _logger.Trace(partialPath);
            return base.CreatePartialView(controllerContext, partialPath);
        }
    }
}
