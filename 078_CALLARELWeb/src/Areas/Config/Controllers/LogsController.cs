/*
 * Serves the admin log pages and the JSON their grids read. The page actions only set a default
 * start date and pick a view. The read actions ask the injected log repository for error or
 * running entries from that date, optionally for one process, and a POST action clears every log
 * through the same repository.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;

using NLog;

using CALLAREL.Extensions;
using CALLAREL.LogRepositories;
using CALLAREL.Web.Models;

using System;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    [AuthorizeAdminOnly]
    public class LogsController : Controller
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private ILogRepository _logRepo;

        public LogsController(ILogRepository logRepo)
        {
            _logRepo = logRepo;
        }

        // GET: Config/Logs
        public ActionResult Index(DateTime? startDate = null)
        {
            // With no date given the page starts 24 hours before the current UTC time, e.g. a
            // request at 10:00 UTC opens at 10:00 UTC of the previous day.
            ViewData["startDate"] = startDate ?? DateTime.UtcNow.AddDays(-1);

            return View();
        }

        public ActionResult SpecificLog(string processName, DateTime? startDate = null)
        {
            ViewData["startDate"] = startDate ?? DateTime.UtcNow.AddDays(-1);

            return View("~/Areas/Config/Views/Shared/SpecificLogDisplay.cshtml", model: processName);
        }

        public ActionResult ErrorLog_Read([DataSourceRequest] DataSourceRequest request, DateTime startDate, string processName = null)
        {
            using (var disposable = new DeferredDisposable())
            {
                // ToDataSourceResult applies the grid's paging, sorting and filtering inside the
                // using block, before the DeferredDisposable handed to the repository is disposed.
                var logEntries = _logRepo.GetErrorLogs(disposable, processName, startDate);

                return Json(logEntries.ToDataSourceResult(request));
            }
        }

        public ActionResult RunningLog_Read([DataSourceRequest] DataSourceRequest request, DateTime startDate, string processName = null)
        {
            using (var disposable = new DeferredDisposable())
            {
                var logEntries = _logRepo.GetRunningLogs(disposable, processName, startDate);

                return Json(logEntries.ToDataSourceResult(request));
            }
        }

        [HttpPost]
        public async Task<JsonResult> DeleteAllLogs()
        {
            await _logRepo.DeleteAllLogs();

            return Json(new { success = true });
        }
    }
}
