/*
 * Runs the admin configuration screens for GIS triggers on the current ship: grid reads and
 * deletes of trigger definitions, the trigger edit form, and one editor per action kind for
 * attaching actions to a trigger. Each write to a trigger definition goes through
 * performCrudAndNotify, which saves through the trigger repository and then connects to the Data
 * Dissemination Hub to push the trigger's enabled state. Action editors share a two-step shape. A
 * GET renders a partial view with the action and its current direction in
 * ViewBag.triggerDirectionID. A POST saves the action in its own repository, then adds or replaces
 * the matching TriggerActionWithDirection entry in the trigger's Actions list and saves the
 * trigger again. The ship comes from the app settings repository on each request, and reads and
 * saved models are scoped to it.
 */
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using System;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.Web.Areas.Config.Models;
using CALLAREL.TemplateRepositories;
using CALLAREL.Data;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;
using CALLAREL.AppSettingsRepositories;
using System.ServiceProcess;
using CALLAREL.TriggerActionModel;
using System.Collections.Generic;
using CALLAREL.LORRAZO.DAL;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.WCF.Helpers;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    [AuthorizeAdminOnly]
    public class TriggersController : Controller
    {
        /// <summary>
        /// Source of the current ship ID, read on each request to filter definitions and to stamp
        /// ShipID on every definition and action that is saved.
        /// </summary>
        private readonly IAppSettingsRepository _appSettingsRepo = null;
        /// <summary>
        /// Static logger used inside the hub connection continuation; the catch blocks elsewhere
        /// fetch a class logger on the spot instead.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplies the event and custom message template lists and turns a posted templateID into
        /// the template object stored on the action.
        /// </summary>
        private readonly IEditableTemplateRepository _templateRepository = null;

        /// <summary>
        /// One repository per action kind. POST editors add or edit in the matching one, and
        /// deleteActionModel picks one by action type ID.
        /// </summary>
        private readonly IRepository<ServiceAction, callarelEntities> _serviceActionRepository = null;
        private readonly IRepository<EmailAction, callarelEntities> _emailActionRepository = null;
        private readonly IRepository<EventAction, callarelEntities> _eventActionRepository = null;
        private readonly IRepository<CustomMessageAction, callarelEntities> _customMessageActionRepository = null;
        private readonly IRepository<RestApiAction, callarelEntities> _restApiActionRepository = null;
        /// <summary>
        /// Only read here: ActionEditor_LoggingControl looks up stored start and stop rows by
        /// IsStart and links them, and never adds or deletes them.
        /// </summary>
        private readonly IRepository<LoggingControlAction, callarelEntities> _loggingControlRepository = null;

        /// <summary>
        /// Repository for trigger definitions; its Add, Edit and Delete are called only from
        /// performCrudAndNotify, so every change is followed by a hub notification.
        /// </summary>
        private readonly IRepository<GISTriggerModel.GISTriggerDefinition, callarelEntities> _triggerRepo;
        /// <summary>
        /// Shared reference tables for trigger types and trigger directions, keyed by ID. Entities
        /// taken from here replace posted copies before saving.
        /// </summary>
        private readonly CFEModel.Models.ReferenceModel _reference = CFEModel.Models.ReferenceModel.Instance;

        public TriggersController(IEditableTemplateRepository templateRepo,
                                  IRepository<GISTriggerModel.GISTriggerDefinition, callarelEntities> triggerRepo,
                                  IAppSettingsRepository appSettingsRepo,
                                  IRepository<ServiceAction, callarelEntities> serviceActionRepo,
                                  IRepository<EmailAction, callarelEntities> emailActionRepo,
                                  IRepository<EventAction, callarelEntities> eventActionRepo,
                                  IRepository<CustomMessageAction, callarelEntities> customMessageActionRepo,
                                  IRepository<RestApiAction, callarelEntities> restApiActionRepository,
                                  IRepository<LoggingControlAction, callarelEntities> loggingControlRepository)
        {
            // Each injected dependency is stored as given, with no checks.
            _templateRepository = templateRepo;
            _triggerRepo = triggerRepo;
            _appSettingsRepo = appSettingsRepo;
            _serviceActionRepository = serviceActionRepo;
            _emailActionRepository = emailActionRepo;
            _eventActionRepository = eventActionRepo;
            _customMessageActionRepository = customMessageActionRepo;
            _restApiActionRepository = restApiActionRepository;
            _loggingControlRepository = loggingControlRepository;
        }

        public ActionResult Index()
        {
            // RuleTypes gives the page its trigger type choices, ordered by Name.
            var viewModel = new GisTriggerViewModel()
            {
                RuleTypes = _reference.GISTriggerTypes.Values.OrderBy(t => t.Name)
            };

            return View(viewModel);
        }

        //*********************************  GIS TRIGGERS  *********************************

        public ActionResult GISTriggers_Read([DataSourceRequest]  DataSourceRequest request, int ruleTypeID)
        {
            // A failure anywhere below is logged, and the grid gets an empty result instead of an
            // error.
            try
            {
                // Only definitions of the current ship are listed.
                int shipID = _appSettingsRepo.GetCurrentShipID();

                // Keeps rows of the requested type on this ship and drops the system-installed
                // port trigger by its exact name, so that row never appears in the grid and cannot
                // be deleted from it. Example: with four type-2 triggers on the ship, one of them
                // the system trigger, the grid shows three. ToList materialises the rows first, so
                // Kendo paging, sorting and filtering run in memory.
                var viewModels = _triggerRepo.SelectAll()
                    .Where(gtd => gtd.TriggerType.ID == ruleTypeID && gtd.ShipID == shipID && gtd.TriggerName != "System-Installed Port Arrival/Departure Trigger")
                    .Select(curGT => new GisTriggerItemViewModel()
                    {
                        ID = curGT.ID,
                        IsEnabled = curGT.IsActive,
                        Name = curGT.TriggerName,
                        Description = curGT.TriggerDescription,
                    })
                    .ToList();

                return Json(viewModels.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the method falls through to the empty result below.
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Error executing GISTriggers_Read!");
            }
            // The grid gets a valid but empty DataSourceResult, so it shows no rows.
            return Json(Enumerable.Empty<GisTriggerItemViewModel>().ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        //*********************************  GIS TRIGGERS  *********************************
        [AcceptVerbs(HttpVerbs.Post)]
        public async Task<JsonResult> GISTriggers_Destroy([DataSourceRequest]DataSourceRequest request, GisTriggerItemViewModel vm)
        {
            // Errors are logged only. The posted vm is returned whatever happened, so the grid
            // cannot tell a failed delete from a successful one.
            try
            {
                if (vm != null)
                {
                    // If no definition has this ID, reading ShipID on the next line throws, and
                    // the exception is caught and logged.
                    var triggerDef = _triggerRepo.SelectById(vm.ID);

                    //Only attempt to delete if in this ship (can't delete global definitions)
                    if (triggerDef.ShipID == _appSettingsRepo.GetCurrentShipID())
                    {
                        // The definition is deleted, and the hub is told it is disabled, before
                        // its actions are removed. The loop below reads Actions from the object
                        // that was loaded before the delete.
                        await performCrudAndNotify(triggerDef, TriggerDefCrudType.Delete);

                        foreach (var ta in triggerDef.Actions)
                        {
                            // Each linked action row is removed from its own repository by type
                            // ID. Types with no repository case, such as the shared logging
                            // control rows, are left in place.
                            deleteActionModel(ta.TriggerAction.ID, ta.TriggerAction.TriggerActionType.ID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Error executing GISTriggers_Destroy!");
            }

            // Echoes the destroyed item together with ModelState, the reply shape the Kendo grid
            // expects for a destroy.
            return Json(new[] { vm }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Starts a new trigger. Guid.Empty is the marker that the POST Edit uses to choose Add
        /// instead of Edit.
        /// </summary>
        public ViewResult Add(int ruleTypeID)
        {
            var model = new GISTriggerModel.GISTriggerDefinition() { ID = Guid.Empty };
            // The type comes from the reference table by ruleTypeID, so the form knows which
            // type-specific fields apply.
            model.TriggerType = _reference.GISTriggerTypes[ruleTypeID];
            return View("Edit", model);
        }

        public ViewResult Edit(Guid triggerID)
        {
            // Loads the stored definition for the form. No null check is made, so an unknown ID
            // reaches the view as a null model.
            var model = _triggerRepo.SelectById(triggerID);
            return View(model);
        }

        [HttpPost]
        public async Task<ActionResult> Edit(GISTriggerModel.GISTriggerDefinition model, double? Lat = null, double? Lon = null, int? triggerDirectionID = null)
        {
            try
            {
                // Any posted ShipID is overwritten, so a definition is always saved to the ship
                // the server is configured for.
                model.ShipID = _appSettingsRepo.GetCurrentShipID();

                // Both coordinates must be present to set the point. This writes into the
                // ReferencePoint that model binding created from the form.
                if (Lat != null && Lon != null)
                {
                    model.ReferencePoint.Point = new Spatial.GeographicPoint((double)Lat, (double)Lon);
                    // A newly entered point gets a fresh ID. An existing point keeps its ID, so it
                    // is updated rather than replaced.
                    if (model.ReferencePoint.ID == Guid.Empty)
                        model.ReferencePoint.ID = Guid.NewGuid();
                }
                // A point that still has no ID, for example when no coordinates were posted for a
                // new trigger, is dropped to null. This way no empty point row is saved.
                if (model.ReferencePoint == null || model.ReferencePoint.ID == Guid.Empty)
                {
                    model.ReferencePoint = null;
                }

                // Actions are not posted by this form. They are copied from the stored definition,
                // so saving the form keeps the existing action links. When no stored definition is
                // found, as for a new trigger, the list stays empty.
                List<GISTriggerModel.TriggerActionWithDirection> existingActions = new List<GISTriggerModel.TriggerActionWithDirection>();

                var existingTriggerDef = _triggerRepo.SelectById(model.ID);
                if (existingTriggerDef != null && existingTriggerDef.Actions != null)
                {
                    foreach (var curAction in existingTriggerDef.Actions)
                    {
                        existingActions.Add(curAction);
                    }
                }

                model.Actions = existingActions;
                // Swaps the posted type for the shared reference entry with the same ID, so the
                // saved definition points at the canonical type object.
                model.TriggerType = _reference.GISTriggerTypes[model.TriggerType.ID];

                // Trigger types 2 and 5 need a reference port. A missing port, or a port ID of -1
                // or 0, counts as no selection and returns the form with an error before anything
                // is saved.
                if (model.TriggerType.ID == 2 || model.TriggerType.ID == 5)
                {
                    if (model.ReferencePort == null || model.ReferencePort.ID == -1 || model.ReferencePort.ID == 0)
                    {
                        ModelState.AddModelError("ReferencePort", "Trigger Definition 'Reference Port' must be selected");
                        return View("Edit", model);
                    }
                }

                // Binding errors on ReferencePoint.ID are cleared, because the point ID is
                // generated above rather than entered. The type-3 check for a required point runs
                // only when that ModelState key exists.
                if (ModelState["ReferencePoint.ID"] != null)
                {
                    ModelState["ReferencePoint.ID"].Errors.Clear();
                    if (model.TriggerType.ID == 3 && model.ReferencePoint == null)
                    {
                        ModelState.AddModelError("ReferencePoint", "Trigger Definition 'Reference Point' must be defined");
                        return View("Edit", model);
                    }
                }

                // The empty ID set in Add marks a new definition. It gets a new Guid before Add,
                // and any other ID is saved with Edit.
                if (model.ID == Guid.Empty)
                {
                    model.ID = Guid.NewGuid();
                    await performCrudAndNotify(model, TriggerDefCrudType.Add);
                }
                else
                {
                    await performCrudAndNotify(model, TriggerDefCrudType.Edit);
                }
                //Go get after edit, otherwise the reference won't be valid
                model = _triggerRepo.SelectById(model.ID);
            }
            catch (Exception err)
            {
                // The exception message becomes a form-level error, and the model is shown as
                // posted, with the changes made above such as ShipID.
                ModelState.AddModelError("", "Error Updating: " + err.Message);
                return View("Edit", model);
            }

            // Lets the view know the save went through.
            ViewBag.IsUpdate = true;

            // MVC HTML helpers prefer ModelState values over the model. Removing the posted ID
            // lets the form render the newly assigned ID instead of Guid.Empty, so the next save
            // is an Edit.
            ModelState.Remove("ID");

            return View("Edit", model);
        }

        /// <summary>
        /// Deletes an action row by building a stub entity that carries only its ID and passing it
        /// to that kind's repository.
        /// </summary>
        private void deleteActionModel(Guid actionID, int actionTypeID)
        {
            // Maps action type IDs to repositories: 1 services, 2 events, 3 email, 5 custom
            // messages, 6 REST API. Type 4 and any unlisted ID delete nothing.
            switch (actionTypeID)
            {
                case 1:
                    _serviceActionRepository.Delete(new ServiceAction() { ID = actionID });
                    break;

                case 2:
                    _eventActionRepository.Delete(new EventAction() { ID = actionID });
                    break;

                case 3:
                    _emailActionRepository.Delete(new EmailAction() { ID = actionID });
                    break;

                case 4:
                    break;

                case 5:
                    _customMessageActionRepository.Delete(new CustomMessageAction() { ID = actionID });
                    break;

                case 6:
                    _restApiActionRepository.Delete(new RestApiAction() { ID = actionID });
                    break;
            }
        }

        //*********************************  GIS TRIGGER ACTIONS  *********************************

        public JsonResult TriggerDirections_Read()
        {
            // Lists the directions as Name, ID and Description, ordered by ID for the direction
            // picker.
            var models = _reference.GISTriggerDirections.Select(curDir => new { Name = curDir.Value.Name, ID = curDir.Value.ID, Description = curDir.Value.Description }).OrderBy(s => s.ID).ToList();
            return Json(models, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GISTriggerAction_Read([DataSourceRequest] DataSourceRequest request, Guid triggerDefID)
        {
            // Starts as an empty set, so a missing definition or a caught exception still returns
            // an empty grid result.
            IEnumerable<TriggerActionVM> viewModels = Enumerable.Empty<TriggerActionVM>();
            var shipID = _appSettingsRepo.GetCurrentShipID();

            try
            {
                if (_triggerRepo.SelectById(triggerDefID) != null)
                {
                    // A definition whose Actions is null yields an empty list. Each row's
                    // direction is replaced with the shared reference entry for its ID.
                    viewModels = _triggerRepo.SelectById(triggerDefID).Actions?
                        .Select(ta => new TriggerActionVM(ta.TriggerAction) { TriggerDirection = _reference.GISTriggerDirections[ta.TriggerDirection.ID] })
                        .ToList() ?? Enumerable.Empty<TriggerActionVM>();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, and whatever viewModels holds, normally still empty, is
                // returned.
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Error executing GISTriggerAction_Read!");
            }
            return Json(viewModels.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public async Task<JsonResult> GISTriggerAction_Destroy([DataSourceRequest]DataSourceRequest request, TriggerActionVM vm, Guid triggerDefID)
        {
            // Errors are logged only, and the vm is echoed back either way.
            try
            {
                if (vm != null)
                {
                    var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

                    // Removes the link entry whose action ID matches the grid row, then saves the
                    // trigger so the link is gone before the action row is deleted.
                    theTriggerDef.Actions.Remove(theTriggerDef.Actions.FirstOrDefault(a => a.TriggerAction.ID == vm.ID));

                    await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

                    // Deletes the action row itself, using the type ID the grid sent with the row.
                    deleteActionModel(vm.ID, vm.TriggerActionType.ID);
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Error deleting trigger action!");
            }

            return Json(new[] { vm }.ToDataSourceResult(request, ModelState));
        }

        // *********************************  TRIGGER ACTION: SERVICES *********************************
        public PartialViewResult ActionEditor_Services(Guid triggerDefID, Guid? id = null)
        {
            // With an id, this loads the action and its current direction on this trigger. Without
            // one, it builds a blank action with direction 1.
            ServiceAction model = null;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
                model = _serviceActionRepository.SelectById(id);
                // If the action is not linked to this trigger, the null-conditional yields null
                // and the view gets no direction.
                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
            }
            else
            {
                model = new ServiceAction();
                ViewBag.triggerDirectionID = 1;  //Default to Enter
            }

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_ServiceAction.cshtml", model);
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_Services(ServiceAction model, Guid triggerDefID)
        {
            // ShipID is stamped before validation, so a valid action is always saved under the
            // current ship.
            model.ShipID = _appSettingsRepo.GetCurrentShipID();

            if (!ModelState.IsValid)
            {
                // Flattens every ModelState error into a JSON array of messages. The client tells
                // this apart from the {success} object returned on a save.
                var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                return Json(errors, JsonRequestBehavior.AllowGet);
            }

            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

            // An empty ID marks a new action. It gets a Guid, is added to its own repository, and
            // is then linked to the trigger with the chosen direction.
            if (model.ID == Guid.Empty)
            {
                model.ID = Guid.NewGuid();
                _serviceActionRepository.Add(model);

                // A definition with no actions yet has a null list, so one is created before the
                // first link is added.
                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = model, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
            }
            else
            {
                // For an existing action, the row is updated. The link entry is then replaced to
                // carry the new direction, keeping the action object loaded with the trigger
                // rather than the posted one.
                _serviceActionRepository.Edit(model);

                var actionToRemove = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == model.ID);
                if (actionToRemove != null)
                {
                    theTriggerDef.Actions.Remove(actionToRemove);
                    theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = actionToRemove.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
                }
            }

            // Saves the changed Actions list on the definition and notifies the hub.
            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            return Json(new { success = "success" });
        }

        public JsonResult WindowsServices_Read()
        {
            // Lists the Windows services on the web server's own machine, named by display name,
            // with ServiceName as the value that gets saved (on Mono the services this app calls).
            var serviceControllers = WcfClientUtils.GetServices().Select(curService =>
                    new { Name = curService.DisplayName, ID = curService.ServiceName })
                .OrderBy(s => s.Name)
                .ToList();

            return Json(serviceControllers, JsonRequestBehavior.AllowGet);
        }

        // *********************************  TRIGGER ACTION: EVENTS *********************************
        public PartialViewResult ActionEditor_Events(Guid triggerDefID, Guid? id = null)
        {
            EventAction model = null;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
                model = _eventActionRepository.SelectById(id);
                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
            }
            else
            {
                model = new EventAction();
                ViewBag.triggerDirectionID = 1;  //Default to Enter
            }

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_EventAction.cshtml", model);
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_Events(EventAction model, Guid triggerDefID, Guid? templateID = null)
        {
            // Same add-or-relink flow as the services POST, plus a required event template.
            model.ShipID = _appSettingsRepo.GetCurrentShipID();

            // A missing templateID becomes a model error. Otherwise the template is loaded and
            // cast with as, so a template that is not an EventTemplate leaves Event null without
            // an error.
            if (templateID == null)
                ModelState.AddModelError("Event", "'Event' is required.");
            else
                model.Event = _templateRepository.GetTemplateModel((Guid)templateID, false) as EventTemplate;

            if (!ModelState.IsValid)
            {
                var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                return Json(errors, JsonRequestBehavior.AllowGet);
            }

            // Validation has passed, so the definition is loaded only for a valid action.
            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

            if (model.ID == Guid.Empty)
            {
                model.ID = Guid.NewGuid();
                _eventActionRepository.Add(model);

                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = model, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
            }
            else
            {
                _eventActionRepository.Edit(model);

                var actionToRemove = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == model.ID);
                if (actionToRemove != null)
                {
                    theTriggerDef.Actions.Remove(actionToRemove);
                    theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = actionToRemove.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
                }
            }

            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            return Json(new { success = "success" });
        }

        public JsonResult EventTemplates_Read()
        {
            // Lists current templates of type ID 5 as Name and ID pairs, sorted by name.
            var templates = _templateRepository.GetCurrentTemplatesOfTypeId(5)
                .Select(curEventTemplate => new { Name = curEventTemplate.Name, ID = curEventTemplate.Id })
                .OrderBy(s => s.Name)
                .ToList();

            return Json(templates, JsonRequestBehavior.AllowGet);
        }

        // *********************************  TRIGGER ACTION: EMAILS  *********************************
        public PartialViewResult ActionEditor_Email(Guid triggerDefID, Guid? id = null)
        {
            // Same GET shape as the services editor, for email actions.
            EmailAction model = null;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
                model = _emailActionRepository.SelectById(id);
                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
            }
            else
            {
                model = new EmailAction();
                ViewBag.triggerDirectionID = 1;  //Default to Enter
            }

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_EmailAction.cshtml", model);
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_Email(EmailAction model, Guid triggerDefID)
        {
            // Same flow as the services POST: stamp the ship, validate, then add or edit the row
            // and add or relink it on the trigger.
            model.ShipID = _appSettingsRepo.GetCurrentShipID();

            if (!ModelState.IsValid)
            {
                var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                return Json(errors, JsonRequestBehavior.AllowGet);
            }

            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

            if (model.ID == Guid.Empty)
            {
                model.ID = Guid.NewGuid();
                _emailActionRepository.Add(model);

                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = model, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
            }
            else
            {
                _emailActionRepository.Edit(model);

                var actionToRemove = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == model.ID);
                if (actionToRemove != null)
                {
                    theTriggerDef.Actions.Remove(actionToRemove);
                    // Relinking keeps the stored action object and changes only the direction
                    // taken from the posted TriggerDirectionID.
                    theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = actionToRemove.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
                }
            }

            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            return Json(new { success = "success" });
        }



        // *********************************  TRIGGER ACTION: CUSTOM MESSAGES  *********************************
        public PartialViewResult ActionEditor_CustomMessages(Guid triggerDefID, Guid? id = null)
        {
            // Same GET shape as the services editor, for custom message actions.
            CustomMessageAction model = null;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
                model = _customMessageActionRepository.SelectById(id);
                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
            }
            else
            {
                model = new CustomMessageAction();
                ViewBag.triggerDirectionID = 1;  //Default to Enter
            }

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_CustomMessageAction.cshtml", model);
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_CustomMessages(CustomMessageAction model, Guid triggerDefID, Guid? templateID = null)
        {
            model.ShipID = _appSettingsRepo.GetCurrentShipID();

            // A missing templateID becomes a model error. Otherwise the template is loaded and
            // cast with as, so a template of another kind leaves CustomMessage null without an
            // error.
            if (templateID == null)
                ModelState.AddModelError("CustomMessage", "'Custom Message Template' is required.");
            else
                model.CustomMessage = _templateRepository.GetTemplateModel((Guid)templateID, false) as CustomMessageTemplate;

            if (!ModelState.IsValid)
            {
                var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                return Json(errors, JsonRequestBehavior.AllowGet);
            }

            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

            if (model.ID == Guid.Empty)
            {
                model.ID = Guid.NewGuid();
                _customMessageActionRepository.Add(model);

                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = model, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
            }
            else
            {
                _customMessageActionRepository.Edit(model);

                var actionToRemove = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == model.ID);
                if (actionToRemove != null)
                {
                    theTriggerDef.Actions.Remove(actionToRemove);
                    theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = actionToRemove.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
                }
            }

            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            return Json(new { success = "success" });
        }

        public JsonResult CustomMessageTemplates_Read()
        {
            // Lists current templates of type ID 22 as Name and ID pairs, sorted by name.
            var templates = _templateRepository.GetCurrentTemplatesOfTypeId(22).Select(curCMTemplate => new { Name = curCMTemplate.Name, ID = curCMTemplate.Id }).OrderBy(s => s.Name).ToList();
            return Json(templates, JsonRequestBehavior.AllowGet);
        }

        // *********************************  TRIGGER ACTION: REST API *********************************
        public PartialViewResult ActionEditor_RestAPI(Guid triggerDefID, Guid? id = null)
        {
            // Same GET shape as the services editor, for REST API actions.
            RestApiAction model = null;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
                model = _restApiActionRepository.SelectById(id);
                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
            }
            else
            {
                model = new RestApiAction();
                ViewBag.triggerDirectionID = 1;  //Default to Enter
            }

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_RestAPIAction.cshtml", model);
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_RestAPI(RestApiAction model, Guid triggerDefID)
        {
            // Same add-or-relink flow as the services POST, with the REST API repository.
            model.ShipID = _appSettingsRepo.GetCurrentShipID();

            if (!ModelState.IsValid)
            {
                var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                return Json(errors, JsonRequestBehavior.AllowGet);
            }

            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

            if (model.ID == Guid.Empty)
            {
                model.ID = Guid.NewGuid();
                _restApiActionRepository.Add(model);

                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = model, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
            }
            else
            {
                _restApiActionRepository.Edit(model);

                var actionToRemove = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == model.ID);
                if (actionToRemove != null)
                {
                    theTriggerDef.Actions.Remove(actionToRemove);
                    theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = actionToRemove.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[model.TriggerDirectionID] });
                }
            }

            // Saves the trigger with its new or relinked REST API entry and notifies the hub.
            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            return Json(new { success = "success" });
        }

        // *********************************  TRIGGER ACTIONS: LOGGING CONTROLS  *********************************
        public PartialViewResult ActionEditor_LoggingControl(Guid triggerDefID, Guid? id = null)
        {
            // The logging control view gets no model, only the flags set in ViewBag below.
            bool isLoggingStart = false;

            if (id != null)
            {
                var theTriggerDef = _triggerRepo.SelectById(triggerDefID);

                // Requires a stored row with IsStart true. Without one, FirstOrDefault returns
                // null and reading ID throws.
                var loggingStartID = _loggingControlRepository.SelectAll().Where(a => a.IsStart).FirstOrDefault().ID;
                // The selected action counts as a start action only when its ID is that start
                // row's ID. Any other ID is shown as a stop action.
                isLoggingStart = (id == loggingStartID);

                ViewBag.triggerDirectionID = theTriggerDef.Actions.FirstOrDefault(t => t.TriggerAction.ID == id)?.TriggerDirection.ID;
                // Tells the view whether an existing link is being edited or a new one is being
                // chosen.
                ViewBag.actionSelected = true;
            }
            else
            {
                ViewBag.triggerDirectionID = 1;  //Default to Enter
                ViewBag.actionSelected = false;
            }

            ViewBag.isLoggingStart = isLoggingStart;

            return PartialView("/Areas/Config/Views/Shared/EditorTemplates/_LoggingControlAction.cshtml");
        }

        [HttpPost]
        public async Task<JsonResult> ActionEditor_LoggingControl(bool isLoggingStart, Guid triggerDefID, int triggerDirectionID)
        {
            var theTriggerDef = _triggerRepo.SelectById(triggerDefID);
            // Looks for an existing link of the same kind, start or stop. Because a match is
            // replaced rather than added again, this path keeps at most one start link and one
            // stop link on a trigger.
            var existingLoggingAction = theTriggerDef.Actions?.FirstOrDefault(t => t.TriggerAction is LoggingControlAction && ((LoggingControlAction)t.TriggerAction).IsStart == isLoggingStart);

            if (existingLoggingAction == null)
            {
                if (theTriggerDef.Actions == null)
                {
                    theTriggerDef.Actions = new List<GISTriggerModel.TriggerActionWithDirection>();
                }

                // No new row is created. The trigger is linked to the stored system row whose
                // IsStart matches the request.
                var loggingAction = _loggingControlRepository.SelectAll().Where(a => a.IsStart == isLoggingStart).FirstOrDefault();
                if (loggingAction == null)
                {
                    // Without that stored row there is nothing to link, so the error goes back in
                    // the same array shape as validation errors, and the trigger is left
                    // unchanged.
                    ModelState.AddModelError("", "CALLAREL is missing the system-supplied Logging Control actions.  Please notify support.");
                    var errors = from ModelState modelState in ModelState.Values from ModelError error in modelState.Errors select error.ErrorMessage;
                    return Json(errors, JsonRequestBehavior.AllowGet);
                }

                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = loggingAction, TriggerDirection = _reference.GISTriggerDirections[triggerDirectionID] });
            }
            else
            {
                // Replacing the entry changes only the direction and keeps the same stored logging
                // control row.
                theTriggerDef.Actions.Remove(existingLoggingAction);
                theTriggerDef.Actions.Add(new GISTriggerModel.TriggerActionWithDirection() { TriggerAction = existingLoggingAction.TriggerAction, TriggerDirection = _reference.GISTriggerDirections[triggerDirectionID] });
            }

            await performCrudAndNotify(theTriggerDef, TriggerDefCrudType.Edit);

            ViewBag.isLoggingStart = isLoggingStart;

            return Json(new { success = "success" });
        }

        //*********************************  CRUD HELPERS  *********************************
        private enum TriggerDefCrudType
        {
            /// <summary>
            /// The operation type decides which repository call runs, and whether the hub is told
            /// the trigger is disabled.
            /// </summary>
            Add,
            Edit,
            Delete,
        }

        /// <summary>
        /// The definition is persisted first and synchronously, and only then is the hub contacted.
        /// A failed notification therefore never undoes the save.
        /// </summary>
        private async Task performCrudAndNotify(GISTriggerModel.GISTriggerDefinition triggerDefModel, TriggerDefCrudType crudType)
        {
            // Recorded here because the continuation below needs to know whether to send false
            // regardless of IsActive.
            bool isDelete = false;

            switch (crudType)
            {
                case TriggerDefCrudType.Add:
                    _triggerRepo.Add(triggerDefModel);
                    break;

                case TriggerDefCrudType.Edit:
                    _triggerRepo.Edit(triggerDefModel);
                    break;

                case TriggerDefCrudType.Delete:
                    isDelete = true;
                    _triggerRepo.Delete(triggerDefModel);
                    break;
            }

            // Notify the Data Dissemination Hub of the trigger's enabled state
            var ddHub = new DataDisseminationProvider("Web.Config.TriggersController", System.Configuration.ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "DataDisseminationHub");

            // A new provider connects on each call. The await waits for the continuation, so the
            // action method returns only after the notification attempt. A failed connection is
            // logged and skipped, and the caller still reports success.
            await ddHub.Connect().ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException on the faulted task, so the
                    // log shows the underlying connection error.
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                    return;
                }

                _logger.Debug("Connected to Data Dissemination Hub");

                // A deleted trigger is always reported as disabled. Otherwise the hub gets the
                // saved IsActive value; for example, an edit that clears IsActive tells the hub to
                // disable the trigger.
                if (isDelete)
                {
                    ddHub.EnableGISTrigger(triggerDefModel.ID, false);
                }
                else
                {
                    ddHub.EnableGISTrigger(triggerDefModel.ID, triggerDefModel.IsActive);
                }
            });
        }
    }
}
