/*
 * Handles admin-only editing of the in-memory working device configuration. It opens models for
 * editing, adds new models and pastes copies, deletes models along with their children, caches
 * form edits, and lists derived base references. Every model is read and changed through the
 * working configuration repository, and the actions that change it call SerializeState afterwards
 * to keep that state. performAdd does the shared work behind Add: it stamps the current ship,
 * wires the incoming model into a working one, records device installations, assigns display order
 * and attaches the model to the tree. Most actions catch any exception, log it, and return JSON
 * with Success false and the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.SignalR;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using CALLAREL.EventModel.WCF;

using System.ComponentModel.DataAnnotations;
using NLog;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Interfaces;
using System.Xml.Linq;
using CALLAREL.CFEViewModels;
using CALLAREL.Parsing;
using System.Web.Routing;
using CALLAREL.Exceptions;
using CALLAREL.Validation;
using CALLAREL.Web.Areas.CFE.Infrastructure;
using CALLAREL.QAQCModel;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    [AuthorizeAdminOnly]
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Holds the working configuration: the ConfigModels lookup by ID, TopLevelModels,
        /// ExpandedNodes and SelectedNode. Every action goes through it, and SerializeState
        /// persists its state after a change.
        /// </summary>
        private readonly IWorkingConfigurationRepository _configRepository;
        /// <summary>
        /// Supplies the current ship ID that performAdd and CacheChanges stamp onto incoming models
        /// before wiring them up.
        /// </summary>
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly DataManagerModel.IReferenceDataSources _refDataSources;
        private const int UnitsTypeTimeDuration = 27;

        /// <summary>
        /// One static logger is shared by every instance, so each request logs through the same
        /// NLog logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The three dependencies are injected and kept for the lifetime of the controller
        /// instance; the constructor does no other work.
        /// </summary>
        public ConfigModelController(
            IWorkingConfigurationRepository configRepository,
            IAppSettingsRepository appSettingsRepository,
            DataManagerModel.IReferenceDataSources refDataSources
            )
        {
            _configRepository = configRepository;
            _appSettingsRepository = appSettingsRepository;
            _refDataSources = refDataSources;
        }

        /// <summary>
        /// Loads the working copy of the requested model, marks it as the selected tree node,
        /// validates it, and renders the edit partial chosen by the model's view name.
        /// </summary>
        public ActionResult Edit(Guid selectedObjectID)
        {
            try
            {
                ConfigModel configModel = _configRepository.GetWorkingConfigModel(selectedObjectID);

                _configRepository.SelectedNode = selectedObjectID;  //will be persisted when the page refreshes and is no longer in modal dialog mode
                fullyValidateModel(configModel);

                // The view name goes into ViewBag before the partial is built, so the edit partial
                // can pick its sub-view from it.
                ViewBag.ViewName = getViewName(configModel);
                
                return getEditConfigModelPartial(configModel);
            }
            catch (Exception e)
            {
                // Any exception during lookup, validation or rendering ends here. The JSON allows
                // GET because this action answers GET requests.
                _logger.Error(e, "Error getting ConfigModel {0} for Edit.", selectedObjectID.ToString());
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Copies Units and Category from the chosen parameter base field onto the derived field,
        /// changing both working objects in place. The casts throw if either ID belongs to another
        /// model type, and the catch below turns that into a JSON error.
        /// </summary>
        public ActionResult UpdateConfigModel([DataSourceRequest] DataSourceRequest request, Guid selectedObjectId, Guid parameterBaseFieldId, Guid dataItemId)
        {
            try
            {
                DerivedDataFieldDefModel derivedField = (DerivedDataFieldDefModel)_configRepository.GetWorkingConfigModel(selectedObjectId);
                DataFieldDefinitionModel parameterField = (DataFieldDefinitionModel)_configRepository.GetWorkingConfigModel(parameterBaseFieldId);
                derivedField.Units = parameterField.Units;
                derivedField.Category = parameterField.Category;

                // On success the grid gets a data source result holding a single true value.
                return Json(new[] { true }.ToDataSourceResult(request));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting ConfigModel {0} for Edit.", selectedObjectId.ToString());
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// The ConfigModelBinder uses the posted ConfigModelType value to choose the concrete
        /// ConfigModel subclass to bind.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Add([ConfigModelBinder("ConfigModelType")] ConfigModel configModel, Guid? ownerID, string nmeaFieldPositions = null)
        {
            try
            {
                // If the binder produced no model, an empty JSON object comes back with no Success
                // flag, and nothing is added.
                if (configModel == null)
                {
                    return Json(new
                    {
                    }, JsonRequestBehavior.AllowGet);
                }

                // This stays null for every model that is not an NMEA message definition, so
                // performAdd then gets no field positions.
                int[] nmeaDataFieldPosToAdd = null;
                if (configModel is NmeaMessageDefModel)
                {
                    /* Check for and prevent duplicate NMEA message types on the same sensor interface.  Would be 
                     * better for the constraint to be in the front-end, since the NMEA sentences for the 
                     * selected NMEA sensor interface driver model can be known before auditlog creates
                     * the message definition for them, but this is exceptional functionality and should have
                     * minimal impact on configuration complexity. */
                    int? sentenceLabelRefId = (configModel as NmeaMessageDefModel).SentenceLabel?.SelectedRefModel?.ID;
                    // Reading ownerID.Value throws when no owner was posted. The as-cast gives
                    // null when the owner is not a SensorInterfaceModel, and the duplicate check
                    // is then skipped.
                    SensorInterfaceModel ownerSensorInterface = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration)
                                                            .ConfigModels[ownerID.Value]
                                                                as SensorInterfaceModel;
                    // Proprietary sentence labels are exempt from the check, so one interface can
                    // hold several proprietary messages.
                    if (sentenceLabelRefId.HasValue && ownerSensorInterface != null
                        && sentenceLabelRefId.Value != (int)Core.Enums.SentenceLabel.Proprietary)
                    {
                        foreach (MessageDefinitionModel messageDef in ownerSensorInterface.MessageDefinitions)
                        {
                            int? existingDefRefModelId = (messageDef as NmeaMessageDefModel)?.SentenceLabel?.SelectedRefModel?.ID;
                            // With a new message labelled with ref ID 5 and an existing definition
                            // also at ID 5, the add is refused. Definitions that are not NMEA give
                            // a null ID and never match.
                            if (existingDefRefModelId.HasValue && existingDefRefModelId.Value == sentenceLabelRefId)
                            {
                                String sentence = ReferenceModel.Instance.SentenceLabels[sentenceLabelRefId.Value].Name;
                                return Json(new
                                {
                                    Success = false,
                                    alreadyExists = true,
                                    error = "Sensor Interface already has a " + sentence + " message.  Cannot add another."
                                }, JsonRequestBehavior.AllowGet);
                            }
                        }
                    }

                    // Positions arrive comma-separated, so "1,3,4" becomes [1, 3, 4]. An empty value
                    // (no fields to pick) counts as none given. A blank or non-numeric entry makes
                    // int.Parse throw, and the catch below turns that into an error response.
                    string[] indexes = string.IsNullOrEmpty(nmeaFieldPositions) ? null : nmeaFieldPositions.Split(',');
                    if (indexes != null)
                    {
                        nmeaDataFieldPosToAdd = Array.ConvertAll(indexes, item => int.Parse(item));
                    }
                }

                // isCopy is false here, so an NMEA definition takes performAdd's template path
                // rather than being wired up like a copy.
                Guid addedConfigModelID = performAdd(configModel, ownerID, false, nmeaDataFieldPosToAdd);

                return Json(new
                {
                    Success = true,
                    addedConfigModelID = addedConfigModelID,
                }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception e)
            {
                // The log line names the model's type, name and ID, so a failed add can be traced
                // to the posted model.
                _logger.Error(e, "Error adding new {0} {1} ({2}) to the in-memory Working Configuration.", configModel.ConfigModelType, configModel.Name, configModel.ID);
                return Json(new
                {
                    Success = false,
                    error = "An error was encountered:  " + e.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Adds a model in the Added state to the working configuration and returns the ID of the
        /// working model it produces. New NMEA message definitions are built by the repository from
        /// the sentence label. Other models are wired up, installed, ordered and attached to the
        /// tree.
        /// </summary>
        private Guid performAdd(ConfigModel configModel, Guid? ownerID, bool isCopy, int[] nmeaDataFieldPosToAdd = null)
        {
            // Precondition: only models in the Added state may come here. Any other state throws,
            // and the calling action turns that into an error response.
            if (configModel.State != CallarelModelState.Added)
            {
                throw new ApplicationException("Add is to be called for Added models, not " + configModel.State.ToString() + " models.");
            }

            if (configModel is NmeaMessageDefModel
                && !isCopy)
            {
                // The sentence label's reference ID gives its name, and the repository uses that
                // name with the owner interface and the chosen field positions to build the
                // message definition and its fields.
                int sentenceLabelRefID = (configModel as NmeaMessageDefModel).SentenceLabel.SelectedRefModel.ID;
                var nmeaMessageDef = _configRepository.AddNmeaMessageDef(ReferenceModel.Instance.SentenceLabels[sentenceLabelRefID].Name,
                                                                            (configModel as NmeaMessageDefModel).DisplayName,
                                                                            (SensorInterfaceModel)((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration)
                                                                                .ConfigModels[ownerID.Value],
                                                                                nmeaDataFieldPosToAdd);
                nmeaMessageDef.State = CallarelModelState.Modified;
                // The new definition's ID goes into ExpandedNodes, so its tree node shows
                // expanded.
                _configRepository.ExpandedNodes.Add(nmeaMessageDef.ID);
                // Each generated field is marked Modified and checked against existing display
                // names, because its names come from the template rather than from the user.
                foreach (DataFieldDefinitionModel dataFieldDef in nmeaMessageDef.DataFieldDefinitions)
                {
                    dataFieldDef.State = CallarelModelState.Modified;
                    handleDisplayNameConflicts(dataFieldDef);
                }
                // The NMEA path returns here once state is serialized and skips the wiring,
                // ordering and tree placement below.
                _configRepository.SerializeState();

                return nmeaMessageDef.ID;
            }

            /* manually wire add from incoming model so that only the app supplies IDs, state, ships etc. */
            int shipID = _appSettingsRepository.GetCurrentShipID();
            // The ship is taken from app settings, never from the posted form.
            configModel.Ship = ReferenceModel.Instance.Ships[shipID];
            ConfigModel workingConfigModel = null;
            // wireUpIncomingModel gives back the working model that replaces the posted one.
            // Everything after this step acts on workingConfigModel.
            wireUpIncomingModel(configModel, ownerID, out workingConfigModel);

            // Installable models other than physical devices that are added under an owner are
            // recorded as installed on that owner.
            if (workingConfigModel is IInstallableConfigModel
                && !(workingConfigModel is PhysicalDeviceModel)
                && ownerID.HasValue)
            {
                IInstallableConfigModel ownerModel = (IInstallableConfigModel)((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[ownerID.Value];
                if (ownerModel != null)
                {
                    // One timestamp is used both as the removal date of the old installation and
                    // as the start of the new one, so the two records meet exactly.
                    DateTime now = DateTime.Now;
                    // Any installation currently on the owner is closed and saved through the
                    // repository before the new installation is added.
                    DeviceInstallationModel currentInstallation = getCurrentInstallation(ownerModel);
                    if (currentInstallation != null)
                    {
                        currentInstallation.RemovalDate = now;
                        _configRepository.EditDeviceInstallation(currentInstallation);
                    }

                    addNewInstallation((IInstallableConfigModel)workingConfigModel, ownerModel, now);
                }
            }

            // Real sensor interfaces get a display order. Derived interfaces are excluded here and
            // keep whatever order they already have.
            if (workingConfigModel is SensorInterfaceModel
                && !(workingConfigModel is DerivedInterfaceModel))
            {
                if (workingConfigModel is IInstallableConfigModel
                    && (workingConfigModel as IInstallableConfigModel).CurrentlyInstalledModel != null)
                {
                    //if the interface is known to be installed and has associations with a physical device, it needs the correct order
                    var adjacentDuplicateOrderedDevices = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).TopLevelModels
                        .Where(m => m is SensorInterfaceModel
                                    && m is IInstallableConfigModel
                                    && (m as IInstallableConfigModel).CurrentlyInstalledModel != null
                                    && ((PhysicalDeviceModel)(m as IInstallableConfigModel).CurrentlyInstalledModel).Type.SelectedRefModel.ID
                                        == ((PhysicalDeviceModel)(workingConfigModel as IInstallableConfigModel)
                                                        .CurrentlyInstalledModel).Type.SelectedRefModel.ID
                              )
                        .Count();

                    (workingConfigModel as SensorInterfaceModel).DisplayOrder = (short)(adjacentDuplicateOrderedDevices +1);
                }
                else
                {
                    //if its new and not already assigned an installed model, it needs to be added with display order equal to the number of remaining devices
                    var deviceCount = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).TopLevelModels
                        .Where(m => m is SensorInterfaceModel
                                    && !(m is DerivedInterfaceModel)
                                    && (!(m is IInstallableConfigModel)
                                        || (m as IInstallableConfigModel).CurrentlyInstalledModel == null))
                        .Count();

                    (workingConfigModel as SensorInterfaceModel).DisplayOrder = (short)(deviceCount +1);
                }
            }

            // Sensor interfaces, and any model posted without an owner (as a paste to the root can
            // be), go to the top level. Everything else becomes a child of its owner.
            CollectionUtilities configCollectionUtilities = new CollectionUtilities(_configRepository, null);
            if (configModel is SensorInterfaceModel
                || !ownerID.HasValue)   //this may be a copy operation.
            {
                configCollectionUtilities.AddTopLevelConfigModel(workingConfigModel);
            }
            else
            {
                configCollectionUtilities.AddChildConfigModel(workingConfigModel, ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[ownerID.Value]);
            }

            // The working model is marked Modified once it is attached to the tree.
            workingConfigModel.State = CallarelModelState.Modified;

            // A new derived interface automatically gets a derived message definition, which is
            // expanded in the tree. Copies skip this step.
            if (workingConfigModel is DerivedInterfaceModel
                && !isCopy)
            {
                DerivedMessageDefModel derivedMessageDef = _configRepository.AddDerivedMessageDef((workingConfigModel as DerivedInterfaceModel));

                derivedMessageDef.State = CallarelModelState.Modified;
                _configRepository.ExpandedNodes.Add(derivedMessageDef.ID);
            }
            _configRepository.SerializeState();

            // The returned ID is the working model's ID, which the client uses to select the new
            // node.
            return workingConfigModel.ID;
        }

        /// <summary>
        /// Builds the field-selection partial for an NMEA sentence from its XML template. Every
        /// template field starts out included, with its position, name, category and units.
        /// </summary>
        public ActionResult GetNmeaMessageFieldSelector(string sentenceLabel)
        {
            try
            {
              
                ConfigModelTemplateModel template = _configRepository.GetConfigModelTemplate(sentenceLabel);
                if (template == null)
                {
                    // If there is no template for the label, success JSON is returned with no
                    // view, and the client has no field list to show.
                    return Json(new { success = true }, JsonRequestBehavior.AllowGet);
                }
                NmeaMessageTemplateViewModel messageEdit = new NmeaMessageTemplateViewModel();
                messageEdit.SentenceLabel = sentenceLabel;
                // A missing description element causes a NullReferenceException, and the catch
                // below reports it as a JSON error.
                messageEdit.Description = template.TemplateXml.Element("message_definition").Element("description").Value;
                List<NmeaDataFieldViewModel> messageDataFields = new List<NmeaDataFieldViewModel>();
                foreach (XElement dataFieldXml in template.TemplateXml.Element("message_definition").Elements("data_field_definition"))
                {
                    messageDataFields.Add(new NmeaDataFieldViewModel
                    {
                        IncludeInMessageDef = true,
                        DataFieldPosition = int.Parse(dataFieldXml.Element("data_field_position").Value),
                        DisplayName = dataFieldXml.Element("display_name").Value,
                        Category = dataFieldXml.Element("data_field_category").Value,
                        Units = dataFieldXml.Element("units").Value
                    });
                }

                messageEdit.DataFields = messageDataFields;

                // The selected positions from this view come back to Add as the comma-separated
                // nmeaFieldPositions value.
                return PartialView("_SelectNmeaDataFields", messageEdit);
            }

            catch (Exception e)
            {
                _logger.Error(e, "Error getting data for NMEA field selection for NMEA sentence " + sentenceLabel + ".");
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Pastes a copy of an existing working model. If the destination is a config model, that
        /// model becomes the owner. Otherwise the copy is added with no owner.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult PasteCopiedConfigModel(Guid copiedNodeID, Guid destNodeID, bool destNodeIsConfigModel)
        {
            try
            {
                Guid? destOwnerID = null;
                if (destNodeIsConfigModel)
                {
                    destOwnerID = destNodeID;
                }
               
                // GetCopy runs on the working model found under copiedNodeID, and the copy is what
                // gets added, so the source node is left as it was.
                ConfigModel copiedModel = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[copiedNodeID].GetCopy();
                Guid addedModelId = addPastedConfigModel(copiedModel, destOwnerID);

                // State is serialized once after the paste completes.
                _configRepository.SerializeState();

                // The client gets the new model's ID so it can locate the pasted node.
                return Json(new { addedConfigModelID = addedModelId }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {

                _logger.Error(e, "Error pasting a copied config model node.  Copied Node ID: {0}, Destination Node ID {1}.",
                    copiedNodeID, destNodeID);
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Deletes a model and its children from the working configuration. The response lists the
        /// IDs of models related to it by calculation dependency so the client can refresh them.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Delete(Guid configModelID)
        {

            try
            {
                ConfigModel configModel = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[configModelID];
                //use this later to update derivation relationships on the client with a return value
                HashSet<Guid> relatedModelIDs = new HashSet<Guid>();
                //set the state to Deleted on this model and any children, and remove the model 
                //and all children from the .ConfigModels collection, cleaning up stored derived relationships to them
                //as well, if any.
                //Order matters, this must happen before the model(s) are removed from the collections because their descendants
                //need to be accessible in the collection to delete relationships 
                if (configModel.Relationships.Select(r => r.Type).Contains(RelationshipType.CalculationDependency))
                {
                    // Only the first CalculationDependency relationship is recorded.
                    // deleteConfigModelAndChildren gets the set by ref and can add more IDs.
                    relatedModelIDs.Add(configModel.Relationships.First(r => r.Type == RelationshipType.CalculationDependency).RelatedConfigModel.ID);
                }

                deleteConfigModelAndChildren(configModel, ref relatedModelIDs);
                
                _configRepository.SerializeState();
                // The set of IDs goes back to the client as JSON; it can be empty.
                return Json(new { relatedModelIDs = relatedModelIDs }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {

                _logger.Error(e, "Error deleting ConfigModel {0} from the in-memory Working Configuration.", configModelID);
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }

        }
        
        /// <summary>
        /// Returns a new CalculationParameterModel as JSON for the grid request, exactly as its
        /// constructor produced it.
        /// </summary>
        [HttpPost]
        public JsonResult GetCalculationParameter([DataSourceRequest]DataSourceRequest request)
        {
            CalculationParameterModel calcParam = new CalculationParameterModel();
            return Json(new { calcParam = calcParam }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Applies a posted edit to an existing working model and re-renders its edit partial.
        /// Added and Deleted models are refused with an error. Models not found in the working
        /// configuration are acknowledged without any change.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CacheChanges([ConfigModelBinder("ConfigModelType")] ConfigModel configModel)
        {
            try
            {
                if (configModel == null)
                {
                    // If nothing was bound, the action returns a null result, so the response has
                    // no content.
                    return null;
                }

                if (configModel.State == CallarelModelState.Added)
                {
                    return Json(new
                    {
                        error = "CacheChanges is to be called for modified models, not Added models.",
                        Success = false
                    }, JsonRequestBehavior.AllowGet);
                }

                if (configModel.State == CallarelModelState.Deleted)
                {
                    return Json(new
                    {
                        error = "CacheChanges is to be called for modified models, not Deleted models.",
                        Success = false
                    }, JsonRequestBehavior.AllowGet);
                }

                // Model binding errors are discarded here; the form's validation state comes from
                // fullyValidateModel below instead.
                foreach (var errorState in ModelState.Where(s => s.Value.Errors.Any()))
                {
                    errorState.Value.Errors.Clear();
                }
                // An ID missing from the working configuration returns Success true and changes
                // nothing.
                if (!((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.ContainsKey(configModel.ID))
                {
                    return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
                }
                ConfigModel workingConfigModel = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[configModel.ID];

                // If the posted model's XML matches the working copy, nothing changed. The working
                // model is validated and re-rendered without being wired up or serialized.
                if (configModelXmlMatches(configModel, workingConfigModel))
                {
                    ViewBag.ViewName = getViewName(configModel);
                    fullyValidateModel(workingConfigModel);
                    return getEditConfigModelPartial(workingConfigModel);
                }
                int shipID = _appSettingsRepository.GetCurrentShipID();
                configModel.Ship = ReferenceModel.Instance.Ships[shipID];
                ConfigModel returnConfigModel = null;
                // The owner is passed as null because an edit only replaces an existing model and
                // does not move it in the tree.
                wireUpIncomingModel(configModel, null, out returnConfigModel);

                fullyValidateModel(returnConfigModel);

                // Only Modified models are written back and serialized. Models in any other state
                // are validated and rendered but not stored.
                if (configModel.State == CallarelModelState.Modified)
                {
                    _configRepository.EditWorkingConfigModel(returnConfigModel);
                    _configRepository.SerializeState();
                }
                // If wiring gave no working model, the posted model is rendered instead.
                return getEditConfigModelPartial(returnConfigModel ?? configModel);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error saving changes for {0} {1} ({2}) to the in-memory Working Configuration.", configModel.ConfigModelType, configModel.Name, configModel.ID);
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }


        }

        /// <summary>
        /// Returns the current ModelState errors as a Kendo data source result. The bound param is
        /// used only to fill ModelState.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult GoToBase([DataSourceRequest] DataSourceRequest request, CalculationParameterModel param)
        {
            return Json(ModelState.ToDataSourceResult());
        }

        /// <summary>
        /// Collects the distinct derived base references held under a model, at any level from
        /// interface to field. Any other model type gives an empty list.
        /// </summary>
        public JsonResult GetOwnedDerivedBaseReferences(Guid ownerID)
        {
            try
            {
                List<string> derivedBaseRefs = new List<string>();

                ConfigModel ownerConfigModel = _configRepository.GetWorkingConfigModel(ownerID);
                
                // This check has to come before the SensorInterfaceModel branch, because a derived
                // interface also matches that type test.
                if (ownerConfigModel is DerivedInterfaceModel)
                {
                    //All DataFieldDefinitionModels for the calculation result DDRs contain
                    //these entries.  This collection is expected to contain at most 
                    //1 entry per CalculationParameter, and more than one calculation 
                    //will have many of the same equations, so make this a distinct list.
                    derivedBaseRefs = ((DerivedInterfaceModel)ownerConfigModel).MessageDefinitions.Cast<DerivedMessageDefModel>().ToList()
                                            .SelectMany(md => md.CalcResultDataFieldDefs
                                                .SelectMany(dd => dd.DerivedBaseReferences.Where(br => !br.Key.Equals(md.ID)).ToDictionary(i => i.Key, i => i.Value).Values))
                                                .Distinct().ToList();
                }
                else if (ownerConfigModel is SensorInterfaceModel)
                {
                    // At interface level, references keyed by the enclosing message's own ID are
                    // dropped. For a message M, an entry keyed M.ID is skipped and entries keyed
                    // by other IDs are kept.
                    derivedBaseRefs = (ownerConfigModel as SensorInterfaceModel).MessageDefinitions
                                            .SelectMany(md => md.DataFieldDefinitions 
                                                .SelectMany(dd => dd.DerivedBaseReferences.Where(br => !br.Key.Equals(md.ID)).ToDictionary(i => i.Key, i => i.Value).Values))
                                                .Distinct().ToList();
                }
                else if (ownerConfigModel is MessageDefinitionModel)
                {
                    // At message level every reference value is kept with no key filter, and
                    // duplicates across fields are removed.
                    derivedBaseRefs = (ownerConfigModel as MessageDefinitionModel).DataFieldDefinitions
                        .SelectMany(dd => dd.DerivedBaseReferences.Values)
                        .Distinct().ToList();
                }
                else if (ownerConfigModel is DataFieldDefinitionModel)
                {
                    // For a single field, its own reference values are returned with duplicates
                    // removed.
                    derivedBaseRefs = (ownerConfigModel as DataFieldDefinitionModel).DerivedBaseReferences.Values.Distinct().ToList();
                }

                // The list goes back as derivedBaseRefs. It is empty when the owner matches none
                // of the branches.
                return Json(new { derivedBaseRefs = derivedBaseRefs }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting derived base references under ConfigModel {0}.", ownerID);
                return Json(new
                {
                    error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }



    }
}
