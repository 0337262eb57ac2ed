/*
 * Admin screens for NetCDF data exports: starting user exports, cancelling them, tracking
 * progress, listing finished ones as a parent/child tree, and downloading results. Each action
 * that sends commands creates its own WCF NetCdfCommandClient, closes it after a successful call
 * and aborts it when an exception is caught. Status and progress are read back from the export
 * repository. User-export end dates are moved one day later when a job is created and one day back
 * when they are shown. Failures are logged and returned as JSON with success false, a short
 * message and the exception text.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.NetCdf.Models.WCF;
using CALLAREL.NetCdf.WCF;
using CALLAREL.Web.Controllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Mvc;
using CompletedExportViewModel = CALLAREL.NetCdf.ViewModel.CompletedExportViewModel;
using ExportProgressViewModel = CALLAREL.NetCdf.ViewModel.ExportProgressViewModel;

namespace CALLAREL.Web.Areas.DataDissemination.Controllers
{
    [Authorize]
    public class ExtractionController : AdminBaseController
    {
        /// <summary>
        /// Read side of the export queue: looks up records by id, lists ready, processing and
        /// completed user exports, and reports progress per export.
        /// </summary>
        private readonly INetCdfExportRepository _submissionQueueRepository;

        public ExtractionController(
            INetCdfExportRepository submissionQueueRepository

        )
        {
            _submissionQueueRepository = submissionQueueRepository;
        }

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// exportFormat is cast straight to NetCdfExportFormat, so an integer with no matching
        /// member is still passed on to the service.
        /// </summary>
        public ActionResult StartNewUserExport(DateTime startDate, DateTime endDate, int exportFormat)
        {
            var extractRequest = new CreateExportContract()
            {
                StartDate = startDate,
                EndDate = adjustUserExportEndDate(endDate, false),
                ExportType = NetCdfExportType.User,
                ExportFormat = (NetCdfExportFormat)exportFormat
            };

            var client = new NetCdfCommandClient();

            try
            {
                var newExport = client.CreateExportJob(extractRequest);
                // Close runs only when CreateExportJob returns normally; any exception skips it,
                // and the catch aborts the channel instead.
                client.Close();

                // MVC's JsonResult refuses GET requests unless JsonRequestBehavior.AllowGet is
                // given, so this action and the others built without it answer only POST.
                return Json(new { success = true, export = newExport });
            }
            catch (Exception ex)
            {
                client.Abort();

                _logger.Error(ex, "Error exporting data to NetCDF for selected range");

                return Json(new { success = false, message = "- Error exporting data to NetCDF for selected range -", detailed = ex.Message });
            }
        }

        /// <summary>
        /// Sends the cancel command, then polls the repository once a second until the export's
        /// status reads Cancelled or the attempts run out. The reply reports whether the
        /// cancellation was observed, not merely whether the command was sent.
        /// </summary>
        public async Task<ActionResult> CancelExport(int exportId)
        {
            var client = new NetCdfCommandClient();

            try
            {
                client.CancelExportJob(exportId);
                client.Close();

                //wait up to 60 seconds for export to be canceled
                var task = await Task.Factory.StartNew(async () =>
                {
                    var success = false;
                    var tries = 0;

                    // tries++ <= 60 compares before it increments, so the loop continues after
                    // checks 0 through 60: the body runs up to 62 times, roughly 62 seconds,
                    // before returning success false.
                    do
                    {
                        await Task.Delay(1000); //wait 1 second between attempting to see if export is canceled
                        // Any exception thrown while polling surfaces through the await into the
                        // catch below.
                        var export = _submissionQueueRepository.FindById(exportId);

                        if (export.netcdf_export_status_id == (int)NetCdfExportStatus.Cancelled)
                        {
                            success = true;
                            break;
                        }
                    } while (tries++ <= 60);

                    return success;
                }).Unwrap();

                // Unwrap turns the Task<Task<bool>> from StartNew into a Task<bool>, so the await
                // leaves task holding the polling result as a plain bool.
                return Json(new { success = task });
            }
            catch (Exception ex)
            {
                client.Abort();

                _logger.Error(ex, $"Error canceling export with id {exportId}");

                return Json(new { success = false, message = $"- Error canceling export with id {exportId} -", detailed = ex.Message });
            }
        }

        /// <summary>
        /// Select is lazy, so the projection runs inside ToDataSourceResult, including one
        /// GetExportProgress call per row, and its exceptions land in this try. The end date is
        /// moved back one day so that it shows the date the user picked.
        /// </summary>
        public ActionResult GetPendingUserExports([DataSourceRequest] DataSourceRequest request)
        {
            try
            {
                var viewModels = _submissionQueueRepository.GetAllReadyAndProcessingUserItems().Select(x =>
                {
                    return new ExportProgressViewModel()
                    {
                        Id = x.netcdf_export_queue_id,
                        StartDate = x.start_date.Value,
                        EndDate = adjustUserExportEndDate(x.end_date.Value, true),
                        Progress = _submissionQueueRepository.GetExportProgress(x.netcdf_export_queue_id),
                    };
                });

                var result = viewModels.ToDataSourceResult(request);

                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting pending NetCDF exports");

                return Json(new { success = false, message = "- Error getting pending NetCDF exports -", detailed = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Unlike the list actions, this returns the stored end date without the one-day display
        /// shift. It has no try/catch, so a failed lookup or a record without dates ends in an
        /// unhandled error.
        /// </summary>
        public ActionResult GetExportProgress(int exportId)
        {
            var export = _submissionQueueRepository.FindById(exportId);
            var progress = _submissionQueueRepository.GetExportProgress(exportId);

            var result = new ExportProgressViewModel()
            {
                Id = export.netcdf_export_queue_id,
                StartDate = export.start_date.Value,
                EndDate = export.end_date.Value,
                Progress = progress,
            };

            return Json(result);
        }

        /// <summary>
        /// A null list, such as a request with no ids, yields an empty JSON object rather than an
        /// array. Each id costs two repository calls, and the output keeps the order of the ids
        /// given.
        /// </summary>
        public ActionResult GetExportsProgress(List<int> exportIds)
        {
            if (exportIds == null)
            {
                return Json(new { });
            }

            var progressList = new List<ExportProgressViewModel>(exportIds.Count);

            foreach (var exportId in exportIds)
            {
                var export = _submissionQueueRepository.FindById(exportId);
                var progress = _submissionQueueRepository.GetExportProgress(exportId);

                progressList.Add(new ExportProgressViewModel()
                {
                    Id = export.netcdf_export_queue_id,
                    StartDate = export.start_date.Value,
                    EndDate = export.end_date.Value,
                    Progress = progress,
                });
            }

            return Json(progressList);
        }

        /// <summary>
        /// The file path comes from the export service and the download name from the queue
        /// record's output_file; the whole file is read into memory before it is returned.
        /// </summary>
        public ActionResult DownloadExport(int exportId)
        {
            var client = new NetCdfCommandClient();

            try
            {
                var exportItem = _submissionQueueRepository.FindById(exportId);

                var fileContents = System.IO.File.ReadAllBytes(client.GetExportFilePath(exportId));

                // The client is closed only after the read succeeds. A missing file or a failed
                // lookup goes to the catch, which aborts the client.
                client.Close();

                return File(fileContents, System.Net.Mime.MediaTypeNames.Application.Octet, exportItem.output_file);
            }
            catch (Exception ex)
            {
                client.Abort();

                _logger.Error(ex, $"Error downloading export with id {exportId}");

                return Json(new { success = false, message = $"- Error downloading export: {exportId} -", detailed = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Serves a tree that loads on demand. With no id it returns the parent exports, each
        /// marked hasChildren so the grid can expand it. With an id it returns that parent's
        /// children as leaves. getDateForDisplay blanks the dates on child rows, but end_date.Value
        /// is read first and throws for a record without an end date; the catch turns that into an
        /// error response.
        /// </summary>
        public ActionResult GetCompletedUserExports([DataSourceRequest] DataSourceRequest request, int? id)
        {
            try
            {
                TreeDataSourceResult result = null;

                if (!id.HasValue)
                {
                    result = _submissionQueueRepository.GetAllCompletedUserItemParents().Select(x =>
                    {
                        return new CompletedExportViewModel()
                        {
                            Id = x.netcdf_export_queue_id,
                            ParentId = x.netcdf_export_queue_parent_id,
                            StartDate = getDateForDisplay(x.netcdf_export_queue_parent_id, x.start_date),
                            EndDate = getDateForDisplay(x.netcdf_export_queue_parent_id, adjustUserExportEndDate(x.end_date.Value, true)),
                            OutputFile = x.output_file,
                            CreatedDate = x.created_date.Value,
                            Status = getNetCdfExportStatusForDisplay(x.netcdf_export_status_id),
                            hasChildren = true
                        };
                    }).ToTreeDataSourceResult(request, e => e.Id, e => e.ParentId, e => e);
                }
                else
                {
                    result = _submissionQueueRepository.GetChildren(id.Value).Select(x =>
                    {
                        return new CompletedExportViewModel()
                        {
                            Id = x.netcdf_export_queue_id,
                            ParentId = x.netcdf_export_queue_parent_id,
                            StartDate = getDateForDisplay(x.netcdf_export_queue_parent_id, x.start_date),
                            EndDate = getDateForDisplay(x.netcdf_export_queue_parent_id, adjustUserExportEndDate(x.end_date.Value, true)),
                            OutputFile = x.output_file,
                            CreatedDate = x.created_date.Value,
                            Status = getNetCdfExportStatusForDisplay(x.netcdf_export_status_id),
                            hasChildren = false
                        };
                    }).ToTreeDataSourceResult(request, e => e.Id, e => e.ParentId, e => e);
                }

                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting completed User-Type data exports");

                return Json(new { success = false, message = "- Error getting completed User-Type data exports -", detailed = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        public ActionResult ExtractRawFiles(DateTime startDate, DateTime endDate)
        {
            //extending timeout to 5 minutes to avoid the view returing before NetCdfUtil has a chance to complete
            HttpContext.Server.ScriptTimeout = 300; //in seconds

            // The service gets UTC copies of the dates, while the download name below is formatted
            // from the dates as received.
            var extractRequest = new RawFileExportContract()
            {
                StartDate = startDate.ToUniversalTime(),
                EndDate = endDate.ToUniversalTime()
            };

            var client = new NetCdfCommandClient();

            try
            {
                // The service returns the path of a zip file it wrote. The file is read into
                // memory, and the inner finally then deletes it whether or not the read succeeded.
                var rawFileExportZipFile = client.ExportRawFiles(extractRequest);
                client.Close();

                try
                {
                    var fileContents = System.IO.File.ReadAllBytes(rawFileExportZipFile);

                    // 'T' and 'Z' are not format specifiers and are copied as literal letters; hh
                    // is the 12-hour clock.
                    var newFileName = startDate.ToString("yyyyMMddThhmmssZ") + "_" +
                                      endDate.ToString("yyyyMMddThhmmssZ") +
                                      "_raw.zip";

                    return File(fileContents, System.Net.Mime.MediaTypeNames.Application.Octet, newFileName);
                }
                finally
                {
                    //cleanup local export file that was returned from NetCdfUtil
                    if (System.IO.File.Exists(rawFileExportZipFile))
                    {
                        System.IO.File.Delete(rawFileExportZipFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also reached by exceptions from the inner block, after Close has already run.
                client.Abort();

                _logger.Error(ex, $"Error extracting raw files for range {startDate} - {endDate}");

                return Json(new { success = false, message = $"Error extracting raw files for range {startDate} - {endDate}", detailed = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Converts between the end date the user picks and the one stored on the job. One day is
        /// added when the request is built and one day taken away when a stored date is shown. For
        /// example, a chosen end day D is sent as D plus one day and displayed again as D.
        /// </summary>
        private DateTime adjustUserExportEndDate(DateTime userExportEndDate, bool forDisplay)
        {
            if (forDisplay)
            {
                return userExportEndDate.AddDays(-1);
            }
            else
            {
                return userExportEndDate.AddDays(1);
            }
        }

        private DateTime? getDateForDisplay(int? parentId, DateTime? date)
        {
            //only show start and end dates for parent rows
            if (parentId.HasValue)
            {
                return null;
            }
            else
            {
                return date;
            }
        }

        private string getNetCdfExportStatusForDisplay(int netCdfExportStatus)
        {
            try
            {
                // The int-to-enum cast accepts any value, so numbers with no matching member reach
                // the default branch and show as Unknown.
                var exportStatus = (NetCdfExportStatus)netCdfExportStatus;

                switch (exportStatus)
                {
                    // These three statuses display their enum member names unchanged.
                    case NetCdfExportStatus.WaitingOnChildren:
                    case NetCdfExportStatus.Processing:
                    case NetCdfExportStatus.Cancelled:
                        return exportStatus.ToString();
                    case NetCdfExportStatus.CompletedSuccessfully:
                        return "Completed Successfully";
                    case NetCdfExportStatus.CompletedWithException:
                        return "Completed with Error";
                    case NetCdfExportStatus.Ready:
                        return "Waiting";
                    default:
                        return "Unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
