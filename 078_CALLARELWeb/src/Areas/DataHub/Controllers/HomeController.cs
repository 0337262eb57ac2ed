/*
 * Admin-only DataHub landing page, plus an endpoint that returns the static DataHub.Count as JSON
 * and allows GET requests.
 */
using CALLAREL.Web.Models;
using System.Web.Mvc;

using CALLAREL.DataManagerModel;

namespace CALLAREL.Web.Areas.DataHub.Controllers {
    [AuthorizeAdminOnly]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public JsonResult MessageCount()
        {
            return Json(CALLAREL.DataManagerModel.DataHub.Count, JsonRequestBehavior.AllowGet);
        }
    }
}
