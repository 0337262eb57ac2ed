using System.Web.Mvc;
using NLog;

namespace CALLAREL.Web.Controllers
{
    /// <summary>
    /// Base of the administration pages (data dissemination): admins only, with a logger named
    /// after the page's controller.
    /// </summary>
    [AuthorizeAdminOnly]
    public abstract class AdminBaseController : Controller
    {
        protected Logger _logger;

        protected AdminBaseController()
        {
            _logger = LogManager.GetLogger(GetType().FullName);
        }
    }
}
