using System.Web.Mvc;

namespace CALLAREL.Web.Controllers
{
    /// <summary>Pages that tell why a screen is not available.</summary>
    public class ErrorController : Controller
    {
        /// <summary>A subsystem (SAMOS, TSG Mailer, NCEI Mailer) switched off by its SubsystemEnabled_ setting.</summary>
        public ViewResult SubsystemDisabled(string systemName)
        {
            return View(model: systemName);
        }
    }
}
