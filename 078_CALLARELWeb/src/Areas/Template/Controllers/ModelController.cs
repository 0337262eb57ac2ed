/*
 * Serves the template editor: page actions that pass layout settings to the view, and JSON
 * endpoints that load a template as a view model, create templates, build window holders and
 * quick-view templates, resolve data-source display names and save edited templates. Saving checks
 * the name and type, may assign a new id, then loads or creates the model, validates the view
 * model, applies it, persists it and notifies EditorHub and TemplateHub. Files being uploaded are
 * kept in one session dictionary keyed by template id. GetTempFiles, MoveTempFilesToNewId and
 * ClearTempFiles all share that dictionary. A save moves the files whenever the id changes and
 * clears them only after the template is persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using NLog;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.Extensions;
using CALLAREL.TemplateRepositories;
using CALLAREL.TemplateManagerModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.Web.Areas.Template.Models;
using Newtonsoft.Json;
using CALLAREL.DataManagerModel;

namespace CALLAREL.Web.Areas.Template.Controllers
{
	public class ModelController : Controller
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Session key holding the dictionary of per-template file lists; all three session helpers
		/// read this same entry.
		/// </summary>
		private const string _ImageSessionKey = "InProcessImages";
		private readonly IEditableTemplateRepository _editableTemplates;
		private readonly IDeviceConfigurationRepository _deviceConfigurationRepository;
		private readonly IReferenceRepository _referenceRepository;
		private readonly IReferenceDataSources _referenceDataSources;
		private readonly IEventLoggerRepository _eventLoggerRepository;

		public ModelController(IEditableTemplateRepository editableTemplateRepository,
			IDeviceConfigurationRepository deviceConfigurationRepository,
			IReferenceRepository referenceRepository,
			IReferenceDataSources referenceDataSources,
			IEventLoggerRepository eventLoggerRepository)
		{
			_editableTemplates = editableTemplateRepository;
			_deviceConfigurationRepository = deviceConfigurationRepository;
			_referenceRepository = referenceRepository;
			_referenceDataSources = referenceDataSources;
			_eventLoggerRepository = eventLoggerRepository;
		}

		/// <summary>
		/// Omitted query values fall back to a null id, mode 0 and type 0 in ViewBag.
		/// </summary>
		public ActionResult Index(Guid? id = null, int mode = 0, int type = 0)
		{
			ViewBag.LayoutId = id;
			ViewBag.LayoutMode = mode;
			ViewBag.LayoutType = type;
			return View();
		}

		/// <summary>
		/// Opens the same Index view with no id and mode and type both set to 1.
		/// </summary>
		public ActionResult Quick()
		{
			ViewBag.LayoutId = null;
			ViewBag.LayoutMode = 1;
			ViewBag.LayoutType = 1;
			return View("Index");
		}

		public ActionResult Arrange(Guid? id = null)
		{
			return RedirectToAction("Index", new { id });
		}

		/// <summary>
		/// A stored template has its last run time recorded and is converted with the embedder id,
		/// or Guid.Empty when none is given. If none is stored, a fresh, unsaved template is built
		/// only when id is empty and a type id is supplied. A missing template and one whose view
		/// model has CanView false both return the same reloadUrl object.
		/// </summary>
		public JsonResult Get(Guid id, Guid? embedder = null, int? templateTypeId = null)
		{
			_logger.Trace("Getting template runner for {0}", id);
			EditableTemplateViewModel templateRunner = null;
			EditableTemplateModel TempVM = _editableTemplates.GetTemplateModel(id, false);

			if (TempVM != null)
			{
				_editableTemplates.UpdateLastRunTime(id);
				templateRunner = _editableTemplates.ToViewModel(TempVM, embedder ?? Guid.Empty);
			}
			else
			{
				// A non-empty id that matches no stored template falls through with templateRunner
				// still null.
				if (id == Guid.Empty && templateTypeId.HasValue)
				{
					EditableTemplateModel new2VM = _editableTemplates.CreateTemplateOfType(templateTypeId.Value);
					templateRunner = _editableTemplates.ToViewModel(new2VM, embedder ?? Guid.Empty);
				}
			}

			if (templateRunner == null || !templateRunner.CanView)
			{
				_logger.Trace(string.Format("No template available or permission denied for {0} embedder id {1}", id, embedder));
				return Json(new
				{
					reloadUrl = "Results/NoTemplateAvailable"
				}, JsonRequestBehavior.AllowGet);
			}
			else
			{
				return Json(templateRunner, JsonRequestBehavior.AllowGet);
			}
		}

		/// <summary>
		/// Always asks for template type 9, so Layout() becomes Get(Guid.Empty, null, 9) and yields
		/// a new, unsaved template of that type.
		/// </summary>
		public JsonResult Layout(Guid? id = null)
		{
			return Get(id ?? Guid.Empty, null, 9);
		}

		/// <summary>
		/// Every call gets a fresh window id. For a WidgetGroup, its defaults replace the posted
		/// size only where set: DefaultHeight 4 and DefaultWidth null on a posted 5 by 5 give
		/// height 4 and width 5. A template id that matches nothing returns the holder unchanged
		/// apart from the new id.
		/// </summary>
		[HttpPost]
		[Authorize]
		public JsonResult Window(ScreenLayoutWindowViewModel holder)
		{
			holder.WindowId = Guid.NewGuid();
			EditableTemplateModel model = _editableTemplates.GetTemplateModel(holder.TemplateToInclude, false);
			if (model != null)
			{
				if (model is WidgetGroup)
				{
					WidgetGroup grp = model as WidgetGroup;
					holder.Height = grp.DefaultHeight ?? holder.Height;
					holder.Width = grp.DefaultWidth ?? holder.Width;
				}
				_editableTemplates.UpdateLastRunTime(model.Id);
			}
			return Json(holder);
		}

		/// <summary>
		/// An invalid name returns a message before anything is created. Only name, description,
		/// keywords and permission name come from the request, and the response is the saved
		/// template's view model with an empty embedder.
		/// </summary>
		[HttpPost]
		[Authorize]
		public JsonResult Template(CreateTemplateModel newTemplate)
		{
			_logger.Info("Creating new template");

			string msg;
			if (!_editableTemplates.IsValidTemplateName(newTemplate.Name, out msg))
			{
				return Json(new { msg = "Cannot create template: " + msg });
			}

			EditableTemplateModel newVM = _editableTemplates.CreateTemplateOfType(newTemplate.TypeId);

			// we don't need to update all the fields on the new template, just set to what's in the
			// create menu, in that order, everything else can go to the default of the model
			newVM.Name = newTemplate.Name;
			newVM.Description = newTemplate.Description;
			newVM.Keywords = newTemplate.Keys;
			newVM.PermissionName = newTemplate.PermissionName;

			// Saved before the hubs are sent the new id, name and type name.
			_editableTemplates.AddOrUpdate(newVM);
			EditorHub.SendItemAddedAsync(newVM.Id, newVM.Name, newVM.TemplateTypeName);
			TemplateHub.OnTemplateAdded(newVM.Id);
			return Json(_editableTemplates.ToViewModel(newVM, Guid.Empty));
		}

		/// <summary>
		/// Type 10 returns a window holder with a fixed size and position, and no template is
		/// created. Other types build a template from the given data sources without saving it, and
		/// a missing name becomes a GUID string. For these types windowId must be given, because
		/// its Value is read as the embedder.
		/// </summary>
		public JsonResult QuickViewTemplate(int typeId, Guid[] dataSourceIds, Guid? windowId = null)
		{
			_logger.Info("Creating new QuickView temporary template");
			EditableTemplateModel newVM;

			if (typeId == 10)
			{
				var model = new ScreenLayoutWindowViewModel
				{
					WindowId = Guid.NewGuid(),
					Title = "Quick Visualization Window",
					Height = 5,
					Width = 5,
					Top = 1,
					Left = 12
				};

				return Json(model, JsonRequestBehavior.AllowGet);
			}
			newVM = _editableTemplates.CreateTemplateOfType(typeId, dataSourceIds);

			newVM.Name = newVM.Name ?? Guid.NewGuid().ToString();

			return Json(_editableTemplates.ToViewModel(newVM, windowId.Value), JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// The current device configuration is checked first. Message definitions and data field
		/// definitions give their DisplayName, and any other config model gives GetDisplayName().
		/// Otherwise the reference category sources are searched, preferring the reference data
		/// field keyed by the category ID and falling back to the category name. An id found in
		/// neither returns a null displayName.
		/// </summary>
		public JsonResult GetDisplayName(Guid sourceId)
		{
			string displayName = null;
			ConfigModel dsModel;
			if (_deviceConfigurationRepository.CurrentDeviceConfiguration.ConfigModels.TryGetValue(sourceId, out dsModel))
			{
				var msgModel = dsModel as MessageDefinitionModel;
				if (msgModel != null)
				{
					displayName = msgModel.DisplayName; // message display name is in model.
				}
				else
				{
					var dfModel = dsModel as DataFieldDefinitionModel;

					if (dfModel != null)
					{
						displayName = dfModel.DisplayName;
					}

					else
					{
						displayName = dsModel.GetDisplayName();
					}
				}
			}
			else // must be a datafield catalog item
			{
				DataFieldCatModel dfc;
				if (_referenceRepository.Reference.DataHubCategorySources.TryGetValue(sourceId, out dfc))
				{
					DataFieldDefinitionModel dfdm;
					if (_referenceDataSources.CategoryReferenceDataField.TryGetValue(dfc.ID, out dfdm))
					{
						displayName = dfdm.DisplayName;
					}
					else
					{
						displayName = dfc.Name;
					}
				}
			}
			return Json(new { displayName }, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// The steps run in order: name and type check, add-only renaming and new id, fallback
		/// name, then a branch on whether a stored template has the id. The existing path checks
		/// edit permission, validates, applies and saves. The missing path creates a model from the
		/// view model's runtime type name, gives it a new id, applies and saves. Any Level 0 error
		/// blocks saving, and errors of other levels are returned as details with success.
		/// </summary>
		[HttpPost]
		[Authorize]
		public JsonResult UpdateEditedTemplate(EditableTemplateViewModel viewModel, bool addOnly = false)
		{
			_logger.Info("Submitting added or edited template {0} {1} of type {2}",
				viewModel.TemplateId, viewModel.TemplateName, viewModel.GetType());

			string msg;
			// false if template does not have valid name or type
			if (!_editableTemplates.IsValidTemplateNameAndType(viewModel.TemplateName, viewModel.TemplateId, out msg))
			{
				_logger.Debug("Template rejected for duplicate name: {0}, type: {1}", viewModel.TemplateName, viewModel.TemplateId);
				return Json(new TemplateUpdateReturnViewModel { msg = msg, success = false });
			}

			#region AddOnly
			// first check if add only
			if (addOnly)
			{
				_logger.Trace("UpdateEditedTemplate has been called with the addOnly flag");
				// check if template had an invalid name, if so, make one up
				if (!_editableTemplates.IsValidTemplateName(viewModel.TemplateName, out msg))
				{
					string new_name = _editableTemplates.GetUniqueTemplateName(viewModel.TemplateName);
					_logger.Debug("Template had duplicate name {0} {1} to {2} ", viewModel.TemplateId, viewModel.TemplateName, new_name);
					viewModel.TemplateName = new_name;
				}

				//if addonly, give the template a new id
				Guid oldId = viewModel.TemplateId;
				Guid newId = Guid.NewGuid();

				// Files move before the id changes, so uploads made under the old id stay
				// reachable later through GetTempFiles(viewModel.TemplateId).
				MoveTempFilesToNewId(oldId, newId);
				viewModel.TemplateId = newId;
			}
			// second check id is valid for template that should already exist
			#endregion
			else if (viewModel.TemplateId == Guid.Empty)
			{
				_logger.Warn("Suspicious Empty Template id: {0}", JsonConvert.SerializeObject(viewModel));
			}

			// third give templates containing bad names generated ones
			if (string.IsNullOrWhiteSpace(viewModel.TemplateName))
			{
				_logger.Trace("Suspicious Empty Template name: {0}", JsonConvert.SerializeObject(viewModel));
				viewModel.TemplateName = "_Generated-" + Guid.NewGuid().ToString("N");
			}


			// now we have a valid model
			EditableTemplateModel TempModel = _editableTemplates.GetTemplateModel(viewModel.TemplateId, false);

			//try update  template
			if (TempModel != null)
			{
				if (!_editableTemplates.CanEditTemplate(TempModel))
				{
					_logger.Debug("Template rejected for permissions {0} {1} {2}", viewModel.TemplateId, viewModel.TemplateName, User.Identity.Name);
					return Json(new TemplateUpdateReturnViewModel { msg = "You do not have permission to save '" + TempModel.Name + "'. Use Save As to make a copy.", success = false });
				}

				// IJsonTemplate models get the view model applied once and then swapped for the
				// model's own view model, so validation and the later apply both use that
				// regenerated one.
				bool justJson = TempModel is IJsonTemplate;

				if (justJson)
				{
					IJsonTemplate jsonTemplate = TempModel as IJsonTemplate;
					TempModel.UpdateFromViewModel(viewModel, GetTempFiles(viewModel.TemplateId));
					viewModel = jsonTemplate.GetViewModel();
				}

				// Event template view models are given the global meta items from the event logger
				// before validation.
				var evtVM = viewModel as EventTemplateViewModel;
				if (evtVM != null)
				{
					evtVM.GMIs = _eventLoggerRepository.GetGlobalMetaItems();
				}

				ICollection<TemplateValidationError> errs = TempModel.ValidateViewModel(viewModel, new TemplateValidation());

				// Saving goes ahead when no error has Level 0. Errors at levels 1 and 2 still save
				// and come back sorted by level, but a single Level 0 error returns "There were
				// validation errors".
				if (!errs.Any() || errs.All(x => x.Level != 0))
				{
					try
					{
						TempModel.UpdateFromViewModel(viewModel, GetTempFiles(viewModel.TemplateId));
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Problem updating template model from viewmodel {0} ({1})", viewModel.TemplateName, viewModel.TemplateId);
						return Json(new TemplateUpdateReturnViewModel
						{
							msg = "There was an error updating",
							success = false,
							details = new[] { TemplateValidationError.GenerateApplicationError(ex.Message) }
						});
					}

					// update based on viewmodel
					try
					{
						_editableTemplates.AddOrUpdate(TempModel);
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Problem updating template {0} ({1})", viewModel.TemplateName, viewModel.TemplateId);
						return Json(new TemplateUpdateReturnViewModel
						{
							msg = "There was an error updating",
							success = false,
							details = new[] { TemplateValidationError.GenerateApplicationError(ex.Message) }
						});
					}

					ClearTempFiles(viewModel.TemplateId);
					EditorHub.SendItemUpdatedAsync(TempModel.Id);
					TemplateHub.OnTemplateUpdated(TempModel.Id);

					// Returned as an anonymous object rather than TemplateUpdateReturnViewModel,
					// with the same member names msg, success, id and details.
					return Json(new { msg = "Update successful", success = true, id = TempModel.Id, details = errs.ToArray().OrderBy(x => x.Level) });
				}
				else
				{
					return
						Json(new TemplateUpdateReturnViewModel
						{
							msg = "There were validation errors",
							success = false,
							details = errs.ToArray().OrderBy(x => x.Level)
						});
				}
			}
			else
			{
				//try create new template of type it was
				try
				{
					// The model class is chosen from the view model's runtime full type name, and
					// a failure is reported as an application error with nothing saved.
					TempModel = _editableTemplates.CreateTemplateFromViewModelTypeName(viewModel.GetType().FullName);
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Problem creating a template model from viewmodel type name {0} ({1})", viewModel.GetType().FullName, viewModel.TemplateId);
					return Json(new TemplateUpdateReturnViewModel
					{
						msg = "There was an error saving",
						success = false,
						details = new[] { TemplateValidationError.GenerateApplicationError(ex.Message) }
					});
				}

				// update based on viewmodel
				ICollection<TemplateValidationError> errs = TempModel.ValidateViewModel(viewModel, new TemplateValidation());

				if (!errs.Any() || errs.All(x => x.Level != 0))
				{
					// A created template always gets a new id, even when the posted id was
					// non-empty, and its session files move to that id before the model is filled.
					Guid newId = Guid.NewGuid();
					MoveTempFilesToNewId(viewModel.TemplateId, newId);
					viewModel.TemplateId = newId;

					TempModel.UpdateFromViewModel(viewModel, GetTempFiles(viewModel.TemplateId));
					try
					{
						_editableTemplates.AddOrUpdate(TempModel);
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Problem updating template {0} ({1})", viewModel.TemplateName, viewModel.TemplateId);
						return Json(new TemplateUpdateReturnViewModel
						{
							msg = "There was an error updating",
							success = false,
							details = new[] { TemplateValidationError.GenerateApplicationError(ex.Message) }
						});
					}

					ClearTempFiles(viewModel.TemplateId);
					EditorHub.SendItemAddedAsync(TempModel.Id, TempModel.Name, TempModel.TemplateTypeName);
					TemplateHub.OnTemplateAdded(TempModel.Id);
					return Json(new TemplateUpdateReturnViewModel { msg = "Add successful", success = true, id = TempModel.Id, details = errs.ToArray().OrderBy(x => x.Level) });
				}
				return Json(new TemplateUpdateReturnViewModel { msg = "There were validation errors", success = false, details = errs.ToArray().OrderBy(x => x.Level) });
			}
		}

		/// <summary>
		/// Creates the session dictionary and an empty list for the id on first use, so it never
		/// returns null. The returned list is the instance stored in the session, so additions to
		/// it persist there.
		/// </summary>
		private List<CallarelFileModel> GetTempFiles(Guid templateId)
		{
			var sessionDict = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;
			if (sessionDict == null)
			{
				sessionDict = new Dictionary<Guid, List<CallarelFileModel>>();
				Session[_ImageSessionKey] = sessionDict;
			}

			if (!sessionDict.ContainsKey(templateId))
			{
				var newFileList = new List<CallarelFileModel>();
				sessionDict.Add(templateId, newFileList);
			}
			return sessionDict[templateId];
		}
		/// <summary>
		/// Does nothing when there is no dictionary or no entry for oldId. Otherwise the list moves
		/// to newId and replaces any list already under newId.
		/// </summary>
		private void MoveTempFilesToNewId(Guid oldId, Guid newId)
		{
			var sessionDict = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;
			if (sessionDict == null || !sessionDict.ContainsKey(oldId))
			{
				return;
			}

			sessionDict[newId] = sessionDict[oldId];
			sessionDict.Remove(oldId);
		}
		/// <summary>
		/// Only the list for this id is removed, and a missing id is ignored. The dictionary itself
		/// stays in the session.
		/// </summary>
		private void ClearTempFiles(Guid templateId)
		{
			var sessionDict = Session[_ImageSessionKey] as Dictionary<Guid, List<CallarelFileModel>>;
			if (sessionDict == null || !sessionDict.ContainsKey(templateId))
			{
				return;
			}

			sessionDict.Remove(templateId);
		}
	}
}
