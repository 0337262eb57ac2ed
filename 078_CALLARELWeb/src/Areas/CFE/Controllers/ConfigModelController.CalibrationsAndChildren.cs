/*
 * Serves the grid endpoints that list, add, edit and remove dated calibration records on a
 * physical device held in the working device configuration, and holds the helpers that delete,
 * paste and rename config models in that configuration's tree. Calibration actions look up the
 * device in _configRepository.WorkingDeviceConfiguration.ConfigModels by ID, change its
 * PhysicalDeviceCalibrations list, hand the device back through EditWorkingConfigModel and then
 * call SerializeState to persist the working state. Deletes walk owner relationships depth first,
 * so children go before their parents, and they gather into one set the IDs of every model the
 * delete changed. Pasting walks the tree the other way: each model is renamed away from clashes,
 * added, given the extra properties the add does not carry, and then its owned children are pasted
 * under the new ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;

using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.ElroDor;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.DataManager.Client;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel;
using CALLAREL.FileRepository;
using CALLAREL.IdentityModels;
using CALLAREL.SignalR;
using CALLAREL.TemplateConverterManager;
using CALLAREL.TemplateManagerModel;
using NLog;

using CALLAREL.Web.Areas.CFE.Infrastructure;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {


        #region Physical Device Calibrations

        /// <summary>
        /// Grid read action for the calibrations of one device. The id is the device's config model
        /// ID, and it is copied into each row's ParentID so that later create, update and destroy
        /// posts can find the same device again.
        /// </summary>
        public JsonResult EditCalibrations_Read([DataSourceRequest] DataSourceRequest request, Guid id)
        {
            var physicalDeviceModel = _configRepository.WorkingDeviceConfiguration.ConfigModels;

            // Any model that is not a physical device has no calibrations, so the grid gets an
            // empty object instead of a data source result.
            if (physicalDeviceModel[id] is PhysicalDeviceModel == false) // Are we working with a physical device?
            {
                // AllowGet is needed because this action answers GET requests, and MVC refuses to
                // return JSON to a GET without it.
                return Json(new { }, JsonRequestBehavior.AllowGet); 
            }
            // Map to view model
            var result = ((PhysicalDeviceModel)physicalDeviceModel[id]).PhysicalDeviceCalibrations.Select(t => t).OrderByDescending(t => t.CalibrationDate).ToList()
                .Select(c => new DeviceCalibrationViewModel()
                                 {
                                        DeviceCalibrationID = c.DeviceCalibrationID,
                                         CalibrationDate = c.CalibrationDate,
                                         CalibrationFile = c.CalibrationFile != null
                                                               ? new CalibrationFileViewModel
                                                                     {
                                                                         CallarelFileID = c.CalibrationFile.CallarelFileID,
                                                                         FileName = c.CalibrationFile.FileName,
                                                                         FileSize = c.CalibrationFile.FileSize,
                                                                         Sha1Hash = c.CalibrationFile.Sha1Hash,
                                                                         FileStore = c.CalibrationFile.FileStore,
                                                                         IsImageOnly = false,
                                                                         OwnerIsConfigModel = true,
                                                                         OwnerID = c.DeviceCalibrationID,
                                                                         OwnerFileProperty = FileProperty.CalibrationFile
                                                                     }
                                                               : new CalibrationFileViewModel
                                                                     {
                                                                         FileStore = CallarelFileStore.Local,
                                                                         IsImageOnly = false,
                                                                         OwnerIsConfigModel = true,
                                                                         OwnerID = c.DeviceCalibrationID,
                                                                         OwnerFileProperty = FileProperty.CalibrationFile
                                                                     },
                                         Notes = c.Notes, 
                                         ParentID = id
                                 });

            // Rows are first sorted newest calibration date first. ToDataSourceResult then applies
            // the paging, sorting and filtering the grid sent in the request, so a sort chosen in
            // the grid replaces that default order.
            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Adds a new calibration to the device named by calibration.ParentID. The posted view
        /// model is echoed back so that the grid picks up the ID assigned here.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditCalibrations_Create([DataSourceRequest] DataSourceRequest request, DeviceCalibrationViewModel calibration)
        {
            // The grid posts new rows with an empty ID, so one is generated here. It must be set
            // before the next line, which links the file to this ID.
            if (calibration.DeviceCalibrationID == Guid.Empty)
                calibration.DeviceCalibrationID = Guid.NewGuid();

            // The file view model records the calibration as its owner, so later file actions can
            // find which calibration the file belongs to.
            calibration.CalibrationFile.OwnerID = calibration.DeviceCalibrationID;
            var physicalDeviceModel = (PhysicalDeviceModel) _configRepository.WorkingDeviceConfiguration.ConfigModels[calibration.ParentID];

            // The calibration is only added when model binding and validation passed. The errors
            // in ModelState are returned to the grid through ToDataSourceResult either way.
            if (ModelState.IsValid)
            {
                    
                    
                PhysicalDeviceCalibrationModel calibrationModel = new PhysicalDeviceCalibrationModel
                                                                      {
                                                                          DeviceCalibrationID = calibration.DeviceCalibrationID,
                                                                          CalibrationDate =
                                                                              calibration.CalibrationDate,
                                                                          Notes = calibration.Notes
                                                                      };

                // A missing or empty file leaves CalibrationFile unset on the new calibration,
                // which the read action later shows as a placeholder file row.
                if (calibration.CalibrationFile != null && !calibration.CalibrationFile.IsEmpty)
                {
                    // Pools the File
                    if (_configRepository.WorkingDeviceConfiguration.CallarelFileModels.ContainsKey(calibration.CalibrationFile.CallarelFileID))
                    {
                        // Reuses the file model already held in the configuration's file pool,
                        // keyed by CallarelFileID, so several calibrations that name the same file
                        // refer to one entry.
                        calibrationModel.CalibrationFile = _configRepository.WorkingDeviceConfiguration.CallarelFileModels[calibration.CalibrationFile.CallarelFileID];
                    }
                    else
                    {
                        // The file is not yet in the pool, so a model is built from the posted
                        // name, size and SHA-1 hash.
                        calibrationModel.CalibrationFile = new CallarelFileModel
                                                               {
                                                                   CallarelFileID = calibration.CalibrationFile.CallarelFileID,
                                                                   FileName = calibration.CalibrationFile.FileName,
                                                                   FileSize = calibration.CalibrationFile.FileSize,
                                                                   Sha1Hash = calibration.CalibrationFile.Sha1Hash
                                                               };
                    }                  
                }

                // A null calibration list is treated as empty. The list is copied, the new entry
                // appended and the result assigned back, so the device gets a new collection
                // rather than being changed in place.
                var calibrations = (physicalDeviceModel.PhysicalDeviceCalibrations?.ToList() ??
                                    new List<PhysicalDeviceCalibrationModel>());
                calibrations.Add(calibrationModel);
                physicalDeviceModel.PhysicalDeviceCalibrations = calibrations;

                // The changed device is handed back to the repository so the working configuration
                // records the edit.
                _configRepository.EditWorkingConfigModel(physicalDeviceModel);
            }
            // SerializeState runs whether or not validation passed, so the current working state
            // is persisted after every create post.
            _configRepository.SerializeState();

            return Json(new[] { calibration }.ToDataSourceResult(request, ModelState));
        }
      

        /// <summary>
        /// Updates only the date and notes of an existing calibration. The attached file is not
        /// changed by this action.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditCalibrations_Update([DataSourceRequest] DataSourceRequest request, DeviceCalibrationViewModel calibration)
        {
            var physicalDeviceModel = (PhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[calibration.ParentID];

            if (ModelState.IsValid)
            {
                // First throws InvalidOperationException when no calibration on the device has the
                // posted ID, so the ID must come from a row this device already has.
                var calibrationModel = physicalDeviceModel.PhysicalDeviceCalibrations.First(t => t.DeviceCalibrationID == calibration.DeviceCalibrationID);
                calibrationModel.CalibrationDate = calibration.CalibrationDate;
                calibrationModel.Notes = calibration.Notes;
                // The calibration object is edited in place inside the device's collection, and
                // the device is then handed back so the repository records the change.
                _configRepository.EditWorkingConfigModel(physicalDeviceModel);
            } 
            _configRepository.SerializeState();
            return Json(new[] { calibration }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Removes one calibration from its device. Unlike create and update, this runs without
        /// checking ModelState.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditCalibrations_Destroy([DataSourceRequest] DataSourceRequest request, DeviceCalibrationViewModel calibration)
        {
            var physicalDeviceModel = (PhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[calibration.ParentID];

                // First throws when the ID is not on the device. The lookup must finish before the
                // copy below, because the object it finds is what Remove matches against.
                var calibrationModel = physicalDeviceModel.PhysicalDeviceCalibrations.First(t => t.DeviceCalibrationID == calibration.DeviceCalibrationID);
                // The list is copied, the entry removed from the copy and the copy assigned back,
                // the same replace pattern the create action uses.
                var calibrations = physicalDeviceModel.PhysicalDeviceCalibrations.ToList();
                calibrations.Remove(calibrationModel);
                physicalDeviceModel.PhysicalDeviceCalibrations = calibrations;

                _configRepository.EditWorkingConfigModel(physicalDeviceModel);
            _configRepository.SerializeState();

            // An empty object is enough, as the grid only needs to know that the delete post
            // succeeded.
            return Json(new { });
        }

        /// <summary>
        /// Returns the date, file and notes of the newest calibration for a device, chosen by the
        /// latest CalibrationDate. An empty object means the model is not a physical device or has
        /// no calibrations.
        /// </summary>
        public JsonResult GetLatestCalibration(Guid physicalDeviceID)
        {
            try
            {
                var physicalDeviceModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[physicalDeviceID];

                if (physicalDeviceModel is PhysicalDeviceModel == false)
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                // Sorting by date descending and taking the first item gives the newest
                // calibration, or null when the list is empty.
                PhysicalDeviceCalibrationModel latestCalibration = ((physicalDeviceModel as PhysicalDeviceModel).PhysicalDeviceCalibrations.OrderByDescending(t => t.CalibrationDate).FirstOrDefault());
                if (latestCalibration == null)
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }
                // Determine and set the calibration status
                string calibrationDateString = latestCalibration.CalibrationDate.ToString("u", CultureInfo.CurrentCulture);

                // Built with the same owner fields as the read action, so the client can treat
                // this file like a grid row's file. With no file, the result carries null rather
                // than a placeholder.
                var latestCalibrationFile = latestCalibration.CalibrationFile != null ? new CalibrationFileViewModel
                {
                    CallarelFileID = latestCalibration.CalibrationFile.CallarelFileID,
                    FileName = latestCalibration.CalibrationFile.FileName,
                    FileSize = latestCalibration.CalibrationFile.FileSize,
                    Sha1Hash = latestCalibration.CalibrationFile.Sha1Hash,
                    FileStore = latestCalibration.CalibrationFile.FileStore,
                    IsImageOnly = false,
                    OwnerIsConfigModel = true,
                    OwnerID = latestCalibration.DeviceCalibrationID,
                    OwnerFileProperty = FileProperty.CalibrationFile
                } : null;

                // Notes is taken from the calibration, so it appears in the JSON under the
                // property name Notes.
                return Json(new { CalibrationDate = calibrationDateString, CalibrationFile = latestCalibrationFile, latestCalibration.Notes }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or mapping is logged with the device ID and sent back
                // as an error object with Success set to false, rather than thrown to the client.
                _logger.Error(ex, "Error getting the latest calibration for Physical Device {0}.", physicalDeviceID);
                return Json(new { Error = "An error was encountered:  " + ex.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }
        #endregion
        #region Children

        /// <summary>
        /// Recursively deletes the specified config model and all of its children.
        /// </summary>
        /// <param name="configModel"></param>
        /// <param name="modified"></param>
        private void deleteConfigModelAndChildren(ConfigModel configModel, ref HashSet<Guid> modified)
        {
            // Start by deleting all children and add all ID's of modified parents to the set
            List<RelationshipModel> children = configModel.Relationships.Where(r => r.Type == RelationshipType.Owner).ToList();
            // Owned children are visited from last to first, and each is deleted with all of its
            // own children before this model is deleted. The child list is a copy, so deletions
            // made during the loop do not change what is iterated.
            for (int i = children.Count - 1; i >= 0; i--)
                deleteConfigModelAndChildren(children[i].RelatedConfigModel, ref modified);

            // Delete this config model last
            modified.AddRange(deleteConfigModel(configModel));
        }

        /// <summary>
        /// Top level delete function. Handles reference counts or installations.
        /// </summary>
        /// <param name="configModel">The config model to delete.</param>
        /// <returns>All objects modified in the course of deleting this object.</returns>
        private HashSet<Guid> deleteConfigModel(ConfigModel configModel)
        {
            // Holds the set returned by the collection delete call, which the steps below then add
            // to.
            HashSet<Guid> modified = null;

            // Handle top level items
            if (!configModel.Relationships.Select(r => r.Type).Contains(RelationshipType.OwnedBy))
            {
                // A model with no OwnedBy relationship is top level, so it is removed through the
                // top-level delete path.
                CollectionUtilities configModelCollection = new CollectionUtilities(_configRepository); // Used to delete
                modified = configModelCollection.DeleteTopLevelConfigModel(configModel);

                // Installable models also lose their installation history, and the model on the
                // other side of each installation is recorded as modified.
                if (configModel is IInstallableConfigModel)
                {
                    // The history is copied to a list first, so the deletes inside the loop do not
                    // change the sequence being walked.
                    List<DeviceInstallationModel> installations = ((IInstallableConfigModel)configModel).InstallationHistory.ToList();
                    for (int i = 0; i < installations.Count(); i++)
                    {
                        // For a sensor interface the other side of an installation is its physical
                        // device, and for any other installable model it is the sensor interface.
                        // The ID is read before the installation is deleted.
                        Guid parentID = configModel is SensorInterfaceModel ? installations[i].PhysicalDevice.ID : installations[i].SensorInterface.ID;
                        // We are relying on the collection being kept in order to look up the parent
                        _configRepository.DeleteDeviceInstallation(installations[i]);
                        // Adding to a HashSet ignores duplicates, so a parent that appears in
                        // several installations is recorded once.
                        modified.Add(parentID);
                    }
                }

            }
            // Handle second level items with references
            else
            {
                // A model with an OwnedBy relationship is a child, so it is removed from its first
                // owner found by the First call below.
                CollectionUtilities configModelCollection = new CollectionUtilities(_configRepository);
                RelationshipModel parentRelationship = configModel.Relationships.First(r => r.Type == RelationshipType.OwnedBy);
                // First throws if no OwnedBy relationship exists, but this branch is only reached
                // when one does.
                modified = configModelCollection.DeleteChildConfigModel(configModel, parentRelationship.RelatedConfigModel);

                // Handle Data Field Definition Model references - Any Derived Message Definitions Referencing this Config model as a base need the reference cleared
                if (configModel is DataFieldDefinitionModel)
                {
                    // Keys are the IDs of the derived message definitions that use this field as a
                    // base. Each of those definitions counts as modified.
                    Dictionary<Guid, string> baseReferences = ((DataFieldDefinitionModel)configModel).DerivedBaseReferences;
                    modified.AddRange(baseReferences.Keys);

                    foreach (KeyValuePair<Guid, string> reference in baseReferences)
                    {
                        // The as cast yields null for any key that is no longer a derived message
                        // definition in the working configuration, and those keys are skipped.
                        DerivedMessageDefModel derivedMessageDefinition = _configRepository.GetWorkingConfigModel(reference.Key) as DerivedMessageDefModel;
                        if (derivedMessageDefinition != null)
                        {
                            foreach (CalculationParameterModel param in derivedMessageDefinition.CalculationParameters)
                            {
                                // Only the parameters whose base is the field being deleted are
                                // reset, so the definition keeps its other bases.
                                if (param.ParameterBaseDataFieldDefId == configModel.ID)
                                {
                                    // The ID, the object reference and the display text are
                                    // cleared together, so the parameter shows the "Select..."
                                    // prompt and points at nothing.
                                    param.ParameterBaseDataFieldDefId = Guid.Empty;
                                    param.ParameterBaseDataFieldDef = null;
                                    param.BaseFieldDisplayName = "Select...";
                                }
                            }
                        }
                    }
                }
            }
            // The set may include IDs from the collection delete, from the installation parents
            // and from the derived definitions, depending on the branch taken.
            return modified;
        }

        /// <summary>
        /// Recursively adds a pasted config model and all children.
        /// </summary>
        /// <remarks>Used to add copied or cut and pasted config models to the tree.</remarks>
        /// <param name="configModel">The config model to be added.</param>
        /// <param name="target">The model under which to add the pasted config model, or null if under the root layer.</param>
        /// <returns></returns>
        private Guid addPastedConfigModel(ConfigModel configModel, Guid? target)
        {
            // Always handle naming conflicts
            handleDisplayNameConflicts(configModel);
            // Marking the model Added before performAdd is how the ID gets generated, per the
            // comment beside it, so the new copy does not reuse the source model's ID.
            configModel.State = CallarelModelState.Added; // Make sure the ID gets generated
            // The returned ID is the one the model was stored under. It becomes the target for the
            // children pasted below, so they attach to the new copy.
            Guid parentID = performAdd(configModel, target, true);

            // A returned Guid.Empty is passed on as is, and setAdditionalCopiedProperties then
            // skips the copy step.
            Guid addedConfigModelID = parentID;
            // Make sure we have the right ID
            addedConfigModelID = parentID; // parentID is what we used, possibly a regenerated ID

            // Need to keep track of additional copied properties
            setAdditionalCopiedProperties(configModel, addedConfigModelID);

            // Owned children are pasted after their parent exists, in the order the relationships
            // are listed, each under the parent's new ID.
            foreach (RelationshipModel relationship in configModel.Relationships.Where(r => r.Type == RelationshipType.Owner))
                addPastedConfigModel(relationship.RelatedConfigModel, addedConfigModelID);

            return addedConfigModelID;
        }

        /// <summary>
        /// Sets copied properties on an added config model.
        /// </summary>
        /// <param name="sourceConfigModel">The source config model from which we are copying the properties (the original)</param>
        /// <param name="addedConfigModelID">The destination config model ID.</param>
        private void setAdditionalCopiedProperties(ConfigModel sourceConfigModel, Guid addedConfigModelID)
        {
            // Guid.Empty means no model was added, so there is nothing to copy onto.
            if (addedConfigModelID == Guid.Empty)
                return;

            // Grab the copy
            ConfigModel addedConfigModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[addedConfigModelID];

            // Additional copied properties
            if (addedConfigModel is NmeaMessageDefModel)
                ((NmeaMessageDefModel)addedConfigModel).LabelExtenders = ((NmeaMessageDefModel)sourceConfigModel).LabelExtenders;
            // Each cast of the source assumes it has the same type as the added model. A source of
            // another type would make the cast throw.
            if (addedConfigModel is DelimitedDataFieldDefModel)
                ((DelimitedDataFieldDefModel)addedConfigModel).DelimitedDataFieldCodeTranslations = ((DelimitedDataFieldDefModel)sourceConfigModel).DelimitedDataFieldCodeTranslations;
            if (addedConfigModel is DeviceImageModel)
                ((DeviceImageModel)addedConfigModel).File = ((DeviceImageModel)sourceConfigModel).File;
        }

        #region Utilities

        /// <summary>
        /// Handles naming conflicts from copy / paste and clone functions.
        /// </summary>
        /// <param name="model">The config model to be added.</param>
        private void handleDisplayNameConflicts(ConfigModel model)
        {
            // The casts pick the typed overload at compile time. Without them, the call would
            // resolve back to this ConfigModel overload and recurse without end. Any other model
            // type keeps its name unchanged.
            if (model is SensorInterfaceModel)                          // Changes should not be necessary if implemented correctly
                handleDisplayNameConflicts((SensorInterfaceModel)model);
            else if (model is MessageDefinitionModel)
                handleDisplayNameConflicts((MessageDefinitionModel)model);
            else if (model is DataFieldDefinitionModel)
                handleDisplayNameConflicts((DataFieldDefinitionModel)model);
            else if (model is PhysicalDeviceModel)
                handleDisplayNameConflicts((PhysicalDeviceModel)model);
            else if (model is DeviceImageModel)
                handleDisplayNameConflicts((DeviceImageModel)model);
        }

        /// <summary>
        /// Increments the model name in case of multiple collisions.
        /// </summary>
        /// <param name="model"></param>
        private void handleDisplayNameConflicts(SensorInterfaceModel model)
        {
            // A null name cannot clash and cannot be incremented, so it is left as it is.
            if (model.DisplayName == null)
                return;

            // Compares against sensor interfaces only, using exact, case-sensitive string
            // equality, and skips the model itself by ID. Each pass bumps the counter: if "Probe"
            // and "Probe(2)" both exist, "Probe" becomes "Probe(2)" and then "Probe(3)".
            while (
                _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(
                    m => m is SensorInterfaceModel &&
                        ((SensorInterfaceModel)m).DisplayName == model.DisplayName &&
                        m.ID != model.ID))
                model.DisplayName = incrementName(model.DisplayName);
        }

        /// <summary>
        /// Increments the model name in case of multiple collisions.
        /// </summary>
        /// <param name="model"></param>
        private void handleDisplayNameConflicts(MessageDefinitionModel model)
        {
            // Same loop as the sensor interface overload, but a clash is counted only against
            // other message definitions.
            if (model.DisplayName == null)
                return;

            while (
                _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(
                    m => m is MessageDefinitionModel &&
                        ((MessageDefinitionModel)m).DisplayName == model.DisplayName &&
                        m.ID != model.ID))
                model.DisplayName = incrementName(model.DisplayName);
        }

        /// <summary>
        /// Increments the model name in case of multiple collisions.
        /// </summary>
        /// <param name="model"></param>
        private void handleDisplayNameConflicts(DataFieldDefinitionModel model)
        {
            // Same loop, but a clash is counted only against other data field definitions, so a
            // message definition may share the name.
            if (model.DisplayName == null)
                return;

            while (
                _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(
                    m => m is DataFieldDefinitionModel &&
                        ((DataFieldDefinitionModel)m).DisplayName == model.DisplayName &&
                        m.ID != model.ID))
                model.DisplayName = incrementName(model.DisplayName);
        }

        /// <summary>
        /// Increments the model name in case of multiple collisions.
        /// </summary>
        /// <param name="model"></param>
        private void handleDisplayNameConflicts(PhysicalDeviceModel model)
        {
            // Same loop, but a clash is counted only against other physical devices.
            if (model.DisplayName == null)
                return;

            while (
                _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(
                    m => m is PhysicalDeviceModel &&
                        ((PhysicalDeviceModel)m).DisplayName == model.DisplayName &&
                        m.ID != model.ID))
                model.DisplayName = incrementName(model.DisplayName);
        }

        /// <summary>
        /// Increments the model name in case of multiple collisions.
        /// </summary>
        /// <param name="model"></param>
        private void handleDisplayNameConflicts(DeviceImageModel model)
        {
            // Same loop, but a clash is counted only against other device images.
            if (model.DisplayName == null)
                return;

            while (
                _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(
                    m => m is DeviceImageModel &&
                        ((DeviceImageModel)m).DisplayName == model.DisplayName &&
                        m.ID != model.ID))
                model.DisplayName = incrementName(model.DisplayName);
        }

        /// <summary>
        /// Given a name, returns the same name with "(n)" appended where n is a
        /// (possibly incremented) counter.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string incrementName(string name)
        {
            // A null name yields null. The display name overloads never reach this case, because
            // they return early on null.
            if (name == null)
                return null;

            int count = 0;

            // Reads the number between the last "(" and the closing ")". For "Probe(3)" the last
            // "(" is at index 5, so the text "3" is parsed and count becomes 3.
            if (name.EndsWith(")") && name.TrimEnd(')').Contains("(") && int.TryParse(name.TrimEnd(')').Substring(name.LastIndexOf("(", StringComparison.CurrentCulture) + 1), out count))
            {
                // Keeps everything before the last "(" and adds the next number, so "Probe(3)"
                // becomes "Probe(4)". The counter is incremented before it is used.
                name = name.Substring(0, name.LastIndexOf("(", StringComparison.CurrentCulture)) + "(" + ++(count) + ")";
            }
            else
            {
                // A name with no number in brackets gets "(2)" added, so "Probe" becomes
                // "Probe(2)", and "Probe(x)" becomes "Probe(x)(2)" because "x" fails to parse.
                name = name + "(2)";
            }
            return name;
        }

        /// <summary>
        /// Performs a full validation on the modified model.
        /// </summary>
        /// <param name="model">The model to validate.</param>
        private void fullyValidateModel(ConfigModel model)
        {
            // For enabled models, do normal validation
            if (model.IsEnabledAllOwners)
                TryValidateModel(model);

            // Always Perform full validation
            _configRepository.ConfigurationValidator.ValidateConfigModel(model, ModelState);
        }
        #endregion
        #endregion
    }
}
