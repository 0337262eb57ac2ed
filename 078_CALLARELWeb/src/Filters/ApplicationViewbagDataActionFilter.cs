/*
 * Copies version settings from the web.config app settings into the ViewBag before each result it
 * is applied to executes, so views can show a version label. When the dependency resolver supplies
 * an IAppSettingsRepository, it also adds the three subsystem-enabled settings from that
 * repository.
 */
using CALLAREL.AppSettingsRepositories;
using System.Configuration;
using System.Web.Mvc;

namespace CALLAREL.Web.Filters
{
    public class ApplicationViewbagDataActionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// These are read once, when the type initializes, and not on each request. A missing key
        /// falls back to "X", or to "Unknown" for the release state.
        /// </summary>
        private static readonly string CALLARELVersionMajor = ConfigurationManager.AppSettings["CALLARELVersionMajor"] ?? "X";
        private static readonly string CALLARELVersionMinor = ConfigurationManager.AppSettings["CALLARELVersionMinor"] ?? "X";
        private static readonly string CALLARELVersionState = ConfigurationManager.AppSettings["CALLARELVersionReleaseState"] ?? "Unknown";

        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            filterContext.Controller.ViewBag.CALLARELVersionNumberMajor = CALLARELVersionMajor;
            filterContext.Controller.ViewBag.CALLARELVersionNumberMinor = CALLARELVersionMinor;
            filterContext.Controller.ViewBag.CALLARELVersionNumberState = CALLARELVersionState;
            // For example, major 2, minor 1 and state Beta give "2.1 Beta". With none of the keys
            // set, the label is "X.X Unknown".
            filterContext.Controller.ViewBag.CALLARELVersionDisplayName = $"{CALLARELVersionMajor}.{CALLARELVersionMinor} {CALLARELVersionState}";
            filterContext.Controller.ViewBag.IsShipIdOverridden = false;

            // The repository is resolved on every call. If none is registered, the subsystem
            // entries are left off the ViewBag instead of being given a default.
            IAppSettingsRepository appSettingsRepository = DependencyResolver.Current.GetService(typeof(IAppSettingsRepository)) as IAppSettingsRepository;
            if (appSettingsRepository != null)
            {
                filterContext.Controller.ViewBag.SubsystemEnabled_NCEI = appSettingsRepository.GetApplicationSetting("SubsystemEnabled_NCEI");
                filterContext.Controller.ViewBag.SubsystemEnabled_SAMOS = appSettingsRepository.GetApplicationSetting("SubsystemEnabled_SAMOS");
                filterContext.Controller.ViewBag.SubsystemEnabled_TSG = appSettingsRepository.GetApplicationSetting("SubsystemEnabled_TSG");
            }
        }
    }
}
