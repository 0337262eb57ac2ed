/*
 * Serves the QA/QC monitor page and the JSON data sources behind its Kendo grids: reference lists
 * for filters, per-definition and per-message severity summaries, finding history, time-source
 * devices and their history, and deletion of logged records. Read actions take a cutoff timestamp
 * and a set of disabled definition IDs and pass them to the monitor repository. They merge the
 * rows with definitions from the definition repository and the device configuration, then return a
 * DataSourceResult so the grid's paging, sorting and filtering are applied on the server. Deletion
 * goes through the monitor repository and then tells the QA/QC service, over a WCF command client,
 * to reload its definitions.
 */
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQC.WCF;
using CALLAREL.QAQCDataRepositories.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Logging;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.Web.Areas.QAQC.Models;
using CALLAREL.Web.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.QAQC.Controllers
{
    /// <summary>
    /// Each read action builds its result from the repositories on every call and keeps nothing
    /// between requests, so the grids can call them in any order.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Reviewed 7/13/2016 JSmith - Partial restructure already in place. Further breakdown to be addressed by future desings as needed.")]
    [SuppressMessage("ReSharper", "TooManyDependencies", Justification = "Reviewed 7/13/2016 JSmith - Partial restructure already in place. Further breakdown to be addressed by future desings as needed.")]
    public class MonitorController : Controller
    {
        /// <summary>
        /// Shared by all controller instances; the delete action logs failures here and returns
        /// false rather than throwing.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplies the reference dictionaries for quality functions and severities, keyed by ID.
        /// Also holds the current device configuration, whose ConfigModels map message definition
        /// IDs to models.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configRepository;
        /// <summary>
        /// Source of the quality definitions, and of the lookup of which definitions apply to a
        /// message definition.
        /// </summary>
        private readonly IQAQCDefinitionRepository _qaqcRepository;
        /// <summary>
        /// Source of logged results (summaries, history, time sources) and the target of record
        /// deletion.
        /// </summary>
        private readonly IQAQCMonitorRepository _qaqcMonitorRepository;

        /// <summary>
        /// The constructor has no null checks, so a missing repository only shows up when an action
        /// first uses it.
        /// </summary>
        public MonitorController(IQAQCDefinitionRepository qaqcRepository, IQAQCMonitorRepository qaqcMonitorRepository, IDeviceConfigurationRepository configRepository)
        {
            _qaqcRepository = qaqcRepository;
            _configRepository = configRepository;
            _qaqcMonitorRepository = qaqcMonitorRepository;
        }

        /// <summary>
        /// Builds ID/name pairs for the page's filters: every quality function except Unknown, and
        /// every severity.
        /// </summary>
        public ViewResult Index()
        {
            var vm = new QAQCMonitorViewModel
                     {
                         FunctionTypes = _configRepository.Reference.QualityFunctions.Values.Where(f => f.ID != (int)QualityFunctions.Unknown)
                                                       .Select(f => new DTObj<int> { ID = f.ID, Name = f.Name })
                                                       .ToList(),
                         SeverityTypes = _configRepository.Reference.QualitySeverities.Values.Select(f => new DTObj<int> { ID = f.ID, Name = f.Name }).ToList()
                     };

            return View(vm);
        }

        /// <summary>
        /// Deletes logged records, optionally limited by cutoff and disabled IDs (nulls are passed
        /// through as is). Only if that succeeds does it ask the service to reload. The JSON
        /// carries false when either step reports failure or the outer block throws.
        /// </summary>
        [AuthorizeAdminOnly("http://schemas.renvaria.dalmelia.gov/identity/claims/qaqcEditor")]
        public JsonResult DeleteQaQcRecords(DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null)
        {
            try
            {
                var result = false;
                // A client is created per call and disposed by the using block. Close runs on the
                // normal path, and Abort runs in the catch because a faulted channel cannot be
                // closed cleanly.
                using (var proxy = new QAQCCommandClient())
                {
                    try
                    {
                        // If the repository reports failure, the service is not contacted and
                        // false is returned.
                        result = _qaqcMonitorRepository.DeleteQaQcRecords(cutoffTimestamp, disabledQAQCIDs);
                        if (!result)
                            _logger.Error("Error deleting QAQC log records.");

                        if (result)
                        {
                            // From here result reflects the service call, so records can already
                            // be deleted while the action still returns false.
                            result = proxy.UpdateQaqcDefinitionsSaved();
                            if (!result)
                                _logger.Error("Error reinitializing QAQC Service after log records deletion.");
                        }
                        proxy.Close();
                    }
                    catch (Exception e)
                    {
                        // After Abort, result keeps its last value. For example, if the delete
                        // returned true and the service call then threw, the action still returns
                        // true.
                        proxy.Abort();
                        _logger.Error(e, "Error notifying QAQC of configuration publish while deleting log records.");
                    }
                }


                return Json(new z<bool>(result));
            }
            catch (Exception e)
            {
                // Reached when creating or disposing the client throws, since errors inside the
                // using block are caught by the inner handler.
                _logger.Error(e, "Error deleting QA/QC records!");
            }

            return Json(new z<bool>(false));
        }

        public JsonResult GetQAQCDefinitions([DataSourceRequest] DataSourceRequest request)
        {
            // Enabled definitions only, ordered by display order then name, with keywords carried
            // in Tag. The query stays deferred until ToDataSourceResult applies the grid request
            // to it.
            var result = _qaqcRepository.RequestQualityDefinitions().Where(qd => qd.IsEnabled).OrderBy(qd => qd.DisplayOrder).ThenBy(qd => qd.DisplayName)
                                       .Select(qd => new DTObj<Guid> { ID = qd.ID, Name = qd.DisplayName, Tag = qd.Keywords });

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns one row per enabled definition, whether or not it has logged results since the
        /// cutoff. A cutoff arriving with unspecified kind is treated as local time by
        /// ToUniversalTime.
        /// </summary>
        public ActionResult QAQCMessage_Read([DataSourceRequest] DataSourceRequest request, DateTime cutoffTimestamp, Guid[] disabledQAQCIDs)
        {
            cutoffTimestamp = cutoffTimestamp.ToUniversalTime();
            var result = new List<QualityDefinitionModelMonitorViewModel>();

            // This ordering fixes the row order before any sort the grid request adds.
            var allQAQCDefs = _qaqcRepository.RequestQualityDefinitions().OrderBy(qd => qd.DisplayOrder).ThenBy(qd => qd.DisplayName).Where(d => d.IsEnabled);
            // Materialized once, so the repository query is not rerun for each definition; each
            // definition then scans the list for its summary.
            var definitionSummary = _qaqcMonitorRepository.GetQualityDefinitionSummary(cutoffTimestamp, disabledQAQCIDs).ToList();
            foreach (var qualityDefinition in allQAQCDefs)
            {
                var summary = definitionSummary.FirstOrDefault(s => s.QualityDefinitionId == qualityDefinition.ID);
                if (summary != null)
                {
                    result.Add(new QualityDefinitionModelMonitorViewModel(summary)
                               {
                                   Id = summary.QualityDefinitionId,
                                   DisplayName = summary.DisplayName,
                                   QualityFunctionName = summary.QualityFunctionName,
                                   LastSeverityID = summary.LastSeverityId ?? 1,
                                   LastTimestamp = summary.LastTransitionTimestamp != null ? new DateTime(summary.LastTransitionTimestamp.Value.Ticks, DateTimeKind.Utc) : (DateTime?)null,
                                   SeverityCount_ERRORS = summary.ErrorCount ?? 0,
                                   SeverityCount_WARNINGS = summary.WarningCount ?? 0
                               });
                }
                else
                {
                    // Definitions with no summary show as Normal with zero counts and no
                    // timestamp, on top of an empty QualityLog.
                    result.Add(new QualityDefinitionModelMonitorViewModel(new QualityLog())
                               {
                                   Id = qualityDefinition.QualityDefinitionId,
                                   DisplayName = qualityDefinition.DisplayName,
                                   QualityFunctionName = qualityDefinition.QualityFunction.QualityFunctionName,
                                   LastSeverityID = (int)QualitySeverities.Normal,
                                   LastTimestamp = null,
                                   SeverityCount_ERRORS = 0,
                                   SeverityCount_WARNINGS = 0

                               });
                }
            }
            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds one row per message definition by folding together its summary rows, one per
        /// quality definition, into per-definition statuses and message-level totals.
        /// </summary>
        public ActionResult MessageStatus_Read([DataSourceRequest] DataSourceRequest request, DateTime cutoffTimestamp, Guid[] disabledQAQCIDs)
        {
            cutoffTimestamp = cutoffTimestamp.ToUniversalTime();
            var result = new List<MessageDefinitionModelMonitorViewModel>();

            var messageSummaries = _qaqcMonitorRepository.GetQaQcSummary(cutoffTimestamp, disabledQAQCIDs).ToList();
            // Fetched once and passed to each GetQAQCDefsForMessageDef call below, so definitions
            // are not reloaded per summary row.
            var qaqcDefinitions = _qaqcRepository.GetAllQaqcDefinitions();
            foreach (var curSummary in messageSummaries)
            {
                // With no current device configuration, every row is skipped and the result is
                // empty.
                if(_configRepository.CurrentDeviceConfiguration == null)
                    continue;
                // Summaries for messages absent from the configuration, or whose model is not a
                // MessageDefinitionModel, are dropped.
                if (!_configRepository.CurrentDeviceConfiguration.ConfigModels.ContainsKey(curSummary.message_definition_id)) continue;
                var mDef = _configRepository.CurrentDeviceConfiguration.ConfigModels[curSummary.message_definition_id] as MessageDefinitionModel;
                if (mDef == null) continue;

                // The date is kept only when a timestamp exists and the severity is not Normal. A
                // null severity compares as not Normal, so it keeps its timestamp.
                var lastDate = curSummary.last_severity_id != (int)QualitySeverities.Normal ? curSummary.last_transition_timestamp != null ? new DateTime(curSummary.last_transition_timestamp.Value.Ticks, DateTimeKind.Utc) : (DateTime?)null : null;
                var mDefQAQCDefs = _qaqcRepository.GetQAQCDefsForMessageDef(curSummary.message_definition_id, qaqcDefinitions);
                // The first summary row for a message creates its grid row; later rows for the
                // same message update it.
                var newSummaryVm = result.FirstOrDefault(r => r.MessageDefId == mDef.ID);
                if (newSummaryVm != null)
                {
                    // A summary row whose definition is not attached to the message matches no
                    // status here and is ignored, totals included.
                    var qdSummary = newSummaryVm.SeverityStatuses.FirstOrDefault(s => s.QualityDefinitionId == curSummary.quality_definition_id);
                    if (qdSummary != null)
                    {
                        qdSummary.SeverityId = curSummary.last_severity_id ?? (int)QualitySeverities.Normal;
                        qdSummary.TotalErrorTime = TimeSpan.FromHours(curSummary.total_error_time_hours == null ? 0 : (double)curSummary.total_error_time_hours);
                        qdSummary.TotalWarningTime = TimeSpan.FromHours(curSummary.total_warning_time_hours == null ? 0 : (double)curSummary.total_warning_time_hours);
                        qdSummary.LastTimestamp = lastDate;

                        // Message severity is the worst across its statuses: Error over Warning
                        // over Normal. The timestamp is the earliest among statuses at that
                        // severity, and Min skips nulls. For example, Error statuses at 10:00 and
                        // 12:00 give 10:00.
                        if (newSummaryVm.SeverityStatuses.Any(s => s.SeverityId == (int)QualitySeverities.Error))
                        {
                            var minDate = newSummaryVm.SeverityStatuses.Where(s => s.SeverityId == (int)QualitySeverities.Error).Min(m => m.LastTimestamp);
                            newSummaryVm.LastSeverityID = (int)QualitySeverities.Error;
                            newSummaryVm.LastTimestamp = minDate;
                        }
                        else if (newSummaryVm.SeverityStatuses.Any(s => s.SeverityId == (int)QualitySeverities.Warning))
                        {
                            var minDate = newSummaryVm.SeverityStatuses.Where(s => s.SeverityId == (int)QualitySeverities.Warning).Min(m => m.LastTimestamp);
                            newSummaryVm.LastSeverityID = (int)QualitySeverities.Warning;
                            newSummaryVm.LastTimestamp = minDate;
                        }
                        else
                        {
                            newSummaryVm.LastSeverityID = (int)QualitySeverities.Normal;
                            newSummaryVm.LastTimestamp = null;
                        }

                        // Times and counts add up across all matched summary rows of the message.
                        newSummaryVm.TotalErrorTime = newSummaryVm.TotalErrorTime + TimeSpan.FromHours(curSummary.total_error_time_hours == null ? 0 : (double)curSummary.total_error_time_hours);
                        newSummaryVm.TotalWarningTime = newSummaryVm.TotalWarningTime + TimeSpan.FromHours(curSummary.total_warning_time_hours == null ? 0 : (double)curSummary.total_warning_time_hours);
                        newSummaryVm.SeverityCount_ERRORS = newSummaryVm.SeverityCount_ERRORS + (curSummary.error_count ?? 0);
                        newSummaryVm.SeverityCount_WARNINGS = newSummaryVm.SeverityCount_WARNINGS + (curSummary.warning_count ?? 0);
                    }
                }
                else
                {
                    // One status per definition attached to the message. Only the one matching
                    // this summary row is filled in; the rest keep their default values until
                    // later rows update them.
                    var newSummary = mDefQAQCDefs.Select(d => new SeverityStatusModel
                                                              {
                                                                  QualityDefinitionId = d.QualityDefinitionId,
                                                              }).ToList();

                    var qdSummary = newSummary.FirstOrDefault(s => s.QualityDefinitionId == curSummary.quality_definition_id);
                    if (qdSummary != null)
                    {
                        qdSummary.SeverityId = curSummary.last_severity_id ?? (int)QualitySeverities.Normal;
                        qdSummary.TotalErrorTime = TimeSpan.FromHours(curSummary.total_error_time_hours == null ? 0 : (double)curSummary.total_error_time_hours);
                        qdSummary.TotalWarningTime = TimeSpan.FromHours(curSummary.total_warning_time_hours == null ? 0 : (double)curSummary.total_warning_time_hours);
                        qdSummary.LastTimestamp = lastDate;
                    }

                    // On creation, the timestamp, totals and counts come from this first row even
                    // when its definition matched no status.
                    result.Add(new MessageDefinitionModelMonitorViewModel(mDef)
                               {
                                   LastSeverityID = newSummary.Any(s => s.SeverityId == (int) QualitySeverities.Error) ? (int) QualitySeverities.Error :
                                                    newSummary.Any(s => s.SeverityId == (int) QualitySeverities.Warning) ? (int) QualitySeverities.Warning : (int) QualitySeverities.Normal,
                                   LastTimestamp = lastDate,
                                   TotalErrorTime = TimeSpan.FromHours(curSummary.total_error_time_hours == null ? 0 : (double)curSummary.total_error_time_hours),
                                   TotalWarningTime = TimeSpan.FromHours(curSummary.total_warning_time_hours == null ? 0 : (double)curSummary.total_warning_time_hours),
                                   SeverityCount_ERRORS = curSummary.error_count ?? 0,
                                   SeverityCount_WARNINGS = curSummary.warning_count ?? 0,
                                   SeverityStatuses = newSummary
                               });
                }
            }

            // Sorted by display name before the grid request is applied.
            return Json(result.OrderBy(r => r.DisplayName).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns one row per quality definition attached to the given message, with that
        /// message's results since the cutoff or Normal defaults.
        /// </summary>
        public ActionResult MessageDetails_Read([DataSourceRequest] DataSourceRequest request, DateTime cutoffTimestamp, Guid[] disabledQAQCIDs, Guid messageDefID)
        {
            cutoffTimestamp = cutoffTimestamp.ToUniversalTime();
            var result = new List<QualityDefinitionModelMonitorViewModel>();

            var allQaqcDefs = _qaqcRepository.GetAllQaqcDefinitions();
            var relatedQaqcDefsForMsg = _qaqcRepository.GetQAQCDefsForMessageDef(messageDefID, allQaqcDefs);
            // The summary covers all messages; it is narrowed to the requested message in memory
            // by the lookup below.
            var messageSummaries = _qaqcMonitorRepository.GetQaQcSummary(cutoffTimestamp, disabledQAQCIDs).ToList();
            foreach (var qaqcDef in relatedQaqcDefsForMsg)
            {
                // The match is made on the quality definition id and the requested message,
                // taking the first summary row found for that pair in the period.
                var summary = messageSummaries.FirstOrDefault(q => q.quality_definition_id == qaqcDef.QualityDefinitionId && q.message_definition_id == messageDefID);
                if (summary != null)
                {
                    // The timestamp follows the same rule as the message status: kept only for a
                    // non-Normal severity that has one, and marked Utc.
                    result.Add(new QualityDefinitionModelMonitorViewModel(qaqcDef)
                               {
                                   QualityDefinitionId = summary.quality_definition_id,
                                   DisplayName = qaqcDef.DisplayName,
                                   QualityFunctionName = qaqcDef.QualityFunction.QualityFunctionName,
                                   LastSeverityID = summary.last_severity_id ?? (int)QualitySeverities.Normal,
                                   LastTimestamp = summary.last_severity_id != (int)QualitySeverities.Normal ? summary.last_transition_timestamp != null ? new DateTime(summary.last_transition_timestamp.Value.Ticks, DateTimeKind.Utc) : (DateTime?)null : null,
                                   SeverityCount_ERRORS = summary.error_count ?? 0,
                                   SeverityCount_WARNINGS = summary.warning_count ?? 0
                               });
                }
                else
                {
                    // A definition with no logged result for this message shows as Normal with
                    // zero counts.
                    result.Add(new QualityDefinitionModelMonitorViewModel(qaqcDef)
                               {
                                   Id = qaqcDef.QualityDefinitionId,
                                   DisplayName = qaqcDef.DisplayName,
                                   QualityFunctionName = qaqcDef.QualityFunction.QualityFunctionName,
                                   LastSeverityID = (int)QualitySeverities.Normal,
                                   LastTimestamp = null,
                                   SeverityCount_ERRORS = 0,
                                   SeverityCount_WARNINGS = 0

                               });
                }
            }

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult MessageDetailFindings_Read([DataSourceRequest] DataSourceRequest request, DateTime cutoffTimestamp, Guid[] disabledQAQCIDs, Guid messageDefID)
        {
            // Reuses the finding history with a single-message filter. The cutoff is never null
            // here, so MessageLog_Read converts it to UTC.
            return MessageLog_Read(request, cutoffTimestamp, disabledQAQCIDs, new[] {messageDefID});
        }

        /// <summary>
        /// Lists time-source devices that are enabled both on their own and for all owners. Each
        /// entry carries the ID of its first datafield at the ExternalTime position.
        /// </summary>
        public ActionResult TimeSourceDevice_Read([DataSourceRequest] DataSourceRequest request, Guid[] disabledQAQCIDs)
        {
            var result = new List<QAQCTimeSource>();

            var timeSourceDevices = _qaqcMonitorRepository.GetQAQCTimeSourceDevices(disabledQAQCIDs);
            foreach (var td in timeSourceDevices)
            {
                if (!td.IsEnabled || !td.IsEnabledAllOwners) continue;
                result.Add(new QAQCTimeSource
                           {
                               DeviceName = td.DisplayName, 
                               Id = td.ID, 
                               DatafieldId = td.QualityDatafields.FirstOrDefault(f => f.DataFieldPosition == (int)DerivedDataFieldPosition.ExternalTime).ID
                           });
            }

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetTimeSourceData([DataSourceRequest] DataSourceRequest request, DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null)
        {
            // A missing cutoff defaults to 24 hours before now in UTC. A supplied cutoff is passed
            // on without a UTC conversion, unlike MessageLog_Read.
            cutoffTimestamp = cutoffTimestamp ?? DateTime.UtcNow.AddDays(-1);
            var result = _qaqcMonitorRepository.GetTimeSourceHistory(cutoffTimestamp.Value, disabledQAQCIDs);

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult MessageLog_Read([DataSourceRequest] DataSourceRequest request, DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null, Guid[] messageIDs = null)
        {
            // A missing cutoff means the last 24 hours, and a supplied one is converted to UTC.
            // Null message IDs are passed through to the repository.
            cutoffTimestamp = cutoffTimestamp == null ? DateTime.UtcNow.AddDays(-1) : cutoffTimestamp.Value.ToUniversalTime();
            var result = new List<QAQCFindingDetailed>();

            var summaryResult = _qaqcMonitorRepository.GetQaQcHistory(cutoffTimestamp.Value, disabledQAQCIDs, messageIDs);
            // Each history row needs a quality function ID, a definition ID, a severity ID and a
            // timestamp. Reading .Value on a null throws, and an ID missing from the reference
            // dictionaries throws a lookup error.
            foreach (var r in summaryResult)
            {
                result.Add(new QAQCFindingDetailed
                           {
                               ActualDataWithIssue = r.message_value,
                               DatafieldDefID = Guid.Empty,
                               FunctionType = new DTObj<int>
                                              {
                                                  ID = r.quality_function_id.Value,
                                                  Name = _configRepository.Reference.QualityFunctions[r.quality_function_id.Value].Name
                                              },
                               QualityDefinition = new DTObj<Guid>
                                                   {
                                                       ID = r.quality_definition_id.Value,
                                                       Name = r.display_name
                                                   },
                               Severity = new DTObj<int>
                                          {
                                              ID = r.quality_severity_id.Value,
                                              Name = _configRepository.Reference.QualitySeverities[r.quality_severity_id.Value].Name
                                          },
                               MessageDefID = r.message_definition_id ?? Guid.Empty,
                               Timestamp = new DateTime(r.timestamp.Value.Ticks, DateTimeKind.Utc),
                               QualityLogId = r.quality_log_id
                           });
            }

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult TimeServer_Read([DataSourceRequest] DataSourceRequest request, DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null, Guid[] messageIDs = null)
        {
            // Returns the same time-source history as GetTimeSourceData for the same cutoff and
            // disabled IDs, with the same 24-hour default.
            cutoffTimestamp = cutoffTimestamp ?? DateTime.UtcNow.AddDays(-1);
            var result = _qaqcMonitorRepository.GetTimeSourceHistory(cutoffTimestamp.Value, disabledQAQCIDs);

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
    }
}
