/*
 * Serves the Template area of the web app: page shells, template and layout pickers, a template
 * runner, a template editor with save and validation, and many small endpoints that editor widgets
 * call for partial views or grid rows. Template data goes through the injected editable-template
 * repository: actions load a model by id, turn it into a view model that carries CanView and
 * CanEdit, and store changes with AddOrUpdate, then notify TemplateHub and EditorHub. Files
 * uploaded while editing are held in session under "InProcessImages", in a dictionary keyed by
 * owner id. They stay there until a successful save passes them to the model and clears the entry;
 * when a template gets a new id first, the list is moved to that id. GetMessageDisplays builds the
 * flat list of messages, data fields and reference sources from the current device configuration,
 * and the editor views read it from ViewData.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using Newtonsoft.Json;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.Exceptions;
using CALLAREL.Extensions;
using CALLAREL.SignalR;
using CALLAREL.TemplateManagerModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Charts;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using CALLAREL.TemplateRepositories;
using CALLAREL.Validation;
using CALLAREL.Web.Areas.Template.Models;
using CALLAREL.Web.Filters;
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using WebGrease.Css.Extensions;
using CALLAREL.EventLoggerRepositories;
using System.Web.UI.WebControls;
using CALLAREL.IdentityModels;
using CALLAREL.ElroDor;
using System.Collections.Concurrent;

namespace CALLAREL.Web.Areas.Template.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// One NLog logger, named after this class and shared by every controller instance, since
        /// the field is static.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const int ArrangementTemplateType = 9;
        /// <summary>
        /// Session key, not a cookie. ViewTemplatesOfType writes the last listed template type id
        /// under it, and ManageMyWidgets reads it back so the widget list can reopen on that type.
        /// </summary>
        private const string COOKIE_WIDGET_TYPE = "PreviouslySelectedWidgetType";
        private readonly IDeviceConfigurationRepository _configuration;
        private readonly IEditableTemplateRepository _editableTemplates;
        private readonly IReferenceRepository _referenceRepository;
        private readonly CALLAREL.AppSettingsRepositories.IAppSettingsRepository _appSettingsRepository;
        private readonly IEventLoggerRepository _eventRepo;
        private readonly CALLAREL.DataManagerModel.IDataManager _dataManager;
        /// <summary>
        /// All six dependencies are injected and stored as given; no action builds its own
        /// repository, apart from the data context that UpdateEditedTemplate opens for its name
        /// lookup.
        /// </summary>
        public HomeController(
            IEditableTemplateRepository editableTemplateRepository,
            IDeviceConfigurationRepository deviceConfigurationRepository,
            IReferenceRepository referenceRepository,
            CALLAREL.AppSettingsRepositories.IAppSettingsRepository appSettingsRepository,
            IEventLoggerRepository eventRepo,
            CALLAREL.DataManagerModel.IDataManager dataManager
            )
        {
            _editableTemplates = editableTemplateRepository;
            _configuration = deviceConfigurationRepository;
            _referenceRepository = referenceRepository;
            _appSettingsRepository = appSettingsRepository;
            _eventRepo = eventRepo;
            _dataManager = dataManager;
        }

        #region Template Shells

        /// <summary>
        /// NoStore with Location None means no output cache on the server or client keeps this
        /// response, so each request renders the shell again.
        /// </summary>
        [OutputCache(NoStore = true, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.None)]
        public ActionResult Index()
        {
            return View();
        }

        [OutputCache(NoStore = true, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.None)]
        public ViewResult Layouts()
        {
            return View();
        }

        [OutputCache(NoStore = true, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.None)]
        public ViewResult Widgets()
        {
            return View();
        }

        #endregion

        #region Arrangement Template Runner

        /// <summary>
        /// Both indexes go to the view through ViewBag unchanged; -1 is the value they get when the
        /// query string leaves them out.
        /// </summary>
        public ActionResult List(int template_type_index = -1, int selection_index = -1)
        {
            ViewBag.template_type_index = template_type_index;
            ViewBag.selection_index = selection_index;
            return View();
        }

        /// <summary>
        /// A quick=true request is split across two requests. The flag is stored in TempData and
        /// the browser is sent back to Arrange with an empty id, so any posted id is dropped. On
        /// the second request quick is null and the flag comes from TempData, where it survives
        /// exactly one read. Trace: /Arrange?quick=true sets TempData["IsQuickLayout"]=true,
        /// redirects, and then ViewBag.IsQuickLayout becomes the string "True".
        /// </summary>
        public ActionResult Arrange(Guid? id = null, bool? quick = null)
        {
            if (quick == true)
            {
                TempData["IsQuickLayout"] = quick.Value;
                return RedirectToAction("Arrange", "Home", new { id = "", area = "Template" });
            }
            if (TempData.ContainsKey("IsQuickLayout"))
            {
                // Reading TempData through the indexer marks the entry for removal at the end of
                // this request, so a later plain visit to Arrange no longer sees the quick-layout
                // flag.
                ViewBag.IsQuickLayout = TempData["IsQuickLayout"].ToString();
            }
            if (id != null)
            {
                // PreselectedID is set only when an id came in, so the view must cope with it
                // being absent.
                ViewBag.PreselectedID = id;
            }

            return View();
        }

        public ActionResult NoConfigurationsPublished()
        {
            return View();
        }
        #endregion

        #region Manage My Templates (Shows Widgets)

            /// <summary>
            /// Opens editors for several templates in one page. A null id list goes straight to the
            /// NoTemplateAvailable view without touching the repository.
            /// </summary>
            [Authorize]
            public ActionResult Edit(IEnumerable<Guid> templateIds)
            {
                if(templateIds != null)
                {
                    // The editor views read the message and data-field list from
                    // ViewData["DataDisplays"]; derived base fields are left out because
                    // showDerivedBases is false.
                    ViewData["DataDisplays"] = GetMessageDisplays(false, true);

                    // Distinct keeps each template from being loaded and edited twice when the
                    // client sends the same id more than once.
                    Guid[] tIds =
                        templateIds
                            .Distinct()
                            .SkipWhile(t => t.Equals(Guid.Empty))
                            .ToArray();

                    // Session temp files left over from an earlier, unsaved edit of these
                    // templates are dropped first, so an old upload cannot be merged into the
                    // model on the next save.
                    tIds.ForEach(_ClearTempFiles);

                    // Each id is loaded and converted, and templates the user cannot view are
                    // dropped silently. A template the user can view but not edit keeps its
                    // contents but gets a unique "Copy of <name>" title, so saving it does not
                    // reuse the original's name.
                    var templates = tIds
                        .Select(t => _editableTemplates.GetTemplateModel(t))
                        .Select(x => _editableTemplates.ToViewModel(x))
                        .Where(y => y.CanView)
                        .Select(y =>
                        {
                            if (!y.CanEdit)
                                y.TemplateName = _editableTemplates.GetUniqueTemplateName("Copy of " + y.TemplateName);

                            return y;
                        })
                        .ToArray();

                    return View(templates);
                }
                return View("Results/NoTemplateAvailable");
            }

            #region Data Display Messages

            /// <summary>
            /// Renders the widget manager. The previously chosen template type is passed to the
            /// view only when ViewTemplatesOfType stored one in this session.
            /// </summary>
            public PartialViewResult ManageMyWidgets(bool includeSelectors = true)
            {
                ViewBag.IncludeSelectors = includeSelectors;
                if (Session[COOKIE_WIDGET_TYPE] != null)
                {
                    ViewBag.PriorSelectedWidgetType = Session[COOKIE_WIDGET_TYPE];
                }
            return PartialView();
            }

            public PartialViewResult ManageMyLayouts()
            {
                // Starts as an empty list, so when the repository throws, the error is logged and
                // the partial still renders, just with no layouts.
                IEnumerable<ScreenLayoutViewModel> layouts = Enumerable.Empty<ScreenLayoutViewModel>();
                try
                {
                    // Only current screen-layout templates the user may view are listed; ToList
                    // runs the query inside the try, so conversion errors are caught here too.
                    layouts = _editableTemplates.GetCurrentTemplatesOfTypeId(_editableTemplates.ScreenLayoutTemplateTypeId)
                        .Select(t => _editableTemplates.ToViewModel(t) as ScreenLayoutViewModel)
                        .Where(t => t.CanView)
                        .ToList();
                }
                catch(Exception e)
                {
                    _logger.Error(e);
                }

                return PartialView(layouts);
            }


            /// <summary>
            /// Builds the list for one template type: the type's display name and description from
            /// the editable-type table, plus the current view models of that type.
            /// </summary>
            public PartialViewResult ViewTemplatesOfType(int typeId)
            {
                _logger.Trace("Listing templates of type {0}", typeId);

                var template_type = _editableTemplates
                    .GetEditableTemplateTypes()
                    .Where(t => t.template_type_id == typeId)
                    .FirstOrDefault();

                var model = new TemplateTypeViewModel()
                {
                    Id = typeId,
                    DisplayName = template_type.template_type_name,
                    Description = template_type.template_type_desc,
                    Templates = _editableTemplates.GetCurrentTemplateViewModelssOfTypeId(typeId).ToList()
            };

                // Templates owned by the "builtin.owner" account get their OwnerName set to null
                // on the view-model list that goes to the view; other owners stay as they are.
                model.Templates.Where(t => t.OwnerName == "builtin.owner")
                    .ForEach(t => t.OwnerName = null);

                // Session.Add replaces any earlier value, so the session always holds the most
                // recently listed type id for ManageMyWidgets.
                Session.Add(COOKIE_WIDGET_TYPE, typeId);

                return PartialView(model);
            }



        #endregion

        #endregion

        #region Template Picker
            /// <summary>
            /// Builds a two-level picker tree: one root node per widget template type, indexed by
            /// position, with the current templates of that type as children. Root nodes always
            /// carry CanEdit, IsOwner and the "None" permission, since they stand for a type, not a
            /// stored template.
            /// </summary>
            public PartialViewResult _PickWidget(bool onlyMyTemplates = false, bool includeSelectors = true)
            {
                var widgetVm = _editableTemplates.GetWidgetTemplateTypes()
                    .Select((x, i) => new TemplatePickerTreeViewModel()
                    {
                        IncludeSelectors = includeSelectors,
                        DisplayName = x.template_type_name,
                        Index = i,
                        TemplateTypeId = x.template_type_id,
                        CanEdit = true,
                        IsOwner = true,
                        PermissionName = _referenceRepository.Reference.PermissionByName["None"].Name,
                        NeedsSourcesReview = false,
                        ChildTemplates = _editableTemplates
                        .GetCurrentTemplatesOfTypeId(x.template_type_id)
                        .Where(s => !onlyMyTemplates || s.Owner == null || s.Owner.Id == HttpContext.User.Identity.GetUserIdAsGuid())
                        .Select((y, idx) =>
                        {
                            // Child nodes copy Id into UniqueId and number themselves from 0
                            // within their type. IsOwner compares the owner's id with the
                            // signed-in user. A missing permission falls back to the "None"
                            // permission's name, and a missing owner shows as "None".
                            var child = new TemplatePickerTreeViewModel(y)
                            {
                                DisplayName = y.Name
                            };
                            child.UniqueId = child.Id;
                            child.Index = idx;
                            child.CanEdit = _editableTemplates.CanEditTemplate(y);
                            child.IsOwner = y.Owner != null && y.Owner.Id == User.Identity.GetUserIdAsGuid();
                            child.PermissionName = y.PermissionName ?? _referenceRepository.Reference.PermissionByName["None"].Name;
                            child.OwnerName = y.Owner != null ? y.Owner.user_name : "None";
                            return child;
                        })
                        .ToArray()
                    });

                return PartialView(widgetVm);
            }

            /// <summary>
            /// Collects every current screen layout and every window (widget-group) template, along
            /// with a unique default name for a new layout. The picker view gets all three
            /// together.
            /// </summary>
            public PartialViewResult ArrangementPicker()
            {
                try
                {
                    _logger.Info("Getting list of arrangements and windows");
                    var arrangements = _editableTemplates
                    .GetCurrentTemplatesOfTypeId(_editableTemplates.ScreenLayoutTemplateTypeId)
                    .Select(t => _editableTemplates.ToViewModel(t) as ScreenLayoutViewModel)
                    .AsEnumerable();

                    var windows = _editableTemplates
                    .GetCurrentTemplatesOfTypeId(_editableTemplates.WidgetGroupTemplateTypeId)
                    .Select(t => _editableTemplates.ToViewModel(t) as WidgetGroupViewModel)
                    .AsEnumerable();

                    var arrangement = new ArrangementPickerViewModel(arrangements, _editableTemplates.GetUniqueTemplateName("New Layout"), windows);
                    return PartialView(arrangement);
                }
                catch(NoPublishedConfigurationsException e)
                {
                    _logger.Error(e, "Creating template before any published configurations");
                    return PartialView("NoConfigurationsPublished");
                }
            }

            /// <summary>
            /// Gathers the same layouts, windows and default name as ArrangementPicker, but renders
            /// them in the _LayoutEditorDialog partial.
            /// </summary>
            public PartialViewResult LayoutEditor()
            {
                try
                {
                    _logger.Info("Getting list of arrangements and windows");
                    var arrangements = _editableTemplates
                        .GetCurrentTemplatesOfTypeId(_editableTemplates.ScreenLayoutTemplateTypeId)
                        .Select(t => _editableTemplates.ToViewModel(t) as ScreenLayoutViewModel)
                        .AsEnumerable();

                    var windows = _editableTemplates
                        .GetCurrentTemplatesOfTypeId(_editableTemplates.WidgetGroupTemplateTypeId)
                        .Select(t => _editableTemplates.ToViewModel(t) as WidgetGroupViewModel)
                        .AsEnumerable();

                    var arrangement = new ArrangementPickerViewModel(arrangements, _editableTemplates.GetUniqueTemplateName("New Layout"), windows);
                    return PartialView("_LayoutEditorDialog", arrangement);
                }
                catch (NoPublishedConfigurationsException e)
                {
                    _logger.Error(e, "Creating template before any published configurations");
                    return PartialView("NoConfigurationsPublished");
                }
            }
        #endregion

        #region Create a Layout

        /// <summary>
        /// Renders the arrangement toolbar partial with no model; it uses the same fallback to
        /// NoConfigurationsPublished as the pickers.
        /// </summary>
        public PartialViewResult ArrangementToolbar()
        {
            try
            {
                _logger.Trace("Loading arrangement toolbar");

                return PartialView();
            }
            catch (NoPublishedConfigurationsException e)
            {
                _logger.Error(e, "Creating template before any published configurations");
                return PartialView("NoConfigurationsPublished");
            }
        }

        #endregion

        #region QuickVizDialog

        public PartialViewResult QuickVizControlPane()
        {
            {
                try
                {
                    Thread.Sleep(500);
                    _logger.Trace("Loading QuickVizControlPane");

                    return PartialView();
                }
                catch (NoPublishedConfigurationsException e)
                {
                    _logger.Error(e, "Creating template before any published configurations");
                    return PartialView("NoConfigurationsPublished");
                }
            }

        }

        #endregion

        #region Template Runner

        /// <summary>
        /// Picks a template view model in one of three ways. For an existing id, it records the
        /// last run time and converts the model, tied to an embedder id when one is given. For an
        /// empty id with a type id, it builds a new template of that type, which is neither saved
        /// nor timed. In any other case nothing is built, and the NoTemplateAvailable partial is
        /// shown.
        /// </summary>
        public PartialViewResult RunTemplate(Guid id, Guid? embedder = null, int? templateTypeId = null)
        {
            _logger.Info("Getting template runner for {0}", id);

            var templateModel = _editableTemplates.GetTemplateModel(id);
            TemplateManagerModel.ViewModels.EditableTemplateViewModel viewModel = null;

            if (templateModel != null)
            {
                _editableTemplates.UpdateLastRunTime(id);

                if (embedder != null)
                    viewModel = _editableTemplates.ToViewModel(templateModel, embedder.Value);
                else
                    viewModel = _editableTemplates.ToViewModel(templateModel);
            }
            else if ((id == Guid.Empty) && (templateTypeId != null))
            {
                var newTemplateModel = _editableTemplates.CreateTemplateOfType(templateTypeId.Value);

                if (embedder != null)
                    viewModel = _editableTemplates.ToViewModel(newTemplateModel, embedder.Value);
                else
                    viewModel = _editableTemplates.ToViewModel(newTemplateModel);
            }
            

            // Both a missing template and a template the user may not view end in the same
            // NoTemplateAvailable result, so the client cannot tell them apart.
            if (viewModel == null || !viewModel.CanView)
            {
                _logger.Trace("No template available or permission denied for {0} embedder id {1}", id, embedder);
                return PartialView("Results/NoTemplateAvailable");
            }

            return PartialView("RunTemplate", viewModel);
        }

        /// <summary>
        /// Prepares one arrangement window. Every call gets a fresh WindowId, so the same template
        /// placed twice still yields two separate windows.
        /// </summary>
        public PartialViewResult RunArrangementWindow(ScreenLayoutWindowViewModel holder)
        {
            holder.WindowId = Guid.NewGuid();
            var templateModel = _editableTemplates.GetTemplateModel(holder.TemplateToInclude);
            if (templateModel != null)
            {
                // The window title always comes from the template name; when the template is
                // missing, the posted title and size stay unchanged and no run time is recorded.
                holder.Title = templateModel.Name;

                if (templateModel is WidgetGroup group)
                {
                    // A widget group's default size applies only where it is set. Example:
                    // DefaultHeight null and DefaultWidth 8 with posted 5x5 gives height 5, width
                    // 8.
                    holder.Height = group.DefaultHeight ?? holder.Height;
                    holder.Width = group.DefaultWidth ?? holder.Width;
                }

                _editableTemplates.UpdateLastRunTime(templateModel.Id);
            }

            return PartialView("RunTemplate", holder);
        }
        #endregion

        #region Template Editor

        /// <summary>
        /// Deletes a template and fans the change out. DeleteById returns an empty or whitespace
        /// message on success and a reason otherwise. Only on success are the hubs told, and every
        /// template that referenced the deleted one is invalidated and marked as needing review.
        /// The reply always echoes the id and the message, so the client checks the message.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteTemplate(Guid id, bool deleteGisTriggerActions = false)
        {
            var message = _editableTemplates.DeleteById(id, deleteGisTriggerActions);
            if (string.IsNullOrWhiteSpace(message))
            {
                // The referencing templates are looked up after the delete has run, so the
                // repository has to find references to an id that is already gone.
                var names = _editableTemplates.FindTemplatesReferencing(id);
                TemplateHub.OnTemplateDeleted(id);
                names.ForEach( (x) => {
                    TemplateHub.OnTemplateInvalidated(x);
                    _editableTemplates.MarkAsNeedsReview(x);
                });
                EditorHub.SendItemDeletedAsync(id);
            }
            return Json(new { id, message }, JsonRequestBehavior.AllowGet);
        }

        #region Manage Templates

        /// <summary>
        /// Opens a single template in the editor. A view-only template gets a unique "Copy of"
        /// name, as in Edit, and an event template also gets the global meta items its editor
        /// lists.
        /// </summary>
        [Authorize]
        public PartialViewResult EditTemplate(Guid id)
        {
            _logger.Info("Getting template editor for {0}", id);

            CALLAREL.TemplateManagerModel.TemplateModels.EditableTemplateModel template = _editableTemplates.GetTemplateModel(id);
            if (template != null)
            {
                ViewData["DataDisplays"] = GetMessageDisplays(false, true);

                var viewModel = _editableTemplates.ToViewModel(template);                

                if (!viewModel.CanEdit)
                    viewModel.TemplateName = _editableTemplates.GetUniqueTemplateName("Copy of " + viewModel.TemplateName);

                if (viewModel is EventTemplateViewModel eventViewModel)
                    eventViewModel.GMIs = _eventRepo.GetGlobalMetaItems();

                return PartialView("EditTemplate", viewModel);
            }
            return PartialView("Results/NoTemplateAvailable");
        }

        /// <summary>
        /// Creates and saves a template from form values in a single call. The name is checked
        /// first; an invalid name returns a message with the repository's reason and creates
        /// nothing. permissionsName defaults to "None".
        /// </summary>
        [Authorize]
        public JsonResult CreateTemplateImmediate(int typeId, string name, string desc, string keys, string permissionsName = "None")
        {
            _logger.Info("Creating new template");           

            if (!_editableTemplates.IsValidTemplateName(name, out string reason))
                return Json(new { msg = "Cannot create template: " + reason });

            var model = _editableTemplates.CreateTemplateOfType(typeId);

            model.Name = name;
            model.Description = desc;
            model.Keywords = keys;
            model.PermissionName = permissionsName;

            // The model is stored before the hubs are told, so clients that react to the added
            // event can already load the new id.
            _editableTemplates.AddOrUpdate(model);
            EditorHub.SendItemAddedAsync(model.Id, model.Name, model.TemplateTypeName);
            TemplateHub.OnTemplateAdded(model.Id);

            return Json(_editableTemplates.ToViewModel(model), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds a throwaway quick-view template from the chosen data sources. It is converted for
        /// display but never passed to AddOrUpdate here.
        /// </summary>
        public ActionResult CreateQuickViewTemplate(int typeId, Guid[] dataSourceIDs, Guid? windowID = null)
        {
            _logger.Info("Creating new QuickView temporary template");

            // If the typeID is 10, then it's an arrangement not a template
            if(typeId == 10)
            {
                // The window gets a fresh id and fixed placement: 5 by 5 units, one unit from the
                // top and twelve from the left.
                return PartialView("RunTemplate", new ScreenLayoutWindowViewModel()
                {
                    WindowId = Guid.NewGuid(),                    
                    Title = "Quick Visualization Window",
                    Height = 5,
                    Width = 5,
                    Top = 1,
                    Left = 12
                });
            }

            var templateModel = _editableTemplates.CreateTemplateOfType(typeId, dataSourceIDs);
            // When creating the template leaves it without a name, a random GUID string is used so
            // the runner always has a title.
            templateModel.Name = templateModel.Name ?? Guid.NewGuid().ToString();

            var viewModel = windowID != null
                ? _editableTemplates.ToViewModel(templateModel, windowID.Value)
                : _editableTemplates.ToViewModel(templateModel);

            return PartialView("RunTemplate", viewModel);
        }

        /// <summary>
        /// Places a widget inside a window layout. With an empty templateId and a type id, it first
        /// creates, validates, saves and times a new template; any other call wraps templateId as
        /// given. Both paths use the same geometry: top and left "0", height "30", width "40", a
        /// new WidgetId, and the caller's order.
        /// </summary>
        public PartialViewResult RunWidgetForTemplate(Guid templateId, int order, string name, string desc, string keys, string permissionName, int? templateTypeId)
        {
            if (templateId == Guid.Empty && templateTypeId != null)
            {
                // An invalid name returns null, which MVC renders as an empty response; nothing is
                // created.
                if (!_editableTemplates.IsValidTemplateName(name, out _))
                    return null;

                var model = _editableTemplates.CreateTemplateOfType(templateTypeId.Value);

                model.Name = name;
                model.Description = desc;
                model.Keywords = keys;
                model.PermissionName = permissionName;

                _editableTemplates.AddOrUpdate(model);
                _editableTemplates.UpdateLastRunTime(model.Id);

                var model2 = new WindowLayoutWidgetViewModel
                {
                    Top = "0",
                    Left = "0",
                    Order = order,
                    TemplateToInclude = model.Id,
                    WidgetId = Guid.NewGuid(),
                    Height="30",
                    Width="40"
                };

                return PartialView("DisplayTemplates/WindowLayoutWidgetViewModel", model2);
            }

            var existingModel = new WindowLayoutWidgetViewModel
            {
                Top = "0",
                Left = "0",
                Order = order,
                TemplateToInclude = templateId,
                WidgetId = Guid.NewGuid(),
                Height="30",
                Width="40"
            };
            // For an existing id the template is not loaded, only its last run time is updated. An
            // empty id with no type id also ends here, carrying Guid.Empty.
            _editableTemplates.UpdateLastRunTime(existingModel.TemplateToInclude);

            return PartialView("DisplayTemplates/WindowLayoutWidgetViewModel", existingModel);
        }

        
        /// <summary>
        /// Asks the repository for a unique default name for the given template type and returns it
        /// as { name }.
        /// </summary>
        public JsonResult GetUniqueNameForTemplate(int templateTypeId) =>
            Json(new { name = _editableTemplates.GetUniqueTemplateName(templateTypeId) }, JsonRequestBehavior.AllowGet);
        
        /// <summary>
        /// Returns a short summary for property panels. A template without an owner gives a null
        /// OwnerId and an empty OwnerName.
        /// </summary>
        public JsonResult GetTemplateSummaryData(Guid templateId)
        {
            var template = _editableTemplates.GetTemplateModel(templateId);

            if (template != null)
            {
                return Json(
                    new TemplateSummary()
                    {
                        Name = template.Name,
                        Description = template.Description,
                        Keywords = template.Keywords,
                        CanEdit = _editableTemplates.CanEditTemplate(template),
                        TemplateId = template.Id,
                        OwnerId = template.Owner?.Id,
                        OwnerName = template.Owner != null ? template.Owner.UserName : string.Empty,
                        NeedsSourcesReview = template.NeedsSourcesReview,
                        TemplateTypeName = template.TemplateTypeName
                    },
                    JsonRequestBehavior.AllowGet);
            }

            // A missing template still returns a normal JSON summary, with only Name set to
            // "Unable to find template", plus a warning in the log.
            _logger.Warn("Unable to summarize template id {0}", templateId);
            return Json(new TemplateSummary()
                {
                    Name = "Unable to find template"
                },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds an editor row for a widget with placeholder geometry of "1" on every side. The
        /// row index is used as Order and is also put in ViewData["widgetIndex"] for the editor
        /// template.
        /// </summary>
        public PartialViewResult GetWindowLayoutWidgetEditor(Guid widgetId, Guid templateToIncludeId, int index)
        {
            var viewModel = new WindowLayoutWidgetViewModel
            {
                Height = "1",
                Left = "1",
                Order = index,
                TemplateToInclude = templateToIncludeId,
                Top = "1",
                WidgetId = widgetId,
                Width = "1"
            };

            ViewData["widgetIndex"] = index;
            return PartialView("EditorTemplates/WindowLayoutWidgetViewModel", viewModel);
        }

        /// <summary>
        /// Saves a posted template, as an update or as a new one. It checks the name against other
        /// templates, handles addOnly copies, and fills in blank names. Then it updates the stored
        /// model after a permission check, or creates a model from the view model's type. Every
        /// outcome is JSON with msg and success; on success it also has the final id, and
        /// validation errors or warnings go in details, ordered by level.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateJsonAntiForgeryToken]
        public JsonResult UpdateEditedTemplate(EditableTemplateViewModel updated, bool addOnly = false)
        {
            _logger.Info("Submitting added or edited template {0} {1} of type {2}", updated.TemplateId, updated.TemplateName, updated.GetType());

            // The data context lives only for the name lookup and is disposed at the end of this
            // block.
            using (var c = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                var results = _editableTemplates.FindBy(x => x.template_name == updated.TemplateName, c);
                // A name is refused only when templates already use it and none of them is the one
                // being saved. Example: "Pump" belongs to template A; saving A as "Pump" passes,
                // but saving B as "Pump" is refused.
                if (results.Any() && results.All(x => x.template_id != updated.TemplateId))
                {
                    _logger.Debug("Template rejected for duplicate name {0} {1}", updated.TemplateId, updated.TemplateName);
                    return Json(new TemplateUpdateReturnViewModel {msg = "There already exists a template with the name " + updated.TemplateName, success = false});
                }

                // With addOnly the post becomes a copy. If the name is taken, it can only be by
                // this same template, since other owners were refused above, so a unique variant
                // replaces it. A fresh id follows, and pending uploads move with it.
                if (addOnly)
                {
                    _logger.Trace("UpdateEditedTemplate has been called with the AddOnly flag");
                    if (results.Any())
                    {
                        var newName = _editableTemplates.GetUniqueTemplateName(updated.TemplateName);
                        _logger.Debug("Template had duplicate name {0} {1} to {2} ", updated.TemplateId, updated.TemplateName, newName);
                        updated.TemplateName = newName;
                    }

                    var guid = Guid.NewGuid();
                    _MoveTempFilesToNewId(updated.TemplateId, guid);
                    updated.TemplateId = guid;
                }
                else if (updated.TemplateId == Guid.Empty)
                    _logger.Warn("Suspicious Empty Template id: {0}", JsonConvert.SerializeObject(updated));
            }

            // A blank or whitespace name is replaced by "_Generated-" plus 32 hex digits (GUID
            // format "N"), so no template is saved without a name.
            if (string.IsNullOrWhiteSpace(updated.TemplateName))
            {
                _logger.Trace("Suspicious Empty Template name: {0}", JsonConvert.SerializeObject(updated));
                updated.TemplateName = "_Generated-" + Guid.NewGuid().ToString("N");
            }


            // Whether a stored template has this id decides the path: update it below, or create a
            // new model further down.
            var templateModel = _editableTemplates.GetTemplateModel(updated.TemplateId);
            ICollection<TemplateValidationError> errors;

            if (templateModel != null)
            {
                //Do the actual update here:
                if (!_editableTemplates.CanEditTemplate(templateModel))
                {
                    // An existing template the user cannot edit is refused before any change is
                    // made to the model.
                    _logger.Debug("Template rejected for permissions {0} {1} {2}", updated.TemplateId, updated.TemplateName, User.Identity.Name);
                    return Json(new TemplateUpdateReturnViewModel { msg = "You do not have permission to save '" + templateModel.Name + "'. Use Save As to make a copy.", success = false });
                }

                // For templates that implement IJsonTemplate, the model is updated first and its
                // own view model replaces the posted one. Validation then checks that rebuilt view
                // model.
                if(templateModel is IJsonTemplate)
                {
                    templateModel.UpdateFromViewModel(updated, _GetTempFiles(updated.TemplateId));
                    updated = (templateModel as IJsonTemplate).GetViewModel();
                }

                if (updated is EventTemplateViewModel eventViewModel)
                {
                    // Event view models get the global meta items before validation, so the checks
                    // can see them.
                    eventViewModel.GMIs = _eventRepo.GetGlobalMetaItems();
                }

                errors = templateModel.ValidateViewModel(updated, new TemplateValidation());

                // Only errors at level Error block the save; a list with only lower-level entries
                // is saved, and those entries are still returned in details.
                if (!errors.Any() || errors.All(x => x.Level != ErrorLevel.Error))
                {
                    // Conversion and storage failures are caught separately but reported the same
                    // way, with the exception message as an application error. When conversion
                    // fails, AddOrUpdate is never reached.
                    try
                    {
                        templateModel.UpdateFromViewModel(updated, _GetTempFiles(updated.TemplateId));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Problem updating template model from viewmodel {0} ({1})", updated.TemplateName, updated.TemplateId);
                        return Json(new TemplateUpdateReturnViewModel { 
                            msg = "There was an error updating",
                            success = false,
                            details = new TemplateValidationError[]
                            {
                                TemplateValidationError.GenerateApplicationError(ex.Message)
                            }
                        });
                    }
                    try
                    {
                        _editableTemplates.AddOrUpdate(templateModel);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Problem updating template {0} ({1})", updated.TemplateName, updated.TemplateId);
                        return Json(new TemplateUpdateReturnViewModel
                        {
                            msg = "There was an error updating",
                            success = false,
                            details = new TemplateValidationError[]
                            {
                                TemplateValidationError.GenerateApplicationError(ex.Message)
                            }
                        });
                    }

                    // Session uploads are cleared only after AddOrUpdate succeeds; every failed
                    // path returns earlier and keeps them for another try.
                    _ClearTempFiles(updated.TemplateId);
                    EditorHub.SendItemUpdatedAsync(templateModel.Id);
                    TemplateHub.OnTemplateUpdated(templateModel.Id);

                    return Json(new
                    {
                        msg = "Update successful",
                        success = true,
                        id = templateModel.Id,  //It is important to return this ID here because if this template was created new with the Save button
                                                // the id needs to be returned here for changes to actually get saved with the model.
                        details = errors.ToArray().OrderBy(x => x.Level)

                    });
                }

                // Validation failed at Error level: nothing is stored, and all entries go back
                // ordered by level.
                return Json(new TemplateUpdateReturnViewModel
                {
                    msg = "There were validation errors",
                    success = false,
                    details = errors.ToArray().OrderBy(x => x.Level)
                });
            }

            // if the template model was not found, create a new model instead.
            try
            {
                // With no stored template, the model class is chosen from the full name of the
                // posted view model's runtime type; an unknown type ends in the error reply below.
                templateModel = _editableTemplates.CreateTemplateFromViewModelTypeName(updated.GetType().FullName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Problem creating a template model from viewmodel type name {0} ({1})", updated.GetType().FullName, updated.TemplateId);
                return Json(new TemplateUpdateReturnViewModel
                {
                    msg = "There was an error saving",
                    success = false,
                    details = new TemplateValidationError[]
                    {
                        TemplateValidationError.GenerateApplicationError(ex.Message)
                    }
                });
            }

            // The new model is validated before it gets an id, so a failed validation leaves the
            // client's id and session uploads as they were.
            errors = templateModel.ValidateViewModel(updated, new TemplateValidation());

            if (!errors.Any() || errors.All(x => x.Level != ErrorLevel.Error))
            {
                //Update the new template Guid as needed.
                var guid = Guid.NewGuid();
                // If this template was created new, the the current guid needs to be transferred.
                // The js needs to know this guid so when the update happens to the template page the same guid is reused.
                _MoveTempFilesToNewId(updated.TemplateId, guid);
                // In the create path the id is always replaced, even after addOnly already
                // replaced it. Each replacement moves the upload list along, so the files follow
                // the final id that is returned to the client.
                updated.TemplateId = guid;

                // Validation has passed. Update and validate again.
                templateModel.UpdateFromViewModel(updated, _GetTempFiles(updated.TemplateId));

                try { 
                    _editableTemplates.AddOrUpdate(templateModel);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Problem updating template {0} ({1})", updated.TemplateName, updated.TemplateId);
                    return Json(new TemplateUpdateReturnViewModel
                    {
                        msg = "There was an error updating",
                        success = false,
                        details = new TemplateValidationError[]
                        {
                                TemplateValidationError.GenerateApplicationError(ex.Message)
                        }
                    });
                }

                // Uploads are dropped and both hubs announce the new template only after it has
                // been stored.
                _ClearTempFiles(updated.TemplateId);
                EditorHub.SendItemAddedAsync(templateModel.Id,templateModel.Name,templateModel.TemplateTypeName);
                TemplateHub.OnTemplateAdded(templateModel.Id);

                return Json(new TemplateUpdateReturnViewModel
                {
                    msg = "Add successful",
                    success = true,
                    id = templateModel.Id,  //It is important to return this ID here because if this template was created new with the Save button
                                            // the id needs to be returned here for changes to actually get saved with the model.
                    details = errors.ToArray().OrderBy(x => x.Level)
                    
                });
            }

            return Json(new TemplateUpdateReturnViewModel
            {
                msg = "There were validation errors",
                success = false,
                details = errors.ToArray().OrderBy(x => x.Level)
            });
        }
        
        /// <summary>
        /// Re-renders the editor from a posted view model without reading or writing the
        /// repository; a null model gives the NoTemplateAvailable partial.
        /// </summary>
        public PartialViewResult RefreshTemplate( EditableTemplateViewModel template )
        {
            if(template != null)
            {
                ViewData["DataDisplays"] = GetMessageDisplays(false, true);

                return PartialView("EditTemplate", template);
            }
            return PartialView("Results/NoTemplateAvailable");
        }

        /// <summary>
        /// Checks a view model without saving. The reply always has success true and msg
        /// "Validation complete", so callers must read details to find errors.
        /// </summary>
        public JsonResult ValidateViewModel(EditableTemplateViewModel viewModel)
        {
            _logger.Info("Validating template {0} {1} of type {2}", viewModel.TemplateId, viewModel.TemplateName, viewModel.GetType());
            
            // Update the model 
            var conModel = _editableTemplates.GetTemplateModel(viewModel.TemplateId);
            // A template with no stored record is checked against a blank model of the matching
            // type, built from the view model's runtime type name.
            if(conModel == null)
            {
                try
                {
                    _logger.Trace("No template in DB, creating model");
                    conModel = _editableTemplates.CreateTemplateFromViewModelTypeName(viewModel.GetType().FullName);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Problem creating a template model from viewmodel type name {0} ({1})", viewModel.GetType().FullName, viewModel.TemplateId);
                    return Json(new TemplateUpdateReturnViewModel
                    {
                        msg = "There was an error validating",
                        success = false,
                        details = new TemplateValidationError[]
                        {
                        TemplateValidationError.GenerateApplicationError(ex.Message)
                        }
                    });
                }
            }

            // For an event template, the posted values are applied to the model and the model's
            // view model, with global meta items added, is what gets validated; no AddOrUpdate
            // follows.
            if (conModel is EventTemplate eventModel)
            {
                eventModel.UpdateFromViewModel(viewModel, _GetTempFiles(viewModel.TemplateId));
                eventModel.ViewModel.GMIs = _eventRepo.GetGlobalMetaItems();
                viewModel = eventModel.ViewModel;
            }

            // Validate the model
            var errors = conModel.ValidateViewModel(viewModel, new TemplateValidation());
            var returnVm = new TemplateUpdateReturnViewModel
            {
                msg = "Validation complete",
                success = true,
                details = errors.ToArray().OrderBy(x => x.Level)
            };


            return Json(returnVm);
        }
        #endregion

        #endregion TemplateEditor

        #region Editor UI Widgets

        #region Line Kendo Grid

        /// <summary>
        /// Kendo grid endpoint for track lines. It stores nothing: the posted item is returned in
        /// the DataSourceResult shape, with ModelState errors attached, so the grid keeps its rows
        /// on the client. The Create, Update and Destroy actions below work the same way.
        /// </summary>
        public JsonResult GeoTrackLine_Read(DataSourceRequest request, GeoTrackLineItemViewModel geoVM)
        {
            return Json(new[] { geoVM }.ToDataSourceResult(request, this.ModelState));
        }

        [HttpPost]
        public JsonResult GeoTrackLine_Create(DataSourceRequest request, GeoTrackLineItemViewModel geoVM)
        {
            return Json(new[] { geoVM }.ToDataSourceResult(request, this.ModelState));
        }

        [HttpPost]
        public JsonResult GeoTrackLine_Update([DataSourceRequest] DataSourceRequest request, GeoTrackLineItemViewModel geoVM)
        {
            return Json(new[] { geoVM }.ToDataSourceResult(request, this.ModelState));
        }

        [HttpPost]
        public JsonResult GeoTrackLine_Destroy([DataSourceRequest] DataSourceRequest request, GeoTrackLineItemViewModel geoVM)
        {
            return Json(new[] { geoVM }.ToDataSourceResult(request, this.ModelState));
        }

        #endregion
        #region Events

        /// <summary>
        /// Returns the event repository's global meta items as JSON for editor drop-downs.
        /// </summary>
        public JsonResult GetGlobalMetaItems()
        {
            return Json(_eventRepo.GetGlobalMetaItems(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// This action and the ones after it render the Event area's editor template for a posted
        /// meta item or event item. The client can then insert the markup for a new or changed item
        /// without reloading the editor.
        /// </summary>
        [HttpPost]
        public ActionResult EditorView_DateTimeMetaItemViewModel(DateTimeMetaItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/DateTimeMetaItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_SensorMetaItemViewModel(SensorMetaItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/SensorMetaItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ManualMetaItemInt32ViewModel(ManualMetaItemViewModel<int> model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ManualMetaItemInt32ViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ManualMetaItemDoubleViewModel(ManualMetaItemViewModel<double> model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ManualMetaItemDoubleViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ManualMetaItemStringViewModel(ManualMetaItemViewModel<string> model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ManualMetaItemStringViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_GlobalMetaItemViewModel(GlobalMetaItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/GlobalMetaItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_SummaryMetaItemViewModel(SummaryMetaItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/SummaryMetaItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_LabelItemViewModel(LabelItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/LabelItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ImageItemViewModel(ImageItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ImageItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_OutputItemViewModel(OutputItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/OutputItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ManualTriggerItemViewModel(ManualTriggerItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ManualTriggerItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_AlarmItemViewModel(AlarmItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/AlarmItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_AutoTriggerItemViewModel(AutoTriggerItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/AutoTriggerItemViewModel.cshtml", model);
        }



        /// <summary>
        /// isReadOnly reaches the action editor through ViewBag, and is false when the request
        /// leaves it out.
        /// </summary>
        [HttpPost]
        public ActionResult EditorView_ActionItemViewModel(ActionItemViewModel model, bool isReadOnly = false)
        {
            ViewBag.IsReadOnly = isReadOnly;
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ActionItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_ProgressBarItemViewModel(ProgressBarItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/ProgressBarItemViewModel.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditorView_TimerItemViewModel(TimerItemViewModel model)
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/TimerItemViewModel.cshtml", model);
        }

        /// <summary>
        /// These three actions render action-editor pieces around a blank ActionVM, used as the
        /// starting values for a new action.
        /// </summary>
        [HttpPost]
        public PartialViewResult EditorForActionDelay()
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/_actionTimeDelaySelector.cshtml", new ActionItemViewModel.ActionVM());
        }

        [HttpPost]
        public PartialViewResult EditorForPlayAudio()
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/_actionPlayAudioSelector.cshtml", new ActionItemViewModel.ActionVM());
        }

        [HttpPost]
        public PartialViewResult EditorForActions()
        {
            return PartialView("~/Areas/Event/Views/Shared/EditorTemplates/_actionEditor.cshtml", new ActionItemViewModel.ActionVM());
        }
        #endregion

        #region Shared
        /// <summary>
        /// Renders a posted duration. The TimeSpan constructor adds up the parts, so overflow
        /// carries over: 0 days, 25 hours, 0, 0 gives 1.01:00:00. A total outside TimeSpan's range
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        [HttpPost]
        public ActionResult DisplayForTimeSpan(int days, int hours, int minutes, int seconds)
        {
            return PartialView("~/Views/Shared/DisplayTemplates/TimeSpan.cshtml", new TimeSpan(days, hours, minutes, seconds));
        }
        #endregion

        #region Charts
        /// <summary>
        /// Kendo read endpoint for the message and field list. It uses the default arguments, so
        /// derived base fields are left out, and Kendo applies the request's paging, sorting and
        /// filtering.
        /// </summary>
        public JsonResult GetMessageDisplays([Kendo.Mvc.UI.DataSourceRequest] Kendo.Mvc.UI.DataSourceRequest request)
        {
            List<MessageDisplayViewModel> displays = GetMessageDisplays();

            return Json(displays.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the display list in three steps. First, each enabled message with its enabled
        /// fields, in configuration order. Second, a synthetic "* Reference Sources *" header
        /// inserted at index 0. Third, the reference sources appended at the end, sorted by name.
        /// Every caller in this controller passes false for showDerivedBases.
        /// </summary>
        private List<MessageDisplayViewModel> GetMessageDisplays(bool showDerivedBases = false, bool showSAMOS = false)
        {
            List<MessageDisplayViewModel> displays = new List<MessageDisplayViewModel>();

            #region SensorInterfaces

            _logger.Info("Loading the current device configuration.....");

            // When there is no current device configuration, the list of interfaces is empty, and
            // only the reference-source part is built.
            var tempDeviceInfoModels = _configuration.CurrentDeviceConfiguration?.TopLevelModels.Where(m => m is SensorInterfaceModel).Cast<SensorInterfaceModel>()?.ToList();

            if (tempDeviceInfoModels == null)
                tempDeviceInfoModels = new List<SensorInterfaceModel>();

            foreach (var sensorInterfabceModel in tempDeviceInfoModels)
            {
                foreach (var msgDefn in sensorInterfabceModel.MessageDefinitions)
                {
                    // A message is listed only when it is enabled both on its own and for all
                    // owners; a disabled message hides all of its fields as well.
                    if (!msgDefn.IsEnabled || !msgDefn.IsEnabledAllOwners)
                        continue;
                    
                    bool isDerived = msgDefn is DerivedMessageDefModel;

                    // Message type codes: NMEA 1, delimited 2, fixed 3, derived 4; any other
                    // definition keeps -1. The reference-source rows use 0.
                    int msgTypeId = -1;
                    if (msgDefn is NmeaMessageDefModel)
                        msgTypeId = 1;
                    else if (msgDefn is DelimitedMessageDefModel)
                        msgTypeId = 2;
                    else if (msgDefn is FixedMessageDefModel)
                        msgTypeId = 3;
                    else if (msgDefn is DerivedMessageDefModel)
                        msgTypeId = 4;

                    var tempModel = new MessageDisplayViewModel(msgDefn.ID, "Message", true, msgDefn.DisplayName, null, string.Empty, msgTypeId);

                    displays.Add(tempModel);
                    
                    if (isDerived)
                    {
                        var tempDerived = msgDefn as DerivedMessageDefModel;

                        // A derived message lists its calculated result fields that are enabled
                        // for all owners. A field whose id is already listed as a Datafield
                        // anywhere in the list is skipped. Example: a result field shared by two
                        // derived messages appears only under the first of them.
                        foreach (var resultField in tempDerived.CalcResultDataFieldDefs.Where( df => df.IsEnabledAllOwners))
                        {
                            //some overriden derived fields are duplicated in Calc Results, so prevent showing a duplicate
                            if (displays.Any(x => (x.ItemId == resultField.ID && x.ItemType == "Datafield")))
                                continue;

                            var tempFieldModel = new MessageDisplayViewModel(Guid.NewGuid(), resultField.ID, "Datafield", true, resultField.DisplayName,
                                                                                msgDefn.ID, msgDefn.DisplayName, 4);
                            displays.Add(tempFieldModel);
                        }

                        // Base fields of a derived message, meaning its data fields other than the
                        // calculated results, are listed only when asked for. They are marked not
                        // selectable (false) and get type 4.
                        if (showDerivedBases)
                        {
                            foreach (var df in msgDefn.DataFieldDefinitions.Except(tempDerived.CalcResultDataFieldDefs).Where(df => df.IsEnabledAllOwners))
                            {
                                var tempFieldModel = new MessageDisplayViewModel(Guid.NewGuid(), df.ID, "Datafield", false, df.DisplayName, msgDefn.ID, msgDefn.DisplayName, 4);
                                displays.Add(tempFieldModel);
                            }
                        }
                    }
                    else
                    {                       
                        // Fields of a message that is not derived are selectable and carry that
                        // message's type code; unlike the derived path, they are not checked for
                        // duplicates.
                        foreach (var df in msgDefn.DataFieldDefinitions.Where(df => df.IsEnabledAllOwners))
                        {

                            var tempFieldModel = new MessageDisplayViewModel(Guid.NewGuid(), df.ID, "Datafield", true, df.DisplayName, msgDefn.ID, msgDefn.DisplayName, msgTypeId);
                            displays.Add(tempFieldModel);
                        }
                    }
                }
            }

            #endregion

            // The header row gets a random id on every call, and each reference source points to
            // it through ParentId; clients cannot keep that id from one call to the next.
            Guid refSourceGuid = Guid.NewGuid();

            displays.Insert(0, new MessageDisplayViewModel(refSourceGuid, "Message", false, "* Reference Sources *", null, string.Empty, 0 ));

            // Only data-field categories with a DataHubSourceID become reference sources. ItemId
            // is that source id, and the category name serves as both the display text and the
            // value.
            var list = new List<MessageDisplayViewModel>(_configuration.Reference.DataFieldCategories
                .Where(dfc => dfc.Value.DataHubSourceID != null)
                .Select(dfc => new MessageDisplayViewModel()
                {
                    UniqueId = Guid.NewGuid(),
                    ItemDisplayName = dfc.Value.Name,
                    ItemId = dfc.Value.DataHubSourceID.Value,
                    ItemType = "Reference Source",
                    ItemValue = dfc.Value.Name,
                    ParentId = refSourceGuid,
                    ParentDisplayName = "* Reference Sources *",
                    Selectable = true,
                    MessageTypeId = 0
                }).OrderBy(dfc => dfc.ItemDisplayName));

            displays.AddRange(list);

            return displays;
        }

        /// <summary>
        /// Lists the id and name of each message owned by a sensor interface in the current
        /// configuration. When there is no configuration, the result is null and the JSON body is
        /// null.
        /// </summary>
        public JsonResult GetManualMessages()
        {

            var results = _configuration.CurrentDeviceConfiguration
                ?.TopLevelModels
                .Where(curInterface => curInterface.ConfigModelType == ConcreteType.SensorInterface).SelectMany(curInterface => curInterface.Relationships, (curInterface, curRelationShip) => new { curInterface, curRelationShip }).Where(a => a.curRelationShip.Type == RelationshipType.Owner).Select(a => a.curRelationShip.RelatedConfigModel as MessageDefinitionModel).Select(curMsg => new { ID = curMsg.ID, Name = curMsg.Name }).ToList();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the manual-entry form for one message: its id, the user-entered sentence label
        /// for NMEA messages (null for other types), and each data field's display order as an int
        /// with its name.
        /// </summary>
        [HttpPost]
        public JsonResult GetManualMessageDefinitionVM(Guid msgID)
        {
            try
            {
                MessageDefinitionModel msg = _configuration.CurrentDeviceConfiguration.ConfigModels[msgID] as MessageDefinitionModel;

                string selectedNmeaNonConformatName = msg is NmeaMessageDefModel ? (msg as NmeaMessageDefModel).SentenceLabel?.UserEnteredValue : null;

                ManualInterfaceViewModel vm = new ManualInterfaceViewModel(msgID, selectedNmeaNonConformatName);

                foreach (DataFieldDefinitionModel df in msg.DataFieldDefinitions)
                {
                    vm.DataFields.Add(new ManualInterfaceViewModel.ManualInterfaceDataField((int)df.DisplayOrder, df.Name));
                }

                return Json(vm, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Any failure, such as an id missing from the configuration, is logged with the
                // id, and the client gets a generic failure object instead of a view model.
                _logger.Error(ex, "Error generating manual message definition for message with ID {0}", msgID);
            }

            return Json(new { success = false, msg = "ERROR - See system log for details" }, JsonRequestBehavior.AllowGet);
        }

        #region Radial Gauge Grid
        /// <summary>
        /// Font choices for gauge labels. "Digital" always comes first, followed by every font
        /// family installed on the server with a non-empty name. These are the server's fonts, not
        /// the browser's. The collection is disposed once the names are copied.
        /// </summary>
        public JsonResult GetInstalledFonts()
        {
            var fontNames = new List<LabelFont>();

            using (var installedFontCollection = new InstalledFontCollection())
            {
                var fontFamilies = installedFontCollection.Families;
                fontNames.Add(new LabelFont() { Name = "Digital" });
                foreach (var fontFamily in fontFamilies)
                {
                    if (!string.IsNullOrEmpty(fontFamily.Name))
                    {
                        var labelFonts = new LabelFont()
                        {
                            Name = fontFamily.Name,
                        };
                        fontNames.Add(labelFonts);
                    }
                }
            }
            return Json(fontNames, JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetNewPointer()
        {
            // A new gauge pointer starts with the display name "new data field"; the client fills
            // in the real field.
            var data = new RadialScalePointer
            {
                ItemDisplayName = string.Format("new data field")
            };
            return Json(data);
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult UpdateRange([DataSourceRequest] DataSourceRequest request, GaugeScaleRange gaugeScaleRange)
        {
            // Range, pointer and custom-label grid actions all echo the posted item back as a
            // one-row DataSourceResult with ModelState errors; none of them stores anything.
            return Json(new[] { gaugeScaleRange }.ToDataSourceResult(request, this.ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult CreateRange([DataSourceRequest] DataSourceRequest request, GaugeScaleRange gaugeScaleRange)
        {
            return Json(new[] { gaugeScaleRange }.ToDataSourceResult(request, this.ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult ReadPointer([DataSourceRequest] DataSourceRequest request, RadialScalePointer pointer)
        {
            return Json(new[] { pointer }.ToDataSourceResult(request, this.ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult CreatePointer([DataSourceRequest] DataSourceRequest request, RadialScalePointer radialScalePointer)
        {
            return Json(new[] { radialScalePointer }.ToDataSourceResult(request, this.ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdatePointer([DataSourceRequest] DataSourceRequest request, RadialScalePointer radialScalePointer)
        {
            return Json(new[] { radialScalePointer }.ToDataSourceResult(request, this.ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeletePointer([DataSourceRequest] DataSourceRequest request, RadialScalePointer radialScalePointer)
        {
            return Json(new[] { radialScalePointer }.ToDataSourceResult(request, this.ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult CreateCustomLabel([DataSourceRequest] DataSourceRequest request, CustomLabel customLabel)
        {
            return Json(new[] { customLabel }.ToDataSourceResult(request, ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateCustomLabel([DataSourceRequest] DataSourceRequest request, CustomLabel customlabel)
        {
            return Json(new[] { customlabel }.ToDataSourceResult(request, ModelState));
        }

        [Authorize]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteCustomLabel([DataSourceRequest] DataSourceRequest request, CustomLabel customLabel)
        {
            return Json(new[] { customLabel }.ToDataSourceResult(request, this.ModelState));
        }
        #endregion

        #region Chart Grids
        [HttpPost]
        public ActionResult CreateSeries([DataSourceRequest] DataSourceRequest request, Series series)
        {
            // Chart series and plot-band grid actions echo the posted row the same way, so the
            // grid's data lives in the client-side chart model.
            return Json(new[] { series }.ToDataSourceResult(request, ModelState));
        }

        [HttpPost]
        public ActionResult UpdateSeries([DataSourceRequest] DataSourceRequest request, Series series)
        {
            return Json(new[] { series }.ToDataSourceResult(request, ModelState));
        }

        [HttpPost]
        public ActionResult DeleteSeries([DataSourceRequest] DataSourceRequest request, Series series)
        {
            return Json(new[] { series }.ToDataSourceResult(request, ModelState));
        }

        [HttpPost]
        public ActionResult DeletePlotBand([DataSourceRequest] DataSourceRequest request, PlotBand plotBand)
        {
            return Json(new[] { plotBand }.ToDataSourceResult(request, ModelState));
        }

        [HttpPost]
        public ActionResult CreatePlotBand([DataSourceRequest] DataSourceRequest request, PlotBand plotBand)
        {
            return Json(new[] { plotBand }.ToDataSourceResult(request, ModelState));
        }

        [HttpPost]
        public ActionResult UpdatePlotBand([DataSourceRequest] DataSourceRequest request, PlotBand plotBand)
        {
            return Json(new[] { plotBand }.ToDataSourceResult(request, ModelState));
        }

        #endregion

        #endregion

        #endregion

        #region TemplateEditor Files

        /// <summary>
        /// Sends a file as a download. Session uploads for the owner are checked before stored
        /// files, so an uploaded but unsaved file can be downloaded before the template is saved.
        /// When neither source has the file, the action returns null, which MVC sends as an empty
        /// response.
        /// </summary>
        public ActionResult DownloadFile(Guid callarelFileID, Guid ownerId, CallarelFileStore fileStore = CallarelFileStore.CFE_Template)
        {
            _logger.Info("Downloading file {0} from template {1}", callarelFileID, ownerId);

            CallarelFileModel fileModel = null;

            var list = _GetTempFiles(ownerId);
            if (list != null && list.Any(x => x.CallarelFileID == callarelFileID))
            {
                fileModel = list.FirstOrDefault(x => x.CallarelFileID == callarelFileID);
            }
            else
            {
                fileModel = _editableTemplates.GetFileForTemplate(callarelFileID, ownerId);
            }

            if (fileModel != null)
            {
                // Inline false gives an attachment disposition carrying the stored file name and
                // size, so the browser saves the file instead of showing it.
                var cd = new ContentDisposition
                {
                    FileName = fileModel.FileName,
                    Inline = false,
                    Size = fileModel.FileSize
                };

                //this sets the downloaded filename
                Response.AppendHeader("Content-Disposition", cd.ToString());

                return File(fileModel.FileData, "application/octet-stream");
            }

            return null;
        }

        /// <summary>
        /// Serves an image for editors and runners. Stored files are checked before session uploads
        /// here, the reverse of DownloadFile.
        /// </summary>
        public ActionResult ImageFile(Guid callarelFileID, Guid ownerId, bool useThumbnail = false, CallarelFileStore fileStore = CallarelFileStore.CFE_Template)
        {
            CallarelFileModel fileModel = _editableTemplates.GetFileForTemplate(callarelFileID, ownerId);

            if (fileModel == null)
            {
                var list = _GetTempFiles(ownerId);
                if (list != null && list.Any(x => x.CallarelFileID == callarelFileID))
                {
                    fileModel = list.FirstOrDefault(x => x.CallarelFileID == callarelFileID);
                }
            }

            if (fileModel != null)
            {
                // The thumbnail is sent only when it was requested and exists (size above zero);
                // otherwise the full file is sent.
                var data = (useThumbnail && fileModel.ThumbnailSize > 0)
                    ? fileModel.ThumbnailData
                    : fileModel.FileData;

                // The content type is "image/" plus the text after the last dot of the file name.
                // Example: "logo.PNG" gives "image/PNG"; a name with no dot gives LastIndexOf -1,
                // so the whole name is used.
                var format = fileModel.FileName.Substring(fileModel.FileName.LastIndexOf('.') + 1);

                return new FileContentResult(data, "image/" + format);
            }

            //This image is no longer on the server, but the layout still wants it.
            return new FileContentResult(new byte[0], "image/png");
        }

        /// <summary>
        /// Renders the file editor for one owner property. An empty file id gives a blank editor
        /// straight away. Otherwise session uploads are checked before stored files, and a file
        /// found in neither gives the same blank editor, with the requested store.
        /// </summary>
        public ActionResult FileEditor(Guid callarelFileID, bool isImageOnly, Guid ownerId, CallarelFileStore fileStore = CallarelFileStore.CFE_Template,
                                        bool ownerIsConfigModel = false, FileProperty fileProperty = FileProperty.TemplateFile)
        {
            if (callarelFileID == Guid.Empty)
                return PartialView("_CallarelFileEditor", new CallarelFileViewModel
                {
                    FileStore = fileStore,
                    IsImageOnly = isImageOnly,
                    OwnerIsConfigModel = ownerIsConfigModel,
                    OwnerID = ownerId,
                    OwnerFileProperty = fileProperty
                });;

            var tempFile = _GetTempFiles(ownerId).FirstOrDefault(x => x.CallarelFileID == callarelFileID);
            var fileModel = tempFile ?? _editableTemplates.GetFileForTemplate(callarelFileID, ownerId, false);

            if (fileModel != null)
                return PartialView("_CallarelFileEditor", new CallarelFileViewModel
                {
                    CallarelFileID = fileModel.CallarelFileID,
                    FileName = fileModel.FileName,
                    FileSize = fileModel.FileSize,
                    Sha1Hash = fileModel.Sha1Hash,
                    FileStore = fileModel.FileStore,
                    IsImageOnly = isImageOnly,
                    OwnerIsConfigModel = ownerIsConfigModel,
                    OwnerID = ownerId,
                    OwnerFileProperty = fileProperty
                });

            return PartialView("_CallarelFileEditor", new CallarelFileViewModel
            {
                FileStore = fileStore,
                IsImageOnly = isImageOnly,
                OwnerIsConfigModel = ownerIsConfigModel,
                OwnerID = ownerId,
                OwnerFileProperty = fileProperty
            });
        }

        /// <summary>
        /// Only the chart editor needs the message and field list; the gauge editors below render
        /// their posted model alone.
        /// </summary>
        public PartialViewResult ChartWidget(ChartControl model)
        {
            ViewData["DataDisplays"] = GetMessageDisplays(false, true);
            return PartialView("EditorTemplates/ChartWidget", model);
        }

        public PartialViewResult RadialGaugeWidget(RadialGaugeControl model)
        {
            return PartialView("EditorTemplates/RadialGaugeWidget", model);
        }

        public PartialViewResult LinearGaugeWidget(LinearGaugeControl model)
        {
            return PartialView("EditorTemplates/LinearGaugeWidget", model);
        }

        /// <summary>
        /// Stores uploads in the session until the next save. When ownerId is a stored template,
        /// that template converts the files; otherwise, as for a template not saved yet, the
        /// repository converts them. Each file is added to the owner's session list, but only the
        /// last file's view model is returned; an empty upload returns a blank view model.
        /// </summary>
        [Authorize]
        public ActionResult UploadFile(IEnumerable<HttpPostedFileBase> uploadFile, bool isImageOnly, bool ownerIsConfigModel, Guid ownerId, FileProperty fileProperty)
        {
            var pickedTemplate = _editableTemplates.GetTemplateModel(ownerId);
            var model = new CallarelFileViewModel();

            if (pickedTemplate != null)         //This is a CFE Template
            {                
                var list = _GetTempFiles(pickedTemplate.Id);

                foreach (HttpPostedFileBase file in uploadFile)
                {
                    var dbFileModel = pickedTemplate.ToCallarelFileModel(file);
                    list.Add(dbFileModel);
                    model = pickedTemplate.ToCallarelFileViewModel(dbFileModel);
                }                

                return Json(model);
            }

            {
                var list = _GetTempFiles(ownerId);

                foreach (HttpPostedFileBase file in uploadFile)
                {
                    var dbFileModel = _editableTemplates.ToCallarelFileModel(file);
                    list.Add(dbFileModel);
                    model = _editableTemplates.ToCallarelFileViewModel(dbFileModel);
                }

                return Json(model);
            }
        }

        [Authorize]
        public ActionResult DeleteFile(Guid callarelFileId, bool isImageOnly, bool ownerIsConfigModel, Guid ownerId, FileProperty fileProperty)
        {
            // Nothing is removed from the session or from storage here; the reply is a blank file
            // editor for the same owner and property, with an empty file id.
            var viewModel = new CallarelFileViewModel
            {
                CallarelFileID = Guid.Empty,
                OwnerID = ownerId,
                OwnerFileProperty = fileProperty,
                IsImageOnly = isImageOnly,
                OwnerIsConfigModel = ownerIsConfigModel
            };

            return PartialView("_CallarelFileEditor", viewModel);
        }

        /// <summary>
        /// Returns the live session list for an owner, creating the dictionary and the list when
        /// they are missing, so it never returns null. Callers add to this list directly, and that
        /// is how uploads reach later saves.
        /// </summary>
        private List<CallarelFileModel> _GetTempFiles(Guid templateId)
        {
            var covers = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;

            if (covers == null)
            {
                covers = new Dictionary<Guid, List<CallarelFileModel>>();
                Session[_ImageSessionKey] = covers;
            }

            if (!covers.ContainsKey(templateId))
            {
                var result = new List<CallarelFileModel>();
                covers.Add(templateId, result);
            }

            return covers[templateId];
        }

        /// <summary>
        /// If a template is created new client-side, it won't know the actual Id when it creates new temporary files
        /// this is the way to move those files onto the viewmodel's new Id
        /// </summary>
        /// <param name="oldId"></param>
        /// <param name="newId"></param>
        private void _MoveTempFilesToNewId(Guid oldId, Guid newId)
        {
            // Moves an owner's pending uploads to a new id. It does nothing when there is no
            // dictionary or no list under oldId. A list already held by newId is overwritten, not
            // merged. Example: uploads under a client id move to the GUID that
            // UpdateEditedTemplate assigns.
            var covers = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;

            if (covers == null)
                return;

            if (!covers.ContainsKey(oldId)) 
                return;

            covers[newId] = covers[oldId];
            covers.Remove(oldId);
        }

        /// <summary>
        /// Drops an owner's pending uploads; a missing dictionary or id is a no-op, so callers can
        /// run it unconditionally.
        /// </summary>
        private void _ClearTempFiles(Guid templateId)
        {
            var covers = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;

            if (covers == null)
                return;

            if (!covers.ContainsKey(templateId))
                return;

            covers.Remove(templateId);
        }

        /// <summary>
        /// Session key for the upload dictionary; every temp-file helper uses this one key.
        /// </summary>
        private const string _ImageSessionKey = "InProcessImages";

        #endregion

        #region Event audio options

        /// <summary>
        /// Lists event audio clips from the site's /Content/audio/Events folder. Each option's text
        /// is the file name without its extension, passed through ExpandString, and its value is
        /// the full file name. A missing folder throws, and the order of GetFiles results is not
        /// guaranteed.
        /// </summary>
        [HttpGet]
        public ActionResult GetEventAudioClipOptions()
        {
            var options = new List<SelectListItem>();
            foreach(var file in System.IO.Directory.GetFiles(Server.MapPath("/Content/audio/Events/")))
            {
                options.Add(new SelectListItem { Text = Path.GetFileNameWithoutExtension(file).ExpandString(), Value = Path.GetFileName(file) });
            }
            return new JsonResult() { 
                Data = new SelectList(options, "Value", "Text", options.FirstOrDefault()), 
                JsonRequestBehavior = JsonRequestBehavior.AllowGet 
            };
        }

        #endregion
    }
}
