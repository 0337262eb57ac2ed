/*
 * Admin-only page for purging stored data older than a chosen date. The grid lists the cleanup
 * targets held by the injected CleanupManager, with each one's DeleteData flag. The post action
 * copies the flags sent from the page onto those same target objects before it asks the manager to
 * clean up, so the cleanup works from the caller's choices.
 */
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using CALLAREL.Cleanup;
using CALLAREL.Exceptions;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.DataDissemination.Controllers
{
    [AuthorizeAdminOnly]
    public class DataCleanupController : Web.Controllers.AdminBaseController
    {
        private readonly CleanupManager _cleanupManager;

        public DataCleanupController(CleanupManager cleanupManager)
        {
            _cleanupManager = cleanupManager;
        }

        // GET: DataDissemination/DataCleanup
        public ActionResult Index()
        {
            return View();
        }

        public JsonResult CleanupTargets_Read([DataSourceRequest] DataSourceRequest request)
        {
            var viewModels = _cleanupManager.Targets.Select(t => new Models.CleanupTargetViewModel()
            {
                ID = t.ID,
                Name = t.Name,
                Description = t.Description,
                DeleteData = t.DeleteData
            });

            return Json(viewModels.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public async Task<ActionResult> ClearOldData(DateTime cutoffDate, TargetStatuses[] targetStatuses)
        {
            foreach (var targetStatus in targetStatuses)
            {
                // First throws InvalidOperationException when an id matches no target. That stops
                // the action before cleanup runs, and flags already copied for earlier entries
                // stay set on the shared targets. A null targetStatuses array throws on the
                // foreach before anything changes.
                _cleanupManager.Targets.First(t => t.ID == targetStatus.id).DeleteData = targetStatus.deleteData;
            }

            // Runs only after every flag has been applied; its boolean result is sent back
            // unchanged.
            var success = await _cleanupManager.CleanupDataPriorTo(cutoffDate);

            return Json(new { success, message = success });
        }
    }

    public class TargetStatuses
    {
        public int id { get; set; }
        public bool deleteData { get; set; }
    }
}
