/*
 * Serves the event area's MVC pages and the JSON and grid endpoints behind them: viewing and
 * joining events, editing GMI entries, trigger history, event management and run inspection.
 * Template data comes from the editable template repository, event data from the event logger
 * repository, and run logs from an EventLoggerCommandClient that each action creates and disposes
 * in a using block. Most read actions catch exceptions, log them through NLog and return an empty
 * grid or a Success=false object instead of an error page. A user's access level to a template
 * comes from the repository's permission string plus the Scientist role. Data downloads tell every
 * EventHub client through SignalR when zip building starts and when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Web.Mvc;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.TemplateManagerModel.TemplateModels;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using Microsoft.AspNet.SignalR;
using CALLAREL.EventLogger.WCF;
using CALLAREL.EventModel.WCF;
using CALLAREL.EventModel.ViewModels.Management;
using CALLAREL.EventModel.ViewModels.Participation;
using CALLAREL.EventModel.ViewModels.Feedback;
using NLog;

namespace CALLAREL.Web.Areas.Event.Controllers
{
	/// <summary>
	/// Every action needs an authenticated user, and some actions also carry AuthorizeAdminOnly for
	/// a role or claim.
	/// </summary>
	[System.Web.Mvc.Authorize]
	public class HomeController : Controller
	{
		#region Data

		/// <summary>
		/// One static logger is shared by all instances. Some catch blocks call
		/// LogManager.GetCurrentClassLogger() directly and reach the same class logger.
		/// </summary>
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		private IEditableTemplateRepository _templateRepo = null;
		private IEventLoggerRepository _eventRepo = null;
		private IAppSettingsRepository _appSettings = null;
		/// <summary>
		/// Passed to GetCurrentTemplatesOfTypeId in EventManagement_Read to choose which templates
		/// appear as event rows.
		/// </summary>
		private int _eventTemplateTypeID = 5;

		#endregion 

		#region Constructor

		/// <summary>
		/// The injected repositories are stored as given, with no null check.
		/// </summary>
		public HomeController(IEditableTemplateRepository templateRepo, IEventLoggerRepository eloggerRepo, IAppSettingsRepository appSettings)
		{
			this._templateRepo = templateRepo;
			this._eventRepo = eloggerRepo;
			this._appSettings = appSettings;
		}

		#endregion

		#region DS Viewer Index

		//
		// GET: /Event/Home/

		public ActionResult Index(Guid? eventID = null)
		{
			#region load live event

			// Post-redirect-get: a known event's IDs go into TempData and the browser is sent to a
			// plain Index URL. TempData lives through exactly that one redirect.
			if (eventID.HasValue)
			{
				var eventT = _eventRepo.GetEventTemplate(eventID.Value);
				// An unknown eventID falls through and renders the viewer with nothing preloaded.
				if (eventT != null)
				{
					TempData["PriorTemplateID"] = eventT.Id;
					TempData["PriorEventID"] = eventID;
					return RedirectToAction("Index");
				}
			}

			#endregion

			// Runs on the request after the redirect. Reading TempData marks the entries for
			// removal, so a page refresh shows the plain viewer.
			if (TempData.ContainsKey("PriorTemplateID"))
			{
				ViewBag.PriorTemplateID = TempData["PriorTemplateID"].ToString();
				// Both keys are always stored together above, so a PriorTemplateID entry implies a
				// PriorEventID entry.
				ViewBag.PriorEventID = TempData["PriorEventID"].ToString();
			}

			return View();
		}

		#endregion

		#region GMI Management

		public ViewResult GlobalMetaItems()
		{
			return View();
		}

		/// <summary>
		/// Feeds a grid. If the repository throws, the grid still gets an empty result rather than
		/// an error.
		/// </summary>
		public JsonResult EventGMI_Read([DataSourceRequest]DataSourceRequest request)
		{
			var gmiList = new List<GlobalMetaItem>();

			try
			{
				gmiList = _eventRepo.GetGlobalMetaItems().ToList();
			}
			catch (Exception exc)
			{
				LogManager.GetCurrentClassLogger().Error(exc, "Error generating list of event global meta items!");
			}

			return Json(gmiList.ToDataSourceResult(request));
		}

		/// <summary>
		/// Filter for a type lookup. string.Contains is ordinal and case-sensitive, so "Int"
		/// matches a type named "Integer" but "int" does not. Empty text returns every type.
		/// </summary>
		public JsonResult EventGmiDataTypes_Read(string text)
		{
			List<DTObj<int>> dataTypes = new List<DTObj<int>>();
			try
			{
				dataTypes = _eventRepo.GetGlobalMetaItemTypes().ToList();
				if (!String.IsNullOrEmpty(text))
				{
					dataTypes = dataTypes.Where(p => p.Name.Contains(text)).ToList();
				}
			}
			catch (Exception exc)
			{
				LogManager.GetCurrentClassLogger().Error(exc, "Error generating list of event global meta item types!");
			}

			// AllowGet is required because MVC refuses JSON for GET requests by default.
			return Json(dataTypes, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Only callers holding the claim named in the attribute may add entries.
		/// </summary>
		[AuthorizeAdminOnly("http://schemas.renvaria.dalmelia.gov/identity/claims/gmiEditor")]
		public JsonResult AddGMI(int gmiTypeID, string name, string description)
		{
			_logger.Info("Adding new GMI named '" + name + "'");
			try
			{
				// Success carries the repository's own boolean. Only an exception adds a Message.
				return Json(new { Success = _eventRepo.AddGlobalMetaItem(gmiTypeID, name, description) });
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error adding GMI with name '" + name + "'");
				// The raw exception message goes back to the client for display.
				return Json(new { Success = false, Message = exc.Message });
			}
		}

		[AuthorizeAdminOnly("http://schemas.renvaria.dalmelia.gov/identity/claims/gmiEditor")]
		public JsonResult DeleteGMI(Guid gmiID)
		{
			_logger.Info(String.Format("Deleting GMI with ID {0}", gmiID));
			try
			{
				return Json(new { Success = _eventRepo.DeleteGlobalMetaItem(gmiID) });
			}
			catch (Exception exc)
			{
				_logger.Error(exc, String.Format("Error deleting GMI with ID {0}", gmiID));
				return Json(new { Success = false, Message = exc.Message });
			}
		}

		/// <summary>
		/// gmiType picks the generic type the options are read as. Only "integer", "string" and
		/// "decimal" are known. Any other value gives Success=false with "No matching type", and a
		/// known type returns at once without touching result.
		/// </summary>
		public JsonResult GetOptionsForGMI(Guid gmiID, string gmiType = "integer")
		{
			_logger.Info(String.Format("Retrieving options for GMI with ID {0}", gmiID));
			JsonResult result = null;
			try
			{
				switch (gmiType)
				{
					case "integer":
						return Json(new { Success = true, Options = _eventRepo.GetGlobalMetaItemOptions<int>(gmiID) }, JsonRequestBehavior.AllowGet);

					case "string":
						return Json(new { Success = true, Options = _eventRepo.GetGlobalMetaItemOptions<string>(gmiID) }, JsonRequestBehavior.AllowGet);

					case "decimal":
						return Json(new { Success = true, Options = _eventRepo.GetGlobalMetaItemOptions<decimal>(gmiID) }, JsonRequestBehavior.AllowGet);
						
					default:
						result = Json(new { Success = false, Message = "No matching type" }, JsonRequestBehavior.AllowGet);
						break;
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, String.Format("Error retrieving options for GMI with ID {0}", gmiID));
				result = Json(new { Success = false, Message = exc.Message }, JsonRequestBehavior.AllowGet);
			}
			return result;
		}

		/// <summary>
		/// POST only, and the same claim as adding and deleting. The whole option list and the
		/// optional selected option go to the repository in a single call.
		/// </summary>
		[AuthorizeAdminOnly("http://schemas.renvaria.dalmelia.gov/identity/claims/gmiEditor")]
		[HttpPost]
		public JsonResult UpdateGMI(Guid gmiID, string name, string description, IList<string> options, string selectedOption = null)
		{
			_logger.Info(String.Format("Updating GMI with ID {0}", gmiID));
			JsonResult result = null;
			try
			{
				_eventRepo.UpdateGlobalMetaItem(gmiID, name, description, options, selectedOption);
				result = Json(new { Success = true });
			}
			catch (Exception exc)
			{
				_logger.Error(exc, String.Format("Error updating GMI with ID {0}", gmiID));
				result = Json(new { Success = false, Message = exc.Message });
			}
			return result;
		}
		#endregion
		#region DS Participant Managament

		/// <summary>
		/// The page title is the template's BrowserTitle, or "EVENT - " plus the event name when
		/// that is blank. On any failure the view gets an empty model instead of an error page.
		/// </summary>
		public ViewResult Participate(Guid eventID)
		{
			try
			{
				var name = this.User.Identity.Name;

				_logger.Trace("Loading participation view for user {0}", name);

				var participationVM = getEventParticipationVM(eventID);

				ViewBag.Title = String.IsNullOrWhiteSpace(participationVM.TemplateVM.BrowserTitle) ? "EVENT - " + participationVM.Name : participationVM.TemplateVM.BrowserTitle;

				return View(participationVM);
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error adding user as participant for event {0}!", eventID);
				return View(new EventParticipationViewModel());
			}
		}

		/// <summary>
		/// The counts start at zero here because this model is not filled from running-event data.
		/// The access level is worked out for the current user.
		/// </summary>
		private EventParticipationViewModel getEventParticipationVM(Guid eventID)
		{
			EventTemplate curET = _eventRepo.GetEventTemplate(eventID);

			var participationVM = new EventParticipationViewModel()
			{
				Description = curET.Description,
				EventID = eventID,
				Name = curET.Name,
				NumberActive = 0,
				Participants = 0,
				TemplateID = curET.Id,
				TemplateVM = curET.ViewModel,
				UsersAccessLevel = determineAccessLevel(curET)
			};

			return participationVM;
		}

		#endregion

		#region ViewImages

		/// <summary>
		/// The MIME type comes from the lowercased extension: ".JPG" gives "image/jpeg" and ".png"
		/// gives "image/png". Any other extension leaves just "image/".
		/// </summary>
		public ActionResult ViewImage(Guid callarelFileID, Guid templateID)
		{
			CallarelFileModel fileModel = _templateRepo.GetFileForTemplate(callarelFileID, templateID, true, false);
			#region compute content type

			string contentType = "image/";
			string ext = Path.GetExtension(fileModel?.FileName).ToLower();
			switch (ext)
			{
				case ".jpeg":
				case ".jpg":
					contentType += "jpeg";
					break;
				case ".png":
					contentType += "png";
					break;
			}

			#endregion

			return new FileContentResult(fileModel?.FileData, contentType);
		}
		#endregion

		#region AutoLayout 

		public PartialViewResult AutoLayoutFeedbackForEditor()
		{
			return PartialView("_AutoLayoutFeedbackForEditor");
		}

		#endregion

		#region ManualLayout

		/// <summary>
		/// Guid.Empty skips the repository and renders the pane with an empty model.
		/// </summary>
		public PartialViewResult ManualLayoutFeedbackPane(Guid eventID)
		{
			var participationVM = new EventParticipationViewModel();
			if (eventID != Guid.Empty)
			{
				participationVM = getEventParticipationVM(eventID);
			}

			return PartialView("_ManualLayoutFeedbackPane", participationVM);
		}

		#endregion

		#region Diagnostics Log

		/// <summary>
		/// No query is made for Guid.Empty, so the grid gets an empty list. The second argument
		/// goes to the logger service as null.
		/// </summary>
		public ActionResult DiagnosticsLog_Read([DataSourceRequest]DataSourceRequest request, Guid eventID)
		{
			List<DiagnosticsLogEntry> diagnosticsLog = new List<DiagnosticsLogEntry>();
			if (eventID != Guid.Empty)
			{

				try
				{
					using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
					{
						diagnosticsLog = eventLoggerClient.GetDiagnosticsLogs(eventID, null).ToList();
					}
				}
				catch (Exception exc)
				{
					LogManager.GetCurrentClassLogger().Error(exc, "Error reading diagnostics log!");
				}
			}
			return Json(diagnosticsLog.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
		}

		#endregion

		#region Trigger Controls
		/// <summary>
		/// The buttons are the items in the template's ManualTriggers category. Each button's log
		/// is fetched separately, tagged with its ID and name, and all presses are merged newest
		/// first. The list is returned as plain JSON, not as a DataSourceResult.
		/// </summary>
		public ActionResult ButtonPressesGrid_Read([DataSourceRequest]DataSourceRequest request, Guid eventID)
		{
			if (eventID != Guid.Empty)
			{
				try
				{
					using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
					{
						var manualTriggers = _eventRepo.GetEventTemplate(eventID).ViewModel.Categories
							.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers).Items.ToList();

						var results = new List<ButtonPressViewModel>();

						foreach (var button in manualTriggers)
						{
							results.AddRange(
								eventLoggerClient.GetManualTriggerLog(eventID, button.ID).ToList()
								.Select(l =>
								{
									return new ButtonPressViewModel()
									{
										EventID = l.EventID,
										ManualTriggerID = button.ID,
										ButtonName = button.Name,
										ButtonPressTimestamp = l.Timestamp,
										PressedByUserName = l.UserName,
										ComputerName = l.ComputerName
									};
								})
								);
						}

						// With no presses, or on any exception, the same empty list at the end is
						// returned.
						if (results.Count() > 0)
						{
							return Json(results.OrderByDescending(b => b.ButtonPressTimestamp).ToList(), JsonRequestBehavior.AllowGet);
						}

					}
				}
				catch (Exception exc)
				{
					LogManager.GetCurrentClassLogger().Error(exc, "Error reading button press history!");
				}
			}

			return Json(new List<ButtonPressViewModel>(), JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Dropdown items: Text is the press time in the sortable "u" format and Value is its tick
		/// count. With no presses, or on error, a single "- Not Yet Clicked -" item with Value 0 is
		/// returned.
		/// </summary>
		public JsonResult GetButtonPressHistory(Guid eventID, Guid buttonID)
		{
			if (eventID != Guid.Empty)
			{
				try
				{
					using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
					{
						var results = eventLoggerClient.GetManualTriggerLog(eventID, buttonID).Select(curTL => new { Text = curTL.Timestamp.ToString("u"), Value = curTL.Timestamp.Ticks }).ToList();

						if (results.Count() > 0)
						{
							return Json(results.ToList(), JsonRequestBehavior.AllowGet);
						}

					}
				}
				catch (Exception exc)
				{
					LogManager.GetCurrentClassLogger().Error(exc, "Error reading button press history!");
				}
			}

			return Json(new[] { new { Text = "- Not Yet Clicked -", Value = 0 } }, JsonRequestBehavior.AllowGet);
		}

		# endregion

		#region Event Management 

		/// <summary>
		/// Builds one row per event template with counts from running events. ListEventsAsync
		/// starts before the template query, so the service call and the repository work overlap.
		/// </summary>
		public async Task<ActionResult> EventManagement_Read([DataSourceRequest]DataSourceRequest request)
		{

			List<EventManagementViewModel> eventOverviews = new List<EventManagementViewModel>();

			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					var lem = new ListEventsMessage();
					// The client's address and user name go with the request. OnlyShowActive
					// limits the list to running events.
					lem.ComputerName = this.Request.UserHostAddress;
					lem.OnlyShowActive = true;
					lem.UserName = this.User.Identity.Name;
					var runningEvents = eventLoggerClient.ListEventsAsync(lem);

					eventOverviews = _templateRepo.GetCurrentTemplatesOfTypeId(_eventTemplateTypeID).Select(curEventTemplate => new EventManagementViewModel()
					{
						Description = curEventTemplate.Description,
						Name = curEventTemplate.Name,
						NumberActive = 0,
						Participants = 0,
						TemplateID = curEventTemplate.Id,
						UsersAccessLevel = determineAccessLevel(curEventTemplate)
					}).ToList();

					// Once awaited, reading .Result below does not block.
					await runningEvents;

					#region now fill in the overview details

					// Each running event adds to its template's row. Two running runs of one
					// template with 3 and 4 participants give NumberActive 2 and Participants 7.
					foreach (var curRE in runningEvents.Result)
					{
						var curEOVM = eventOverviews.Find(eo => eo.TemplateID == curRE.TemplateID);
						curEOVM.Participants += curRE.CurrentParticipantCount;
						curEOVM.NumberActive++;
					}

					#endregion

					// On an exception the catch returns whatever list was built, which may be
					// empty or only partly counted.
					return Json(eventOverviews.ToDataSourceResult(request));

				}
			}
			catch (Exception exc)
			{
				LogManager.GetCurrentClassLogger().Error(exc, "Error generating list of event overviews!");
				return Json(eventOverviews.ToDataSourceResult(request));
			}
		}

		
		/// <summary>
		/// Lists every run of one template, finished ones included, oldest start first. Each run
		/// costs two repository calls, for compilation status and for whether result files exist.
		/// </summary>
		public async Task<ActionResult> EventManagementDetails_Read([DataSourceRequest]DataSourceRequest request, Guid templateID)
		{
			List<EventOverviewItem> eventOverviews = new List<EventOverviewItem>();

			try
			{
				// get all events run from this template
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					var lem = new ListEventsMessage();
					lem.ComputerName = this.Request.UserHostAddress;
					lem.OnlyShowActive = false;
					lem.UserName = this.User.Identity.Name;
					lem.TemplateID = templateID;
					var runningEvents = eventLoggerClient.ListEventsAsync(lem);

					await runningEvents;

					eventOverviews = runningEvents.Result.Select(re => new EventOverviewItem()
					{
						DateStarted = re.StartDate,
						DateEnded = re.EndDate,
						EventID = re.EventID,
						NumberParticipants = re.CurrentParticipantCount,
						TemplateID = re.TemplateID,
						IsDataCompilationUnderway = _eventRepo.IsDataCompilationUnderway(re.EventID),
						EventResultDataExists = _eventRepo.EventResultDataFilesExist(re.EventID)

					}).OrderBy(eoi => eoi.DateStarted).ToList();

					return Json(eventOverviews.ToDataSourceResult(request));
				}
			}
			catch (Exception exc)
			{
				LogManager.GetCurrentClassLogger().Error(exc, "Error generating list of event overviews!");
				return Json(eventOverviews.ToDataSourceResult(request));
			}
		}

		public PartialViewResult GetEventOverviewDetails(Guid templateID)
		{
			return PartialView("~/Areas/Event/Views/Shared/DisplayTemplates/EventOverviewItem.cshtml", templateID);
		}

		/// <summary>
		/// On failure the error is logged and an EmptyResult is sent, not a zip.
		/// </summary>
		[HttpGet]
		public virtual ActionResult DownloadEventData(Guid eventID, string format)
		{
			try
			{
				_logger.Info("Downloading event data in {0} format for event ID {1}", format, eventID);

				byte[] result = getEventDataZip(eventID, format, out string fileName);

				return File(result, "application/zip", fileName);
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error downloading event data in {0} format for event ID {1}", format, eventID);
			}
			return new EmptyResult();
		}

		/// <summary>
		/// Gets the zip from the repository and builds the download name around that call,
		/// broadcasting before and after. The broadcast goes to all hub clients, and the eventID
		/// lets each client tell whether it applies.
		/// </summary>
		private byte[] getEventDataZip(Guid eventID, string format, out string fileName)
		{
			var eventhub = GlobalHost.ConnectionManager.GetHubContext<CALLAREL.EventModel.EventHub>();

			eventhub.Clients.All.OnEventDataDownloadStarted(eventID);

			byte[] result = _eventRepo.GetEventDataAsZip(eventID, format, out string eventName, out DateTime endDate);

			// Invalid file-name characters split the event name, empty pieces are dropped, the
			// rest are joined with "_" and trailing dots are trimmed. "Run: A/B." becomes "Run_
			// A_B". The end date runs down to milliseconds, and the Z is written as a literal.
			fileName = string.Format("CALLAREL Event - {0} - {1}.zip",
											string.Join("_", eventName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.'),
											endDate.ToString("yyyyMMddHHmmssfffZ"));

			//tell any participants who are still connected that eventDataDownload is complete
			eventhub.Clients.All.OnEventDataDownloadComplete(eventID);

			return result;
		}

		/// <summary>
		/// Limited to the Scientist role. tempOnly is passed to the logger service, and the log
		/// line calls it temporary versus all data.
		/// </summary>
		[AuthorizeAdminOnly(null, Roles = "Scientist")]
		public JsonResult DeleteEventData(Guid eventID, bool tempOnly)
		{
			_logger.Info("Deleting {0} event data event ID {1}", tempOnly ? "temporary" : "all", eventID);
			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					return Json(new { Success = eventLoggerClient.DeleteEventData(eventID, tempOnly) });
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error deleting event data for event ID {0}", eventID);
				return Json(new { Success = false, Message = exc.Message });
			}
		}

		// wrapper for deleting event data for all events related to a single template
		[AuthorizeAdminOnly(null, Roles = "Scientist")]
		public JsonResult DeleteAllEventData(Guid templateID)
		{
			_logger.Info("Deleting all event data template ID {0}", templateID);
			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					// Only completed events of the template are deleted. Having none counts as
					// success.
					var completedEvents = _eventRepo.GetCompletedEvents(templateID);

					if (completedEvents.Count() == 0) return Json(new { Success = true }, JsonRequestBehavior.AllowGet);

					var allSucceeded = true;
					// A failed deletion does not stop the loop, so every event is tried and one
					// failure makes the overall result false.
					foreach (var e in completedEvents)
					{
						var success = eventLoggerClient.DeleteEventData(e.EventID, false);
						if (!success) allSucceeded = false;
					}
					return Json(new { Success = allSucceeded });
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error deleting event data for template ID {0}", templateID);
				return Json(new { Success = false, Message = exc.Message });
			}
		}

		/// <summary>
		/// Maps the repository's permission string to a privilege. "ReadWrite" gives Owner. "Read"
		/// gives Owner for Scientists and Participant for others. "None" and any unknown string
		/// give None.
		/// </summary>
		private Participant.EventPriviledgeLevel determineAccessLevel(EditableTemplateModel templateModel)
		{

			switch (_templateRepo.GetPermissions(templateModel))
			{
				case "None":
					return Participant.EventPriviledgeLevel.None;
				case "Read":
					if (this.User.IsInRole("Scientist"))
					{
						return Participant.EventPriviledgeLevel.Owner;
					}
					else
					{
						return Participant.EventPriviledgeLevel.Participant;
					}
				case "ReadWrite":
					return Participant.EventPriviledgeLevel.Owner;
				default:
					return Participant.EventPriviledgeLevel.None;
			}
		}
		#endregion Admin Management

		#region Inspection Methods
		/// <summary>
		/// Has no try/catch, so service errors reach the MVC error handling instead of an empty
		/// view.
		/// </summary>
		public ViewResult Inspection(Guid eventID)
		{
			using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
			{
				var eventRunMetadata = eventLoggerClient.GetEventRunMetadata(eventID);
				return View(eventRunMetadata);
			}
		}

		/// <summary>
		/// This action and the two after it share one pattern: read one kind of run record from the
		/// logger service and page it for a grid. On failure they return an empty typed result.
		/// </summary>
		public ActionResult EventRunMetaItemUpdate_Read([DataSourceRequest]DataSourceRequest request, Guid eventID)
		{
			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					var updates = eventLoggerClient.GetEventRunMetaItemUpdates(eventID);
					return Json(updates.AsEnumerable().ToDataSourceResult(request));
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error getting update of meta item changes for event: {0}", eventID);
			}
			return Json(Enumerable.Empty<EventModel.WCF.EventRunMetaItemUpdate>().ToDataSourceResult(request));
		}
		public ActionResult EventRunOutputs_Read([DataSourceRequest]DataSourceRequest request, Guid eventID)
		{
			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					var updates = eventLoggerClient.GetEventRunOutputs(eventID);
					return Json(updates.AsEnumerable().ToDataSourceResult(request));
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error getting update of output changes for event: {0}", eventID);
			}
			return Json(Enumerable.Empty<EventModel.WCF.EventRunOutputs>().ToDataSourceResult(request));
		}
		public ActionResult EventRunTrigger_Read([DataSourceRequest]DataSourceRequest request, Guid eventID)
		{
			try
			{
				using (var eventLoggerClient = new CALLAREL.EventLogger.WCF.EventLoggerCommandClient())
				{
					var updates = eventLoggerClient.GetEventRunTriggers(eventID);
					return Json(updates.AsEnumerable().ToDataSourceResult(request));
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error getting update of trigger changes for event: {0}", eventID);
			}
			return Json(Enumerable.Empty<EventModel.WCF.EventRunTrigger>().ToDataSourceResult(request));
		}

		/// <summary>
		/// Writes the output's lines into a zip holding one entry, using ASCII and the environment
		/// newline after each line. The entry is named after the repository's file name, or after
		/// the sanitized outputName plus ".tmp.log" when that name is null.
		/// </summary>
		public ActionResult GetDataForOutputFile(Guid eventID, Guid outputID, string outputName)
		{
			try
			{
				// notify connected clients
				var eventhub = GlobalHost.ConnectionManager.GetHubContext<CALLAREL.EventModel.EventHub>();
				eventhub.Clients.All.OnEventDataDownloadStarted(eventID);

				_logger.Info("Getting output data for event ID {0}", eventID);
				var fileLines = _eventRepo.GetEventRunOutputData(eventID, outputID, out string fileName, true);

				if (fileName == null) fileName = replaceInvalidFileNameChar(outputName) + ".tmp.log";
				using (MemoryStream ms = new MemoryStream())
				{
					// leaveOpen is true so the memory stream outlives the archive. Disposing the
					// archive writes the zip's directory, and ToArray must run after that for the
					// bytes to form a complete zip.
					using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
					{
						using (Stream logFile = zip.CreateEntry(fileName).Open())
						{
							using (StreamWriter file = new StreamWriter(logFile, Encoding.ASCII))
							{

								foreach (string curLine in fileLines)
								{
									file.Write(curLine + Environment.NewLine);

									file.Flush();
								}
							}
						}
					}

					//tell any participants who are still connected that eventDataDownload is complete
					eventhub.Clients.All.OnEventDataDownloadComplete(eventID);

					// The download name uses the event ID, not the entry name inside the zip.
					return File(ms.ToArray(), "application/zip", string.Format("{0}_output_data.zip", eventID));
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error downloading event output data event ID {0}", eventID);
			}
			return new EmptyResult();
		}

		/// <summary>
		/// Guid.Empty means no output is selected, so an empty grid is returned without a
		/// repository call.
		/// </summary>
		public ActionResult DataForOutputFile_Read([DataSourceRequest]DataSourceRequest request, Guid eventID, Guid outputID)
		{
			if (outputID == Guid.Empty) return Json(Enumerable.Empty<string>().ToDataSourceResult(request));

			return Json(_eventRepo.GetEventRunOutputData(eventID, outputID, out string fileName, false).ToDataSourceResult(request));
		}

		/// <summary>
		/// Unlike the name cleanup in getEventDataZip, empty pieces are kept, so each invalid
		/// character becomes one "_". "a//b" becomes "a__b".
		/// </summary>
		private string replaceInvalidFileNameChar(string pathOrFilename)
		{
			return string.Join("_", pathOrFilename.Split(Path.GetInvalidFileNameChars()));
		}
		#endregion
	}
}
