/*
 * Admin-only controller for sending ship data to external data services and tracking those
 * submissions. Each service page is shown only when its SubsystemEnabled application setting
 * equals "true"; otherwise the user is redirected to the shared subsystem-disabled error page. The
 * send actions delegate to the data dissemination repository and report the outcome as JSON with a
 * success flag, logging any exception and returning it as a failure. The remaining actions render
 * partial views and Kendo grid data from SAMOS quality records and from listings of logged days.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using CALLAREL.Web.Controllers;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateRepositories;
using CALLAREL.CFEModel.Models;
using RENVARIA.Common.Extensions;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Web.Areas.DataDissemination.Models;
using CALLAREL.DataDisseminationModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Claims;

namespace CALLAREL.Web.Areas.DataDissemination.Controllers
{
    [AuthorizeAdminOnly]
    public class ShoreController : AdminBaseController
    {
        private IDeviceConfigurationRepository _devCfgRepo;
        private IAppSettingsRepository _appSettings;
        private IReferenceRepository _refRepo;
        private IEditableTemplateRepository _templateRepo;
        /// <summary>
        /// This repository backs every send, quality and tracking query in this controller.
        /// </summary>
        private IDataDisseminationRepository _ddRepo;

        #region Constructor
        public ShoreController(IEditableTemplateRepository templateRepo,
                               IDataDisseminationRepository ddRepo,
                               IDeviceConfigurationRepository configRepository, 
                               IReferenceRepository refRepository, IAppSettingsRepository appSettings)
        {
            _devCfgRepo = configRepository;
            _refRepo = refRepository;
            _templateRepo = templateRepo;
            _ddRepo = ddRepo;
            _appSettings = appSettings;
        }

        #endregion Constructor

        public ViewResult Index()
        {
            return View();
        }

        public ActionResult SAMOS()
        {
            // This is an exact, case-sensitive match, so a missing setting or the value "True"
            // redirects to the error page in the root area.
            if (_appSettings.GetApplicationSetting("SubsystemEnabled_SAMOS") == "true")
                return View();
            else
                return RedirectToAction("SubsystemDisabled", "Error", new { area = "", systemName = "SAMOS" });
        }

        [HttpPost]
        public async Task<JsonResult> SendDaytoSAMOS(DateTime dayToSend)
        {
            try
            {
                // Date strips the time of day, so any time on the chosen day sends that same day.
                bool success = await _ddRepo.SendDayToSAMOS(dayToSend.Date);
                // ToShortDateString formats the echoed day in the server's current culture.
                return Json(new { success, day = dayToSend.ToShortDateString() });
            }
            catch (Exception ex)
            {
                // Logged through the base controller's logger; the client receives a failure
                // object instead of an error status.
                _logger.Error(ex, "Error sending date range to SAMOS");
                return Json(new { success = false, day = dayToSend.ToShortDateString(), message = "- Error sending day to SAMOS -" });
            }
        }

        /// <summary>
        /// Ship metadata is sent when no type is supplied.
        /// </summary>
        public async Task<JsonResult> SendMetaDatatoSAMOS(SamosMetadataViewModel.MetadataTypes mdType = SamosMetadataViewModel.MetadataTypes.Ship)
        {
            try
            {
                bool success = false;
                switch (mdType)
                {
                    case SamosMetadataViewModel.MetadataTypes.Ship:
                        success = await _ddRepo.SendShipMetadataToSAMOS();
                        break;
                    case SamosMetadataViewModel.MetadataTypes.Instrument:
                        success = await _ddRepo.SendInstrumentMetadataToSAMOS();
                        break;
                    default:
                        // This is caught below like any other send failure, so the client sees
                        // success false rather than an exception.
                        throw new ArgumentException("Unknown metadata type, unable to submit!");
                }
                return Json( new { success } );
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error sending date range to SAMOS");
                return Json(new { success = false, message = "- Error sending metadata to SAMOS -" });
            }
        }

        /// <summary>
        /// The output is cached for 3600 seconds (one hour), so repeated calls can return an older
        /// rendering.
        /// </summary>
        [OutputCache(Duration = 3600)]
        public PartialViewResult GetSamosPercentages(int numberOfDays)
        {
            SamosPercentageViewModel vm = new SamosPercentageViewModel()
            {
                NumberOfDays = numberOfDays
            };

            // Blocks on the asynchronous query; a failure surfaces as an AggregateException thrown
            // from Wait.
            var t = _ddRepo.GetSamosDataQualityRecordsAsync(numberOfDays);
            t.Wait();
            vm.QualityRecords = t.Result;
            // Merges the flagged-sensor keys of all records without repeats; for example, keys {A,
            // B} and {B, C} give A, B, C. Distinct stays deferred until the view enumerates the
            // result.
            vm.SensorDesignators = (vm.QualityRecords.Select((curRec) => 
                {
                    return curRec.SensorPercentagesFlagged.Keys.ToList();
                }).SelectMany((d) => { return d; })).ToList().Distinct();

            return PartialView("~/Areas/DataDissemination/Views/Shared/_samosPercentFlagged.cshtml", vm);
        }


        public ActionResult TSG()
        {
            if (_appSettings.GetApplicationSetting("SubsystemEnabled_TSG") == "true")
                return View();
            else
                return RedirectToAction("SubsystemDisabled", "Error", new { area = "", systemName = "TSG Mailer" });
        }

        [HttpPost]
        public async Task<JsonResult> SendDaytoTSG(DateTime dayToSend)
        {
            try
            {
                // As with SAMOS, only the date part of the chosen day is sent.
                bool success = await _ddRepo.SendDayToTSG(dayToSend.Date);
                return Json(new { success, day = dayToSend.ToShortDateString() });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error sending date range to AOML TSG");
                return Json(new { success = false, day = dayToSend.ToShortDateString(), message = "- Error sending day to AOML TSG -" });
            }

        }

        public ActionResult NCEI()
        {
            if (_appSettings.GetApplicationSetting("SubsystemEnabled_NCEI") == "true")
                return View();
            else
                return RedirectToAction("SubsystemDisabled", "Error", new { area = "", systemName = "NCEI Mailer" });
        }

        public PartialViewResult NceiTrackingSummary()
        {
            // Submission status is only fetched for DALMELIA vessels. Other ships get the partial
            // with no model.
            if (ReferenceModel.Instance.CurrentShip.IsDALMELIAVessel)
            {
                // Blocks on the asynchronous status query; its result becomes the partial view's
                // model.
                var t = _ddRepo.GetShipsSubmissionStatus();
                t.Wait();

                return PartialView(t.Result);
            }
            else
            {
                // The string cast selects the view-name overload with a null name, so the default
                // partial for this action renders without a model.
                return PartialView((string)null);
            }
        }

        /// <summary>
        /// The tracking data is bound from the request and passed straight to the partial view.
        /// </summary>
        public PartialViewResult NceiCorruptDays(NceiTrackingData model)
        {
            return PartialView(model);
        }

        public PartialViewResult NceiMissingDays(NceiTrackingData model)
        {
            return PartialView(model);
        }

        public ActionResult CorruptDates_Read([DataSourceRequest] DataSourceRequest request)
        {
            // Keeps only the days flagged as corrupt and projects them to their dates; Kendo then
            // applies the grid's paging, sorting and filtering.
            var dates = _ddRepo.GetLoggedDaysFromSDAT().Where((ld) => { return ld.IsCorrupt; }).Select((d) => {return d.Date; });
            // AllowGet lets the grid read this data with a GET request.
            return Json(dates.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult MissingDates_Read([DataSourceRequest] DataSourceRequest request)
        {
            // Works like the corrupt-days read, but selects the days flagged as missing.
            var dates = _ddRepo.GetLoggedDaysFromSDAT().Where((ld) => { return ld.IsMissing; }).Select((d) => {return d.Date; });
            return Json(dates.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
    }
}
