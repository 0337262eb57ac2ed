/*
 * Manages installation records that pair a sensor interface with a physical device in the
 * repository's working device configuration. NewInstallation and EndInstallation are one-click
 * JSON actions: they close the open record on each side and, for a new install, add a fresh
 * record. The EditInstallations_* actions back a Kendo grid that reads, creates, updates and
 * deletes the records of one model, reporting date problems through ModelState. Validation helpers
 * run once for the edited model and once for the other side, and an inverseCheck flag switches the
 * wording to name the other side. Each path that changes records calls SerializeState after its
 * edits.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Microsoft.AspNet.Identity;
using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Both models are looked up by ID and cast to IInstallableConfigModel. An unknown ID or a
        /// non-installable model throws, and the catch below turns that into a failure response.
        /// The steps are: validate the date against each side's latest installation, close any open
        /// records at installationDate, add the new record, then serialize.
        /// </summary>
        public JsonResult NewInstallation(Guid parentModelID, Guid installToID, DateTime installationDate)
        {
            try
            {
                //A new installation should handle relationship modeling and removal dates automatically.
                ConfigModel parentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[parentModelID];
                ConfigModel installedModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[installToID];
                // Both latest installations are fetched before anything changes, so validation and
                // the closing steps below act on the same records.
                DeviceInstallationModel parentModelLatestInst = getLatestInstallation((IInstallableConfigModel)parentModel);
                DeviceInstallationModel installedModelLatestInst = getLatestInstallation((IInstallableConfigModel)installedModel);

                //Verify that the new installation is after the installation history of either model (give priority to the selected model).
                string installedToModelName = "";
                // The name is set only for these two types; otherwise it stays empty. It is used
                // only in the inverse-check message.
                if (installedModel is PhysicalDeviceModel)
                    installedToModelName = (installedModel as PhysicalDeviceModel).DisplayName;
                if (installedModel is SensorInterfaceModel)
                    installedToModelName = (installedModel as SensorInterfaceModel).DisplayName;

                // The first check passes inverseCheck false, so its message carries no model name.
                // The second check passes true and appends " for <name>", giving for example
                // "Installation date is before the previous Installation date for X (…)."
                var errorMessage = validateForBasicNewInstall(installationDate, (IInstallableConfigModel)parentModel, parentModelLatestInst, installedToModelName, false);
                // An empty string means the check passed. The first failure returns before any
                // edit, so nothing is written unless both sides pass.
                if (errorMessage != "")
                    return Json(new { success = false, message = errorMessage }, JsonRequestBehavior.AllowGet);

                errorMessage = validateForBasicNewInstall(installationDate, (IInstallableConfigModel)installedModel, installedModelLatestInst, installedToModelName, true);
                if (errorMessage != "")
                    return Json(new { success = false, message = errorMessage }, JsonRequestBehavior.AllowGet);

                //If both pass, proceed with the new install.
                // End the previous installation, if found.
                if (parentModelLatestInst != null)
                {
                    // Only an open record is ended, and a closed record keeps its own RemovalDate.
                    // Using installationDate as the removal date makes the old record end exactly
                    // where the new one starts.
                    if (!parentModelLatestInst.RemovalDate.HasValue)
                    {
                        parentModelLatestInst.RemovalDate = installationDate;
                        _configRepository.EditDeviceInstallation(parentModelLatestInst);
                    }
                }
                // If both lookups return the same record object, the parent step above has already
                // set RemovalDate, so HasValue is true here and the record is not edited twice.
                if (installedModelLatestInst != null)
                {
                    if (!installedModelLatestInst.RemovalDate.HasValue)
                    {
                        installedModelLatestInst.RemovalDate = installationDate;
                        _configRepository.EditDeviceInstallation(installedModelLatestInst);
                    }
                }

                //add the new installation
                addNewInstallation((IInstallableConfigModel)parentModel, (IInstallableConfigModel)installedModel, installationDate);

                // Persisting happens once, after both closures and the add.
                _configRepository.SerializeState();

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                // The log keeps both IDs and the date. The client tells this failure apart from
                // success by the success flag and gets the exception text as message.
                _logger.Error(e, "Error creating a new installation between models {0} and {1} with installation date {2}.", parentModelID, installToID, installationDate);
                return Json(new { message = "An error was encountered:  " + e.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Ends the parent's latest installation and the latest installation of the model on the
        /// other side of that record, both at uninstallDate.
        /// </summary>
        public JsonResult EndInstallation(Guid parentModelID, DateTime uninstallDate)
        {
            try
            {
                ConfigModel parentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[parentModelID];
                DeviceInstallationModel parentModelLatestInst = getLatestInstallation((IInstallableConfigModel)parentModel);
                DeviceInstallationModel installedModelLatestInst = null;
                if (parentModelLatestInst != null)
                {
                    // For a sensor interface the other side is the record's PhysicalDevice;
                    // otherwise it is its SensorInterface. That side's latest record is looked up
                    // on its own, so it need not be the same record as the parent's.
                    if (parentModel is SensorInterfaceModel)
                        installedModelLatestInst = getLatestInstallation((IInstallableConfigModel)parentModelLatestInst.PhysicalDevice);
                    else
                        installedModelLatestInst = getLatestInstallation((IInstallableConfigModel)parentModelLatestInst.SensorInterface);
                }

                // If found, end the parent model's latest installation.
                if (parentModelLatestInst != null)
                {
                    // Closed records are left alone. If neither side has an open record, the
                    // action still serializes and reports success.
                    if (!parentModelLatestInst.RemovalDate.HasValue)
                    {
                        parentModelLatestInst.RemovalDate = uninstallDate;
                        _configRepository.EditDeviceInstallation(parentModelLatestInst);
                    }
                }

                // Also end the installed-to model's latestinstallation.
                if (installedModelLatestInst != null)
                {
                    if (!installedModelLatestInst.RemovalDate.HasValue)
                    {
                        installedModelLatestInst.RemovalDate = uninstallDate;
                        _configRepository.EditDeviceInstallation(installedModelLatestInst);
                    }
                }

                _configRepository.SerializeState();

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error ending the current installation of model {0} with removal date {1}.", parentModelID, uninstallDate);
                return Json(new { message = "An error was encountered:  " + e.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// The argument order does not matter because getInstWithConfigModels sorts the pair by
        /// type. The record gets a fresh ID and the current user as installer, and no RemovalDate,
        /// so it is open (current).
        /// </summary>
        private void addNewInstallation(IInstallableConfigModel model1, IInstallableConfigModel model2, DateTime installationDate)
        {
            //Create the new installation and assign installed to and installed date.
            DeviceInstallationModel newInst = getInstWithConfigModels((ConfigModel)model1, (ConfigModel)model2);
            newInst.DeviceInstallationID = Guid.NewGuid();
            newInst.InstallationDate = installationDate;
            newInst.Installer = User.Identity.Name;

            _configRepository.AddDeviceInstallation(newInst);
        }

        /// <summary>
        /// Fills ViewData with candidates of the opposite type for the picker. For an unknown ID or
        /// another model type ViewData is left unset, but the partial view is still returned with
        /// id as its model.
        /// </summary>
        public PartialViewResult EditInstallations(Guid id)
        {
            if (_configRepository.WorkingDeviceConfiguration.ConfigModels.ContainsKey(id))
            {
                ConfigModel model = _configRepository.WorkingDeviceConfiguration.ConfigModels[id];
                if (model is SensorInterfaceModel)
                {
                    populatePhysicalDevicesForInst();
                }
                else if (model is PhysicalDeviceModel)
                {
                    populateSensorInterfacesForInst();
                }
            }

            return PartialView("_DeviceInstallation", id);
        }
        /// <summary>
        /// Returns an empty object when the ID is unknown or the model is not installable.
        /// Otherwise it returns the history newest first, shaped for the grid with request-driven
        /// paging, sorting and filtering applied by ToDataSourceResult.
        /// </summary>
        public JsonResult EditInstallations_Read([DataSourceRequest] DataSourceRequest request, Guid id)
        {
            if (!_configRepository.WorkingDeviceConfiguration.ConfigModels.ContainsKey(id))
                return Json(new { }, JsonRequestBehavior.AllowGet);
            ConfigModel model = _configRepository.WorkingDeviceConfiguration.ConfigModels[id];
            if (!(model is IInstallableConfigModel))
                return Json(new { }, JsonRequestBehavior.AllowGet);

            // The query is lazy, so getPickerViewModel runs for the other side of each record only
            // when ToDataSourceResult enumerates it. ParentID is set so that later create and
            // update posts know which model owns the row.
            var result = (model as IInstallableConfigModel).InstallationHistory
                            .OrderByDescending(i => i.InstallationDate)
                            .Select(i => new DeviceInstallationViewModel
                            {
                                DeviceInstallationID = i.DeviceInstallationID,
                                InstalledModel = (model is SensorInterfaceModel) ? (getPickerViewModel(i.PhysicalDevice)) : (getPickerViewModel(i.SensorInterface)),
                                InstallationDate = i.InstallationDate,
                                RemovalDate = i.RemovalDate,
                                Installer = i.Installer,
                                Comment = i.Comment,
                                ParentID = id
                            });

            return Json(result.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// A row added in the grid usually arrives with an empty ID and gets a new one here.
        /// Because that ID can never match an existing record, the current-installation check flags
        /// any existing open record on either side. Unknown ParentID or InstalledModel IDs throw,
        /// and this action does not catch them.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditInstallations_Create([DataSourceRequest] DataSourceRequest request, DeviceInstallationViewModel inst)
        {
            if (inst.DeviceInstallationID == Guid.Empty)
                inst.DeviceInstallationID = Guid.NewGuid();
            var parentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[inst.ParentID];
            var installedModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[inst.InstalledModel.ID];

            performNewModInstValidation(inst, parentModel, installedModel);

            // The record is added only when validation passed. Either way the posted row goes back
            // to the grid together with ModelState, which carries any error messages to the
            // matching fields.
            if (inst != null && ModelState.IsValid)
            {
                DeviceInstallationModel newInst = getInstWithConfigModels(parentModel, installedModel);
                newInst.DeviceInstallationID = inst.DeviceInstallationID;
                newInst.InstallationDate = inst.InstallationDate;
                newInst.RemovalDate = inst.RemovalDate;
                // A blank installer falls back to the signed-in user's name.
                newInst.Installer = string.IsNullOrEmpty(inst.Installer) ? User.Identity.Name : inst.Installer;
                newInst.Comment = inst.Comment;

                _configRepository.AddDeviceInstallation(newInst);
            }

            _configRepository.SerializeState();

            return Json(new[] { inst }.ToDataSourceResult(request, ModelState));
        }
        /// <summary>
        /// Validation matches Create, but the row keeps its existing ID. The overlap and current
        /// checks therefore skip the record being edited, and it never conflicts with itself.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditInstallations_Update([DataSourceRequest] DataSourceRequest request, DeviceInstallationViewModel inst)
        {
            var parentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[inst.ParentID];
            var installedModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[inst.InstalledModel.ID];

            performNewModInstValidation(inst, parentModel, installedModel);
                
            if (inst != null && ModelState.IsValid)
            {
                // The record is looked up by ID and throws if it is not in
                // DeviceInstallationModels.
                DeviceInstallationModel modInst = _configRepository.WorkingDeviceConfiguration.DeviceInstallationModels[inst.DeviceInstallationID];

                //Check if the device or interface has changed.  This should only happen if the previous installation has been ended.   In this case, delete the modeled relationship for
                //   the old installation and create a new relationship that coorisponds with this new installation modeling.  There is no harm in being able to change, as long as we
                //   are handling the modeling correctly.
                if (installedModel is SensorInterfaceModel && modInst.SensorInterface.ID != installedModel.ID)
                {
                    // When an open record is moved to a different sensor interface, the old
                    // interface's first CurrentInstallation relationship is removed before the
                    // switch. Closed records skip this step.
                    if (!modInst.RemovalDate.HasValue)
                    {
                        var oldModeledInstall = modInst.SensorInterface.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
                        modInst.SensorInterface.Relationships.Remove(oldModeledInstall);
                    }
                }
                if (installedModel is PhysicalDeviceModel && modInst.PhysicalDevice.ID != installedModel.ID)
                {
                    // Same handling for a change of physical device: an open record drops the old
                    // device's first CurrentInstallation relationship.
                    if (!modInst.RemovalDate.HasValue)
                    {
                        var oldModeledInstall = modInst.PhysicalDevice.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
                        modInst.PhysicalDevice.Relationships.Remove(oldModeledInstall);
                    }
                }

                //Update the installation.
                if (installedModel is SensorInterfaceModel)
                    modInst.SensorInterface = (SensorInterfaceModel)installedModel;
                else if (installedModel is PhysicalDeviceModel)
                    modInst.PhysicalDevice = (PhysicalDeviceModel)installedModel;
                // The dates and comment are copied after the side swap. Installer is copied as
                // posted with no fallback to the current user, unlike Create, so a blank value
                // stays blank.
                modInst.InstallationDate = inst.InstallationDate;
                modInst.RemovalDate = inst.RemovalDate;
                modInst.Installer = inst.Installer;
                modInst.Comment = inst.Comment;

                _configRepository.EditDeviceInstallation(modInst);
            }

            _configRepository.SerializeState();

            return Json(new[] { inst }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Returns an empty object without touching state when nothing was posted or the ID is
        /// unknown. Otherwise the repository deletes the record and the state is serialized.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditInstallations_Destroy([DataSourceRequest] DataSourceRequest request, DeviceInstallationViewModel inst)
        {
            if (inst == null)
                return Json(new { });
                
            if (!_configRepository.WorkingDeviceConfiguration.DeviceInstallationModels.ContainsKey(inst.DeviceInstallationID))
                return Json(new { });

            DeviceInstallationModel delInst = _configRepository.WorkingDeviceConfiguration.DeviceInstallationModels[inst.DeviceInstallationID];
            _configRepository.DeleteDeviceInstallation(delInst);

            _configRepository.SerializeState();

            return Json(new { });
        }

        /// <summary>
        /// Wraps the text from getInstModelText in JSON. An unknown ID throws inside the try and
        /// comes back as a failure message.
        /// </summary>
        public JsonResult GetInstalledModelText(Guid modelID)
        {
            try
            {
                //Only applies to SensorInterfaces and Physical Devices.
                ConfigModel model = _configRepository.WorkingDeviceConfiguration.ConfigModels[modelID];
                return Json(getInstModelText(model), JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting the installed model text for model {0}.", modelID);
                return Json(new { message = "An error was encountered:  " + e.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds footer help for the new-installation button. The wording depends on the model's
        /// type and on whether it has a CurrentInstallation relationship.
        /// </summary>
        public JsonResult GetNewInstButtonHelp(Guid modelID)
        {
            try
            {
                //Only applies to SensorInterfaces and Physical Devices.
                ConfigModel model = _configRepository.WorkingDeviceConfiguration.ConfigModels[modelID];
                RelationshipModel relationship = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
                string selfName = "";
                string parentName = "";
                string helpMessage = "";
                // For a model of neither type both labels stay empty, so the help reads with blank
                // names.
                if (model is SensorInterfaceModel)
                {
                    selfName = "Sensor Interface";
                    parentName = "Physical Device";
                }
                if (model is PhysicalDeviceModel)
                {
                    selfName = "Physical Device";
                    parentName = "Sensor Interface";
                }

                // Example: a physical device with no current relationship gets "Install the
                // Physical Device to the selected Sensor Interface." If a relationship exists but
                // points to a model of neither type, helpMessage stays empty.
                if (relationship == null)
                    helpMessage = "Install the " + selfName + " to the selected " + parentName + ".";
                else if (relationship.RelatedConfigModel is SensorInterfaceModel)
                    helpMessage = "End the installation to " + getInstModelText(model) + " and install to the selected " + parentName + ".";
                else if (relationship.RelatedConfigModel is PhysicalDeviceModel)
                    helpMessage = "End the installation to " + getInstModelText(model) + " and install to the selected " + parentName + ".";

                return Json(new { footer = helpMessage }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting new installation button help for model {0}.", modelID);
                return Json(new { message = "An error was encountered:  " + e.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        #region Utilities

        /// <summary>
        /// Checks a proposed start date against one model's latest installation. When the model is
        /// installed, the date must not precede that record's InstallationDate; otherwise it must
        /// not precede that record's RemovalDate. The code reads latestInstallation whenever
        /// IsInstalled is true, and RemovalDate.Value whenever it is not, so those must be set in
        /// the data. An empty latestInstallation on an uninstalled model passes.
        /// </summary>
        private string validateForBasicNewInstall(DateTime newInstallationDate, IInstallableConfigModel parentModel, DeviceInstallationModel latestInstallation, string installedToModelName, bool inverseCheck)
        {
            // No need to check the following:
            //   If install history is empty.
            //   If there is a current installation.

            // Validate for these scenarios:
            //   If there is an installation and it will be ended by this installation, check that the new installation date doesn't occur before the installation we will end.
            //   If there is no installation ended by this installation, check that the new installation date doesn't occur before the end of the latest finished installation.
            if (parentModel.IsInstalled)
            {
                // Both sides are converted to UTC so values of different DateTimeKind compare on
                // one clock. The test is strict, so a date equal to the previous one passes.
                if (newInstallationDate.ToUniversalTime() < latestInstallation.InstallationDate.ToUniversalTime())
                {
                    string message = "Installation date is before the previous Installation date";
                    if (inverseCheck)
                        message += " for " + installedToModelName;
                    message += " (" + latestInstallation.InstallationDate.ToString() + ").";
                    return message;
                }
            }
            else if (latestInstallation != null)
            {
                // Example: the latest record was removed at 10:00 and the new date is 09:30, so
                // this returns "Installation date is before the previous Removal date (…)." A new
                // date of 10:00 passes.
                if (newInstallationDate.ToUniversalTime() < latestInstallation.RemovalDate.Value.ToUniversalTime())
                {
                    string message = "Installation date is before the previous Removal date";
                    if (inverseCheck)
                        message += " for " + installedToModelName;
                    message += " (" + latestInstallation.RemovalDate.Value.ToString() + ").";
                    return message;
                }
            }

            return "";
        }

        /// <summary>
        /// Sorting on a bool puts false first, so devices with no InstalledTo come before installed
        /// ones, then by name. The default pick is the first item, or an empty picker model when
        /// there are no devices.
        /// </summary>
        private void populatePhysicalDevicesForInst()
        {
            var inst_PhysicalDevices = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values
                .Where(m => m is PhysicalDeviceModel)
                .Select(m => getPickerViewModel(m))
                .OrderBy(i => i.InstalledTo != null)
                .ThenBy(n => n.Name);

            // ViewData holds the lazy query itself, so it is evaluated again when the view
            // enumerates it and again by FirstOrDefault below.
            ViewData["ConfigModelPicker"] = inst_PhysicalDevices;
            ViewData["DefaultInstallToModel"] = inst_PhysicalDevices.FirstOrDefault() ?? new ConfigModelPickerViewModel();
        }
        /// <summary>
        /// Same as the physical-device list, but it keeps only sensor interfaces that are neither
        /// DerivedInterfaceModel nor ManualInterfaceModel.
        /// </summary>
        private void populateSensorInterfacesForInst()
        {
            var inst_SensorInterfaces = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values
                .Where(m => m is SensorInterfaceModel && !(m is DerivedInterfaceModel) && !(m is ManualInterfaceModel))
                .Select(m => getPickerViewModel(m))
                .OrderBy(i => i.InstalledTo != null)
                .ThenBy(n => n.Name);

            ViewData["ConfigModelPicker"] = inst_SensorInterfaces;
            ViewData["DefaultInstallToModel"] = inst_SensorInterfaces.FirstOrDefault() ?? new ConfigModelPickerViewModel();
        }

        private ConfigModelPickerViewModel getPickerViewModel(ConfigModel model)
        {
            // Only the first CurrentInstallation relationship counts. When there is none,
            // InstalledTo is null, which is what the picker lists sort on.
            RelationshipModel rel = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);

            string helpText = rel == null ? "Not currently installed.   " : "Currently installed to " + getViewName(rel.RelatedConfigModel) + ".    ";
            if (!string.IsNullOrEmpty(model.Description))
                helpText += Environment.NewLine + "Description:  " + model.Description;

            ConfigModelPickerViewModel viewModel = new ConfigModelPickerViewModel
            {
                ID = model.ID,
                Name = getViewName(model),
                Help = helpText,
                InstalledTo = (rel == null ? null : getViewName(rel.RelatedConfigModel))
            };
            return viewModel;
        }

        /// <summary>
        /// Runs four checks in order: current-installation on the parent, then on the installed
        /// model, then overlap on the parent, then on the installed model. It stops at the first
        /// check that leaves ModelState invalid, so only one group of messages appears. A
        /// model-binding error already in ModelState also stops it after the first check.
        /// </summary>
        private void performNewModInstValidation(DeviceInstallationViewModel inst, ConfigModel parentModel, ConfigModel installedModel)
        { 
            //Perform ModelState validation (this is done in this Update since we have to combine Date and Time for comparisons).
            //First, check to make sure the date is past the installation history of the parent and installation to models.
            performCurrentInstValidation(parentModel, inst, false);
            if (!ModelState.IsValid)
                return;
            performCurrentInstValidation(installedModel, inst, true);
            if (!ModelState.IsValid)
                return;

            //Secondly, make sure that no other installation between the parent and installation models overlap with the new/modified installation.
            performInstOverlapValidation(parentModel, inst, false);
            if (!ModelState.IsValid)
                return;
            performInstOverlapValidation(installedModel, inst, true);
        }

        /// <summary>
        /// Only applies when the posted record is open (no RemovalDate). The error is raised when
        /// the model already has a current installation with a different ID; the same ID means the
        /// current record itself is being edited. The error is keyed to RemovalDate, so the grid
        /// shows it on that field.
        /// </summary>
        private void performCurrentInstValidation(ConfigModel parentModel, DeviceInstallationViewModel newOrModifiedInst, bool inverseCheck)
        {
            //If the new/modified installation is current, then check to see if there are any current installations on the given model.  If there is, we have a problem.
            if (newOrModifiedInst.RemovalDate.HasValue)
                return;

            DeviceInstallationModel currentInstall = getCurrentInstallation((IInstallableConfigModel)parentModel);
            if (currentInstall == null)
                return;
            if (newOrModifiedInst.DeviceInstallationID != currentInstall.DeviceInstallationID)
            {
                string message = "The previous installation must be ended before a new current installation can be added.";
                if (inverseCheck)
                    message = "The installed " + (parentModel is PhysicalDeviceModel  ? "Physical Device" : "Sensor Interface ") + " has a current installation that must be ended before a new current installation can be added.";
                ModelState.AddModelError("RemovalDate", message);
            }
        }
        /// <summary>
        /// A null RemovalDate counts as DateTime.MaxValue, meaning open-ended. A record overlaps if
        /// it starts strictly inside the new range, ends strictly inside it, or fully contains it;
        /// the record itself is excluded. Example: new range 1 Mar to 1 Apr. A record from 15 Feb
        /// to 10 Mar matches by its end, and a record from 1 Feb that is still open matches by
        /// containing it. A record from 1 Apr that is still open does not match, so ranges that
        /// only touch are allowed.
        /// </summary>
        private void performInstOverlapValidation(ConfigModel parentModel, DeviceInstallationViewModel newOrModifiedInst, bool inverseCheck)
        {
            //Check to see if there are any installations that are overlapped by the new/modified installation (admin will have to fix the problem manually).
            List<DeviceInstallationModel> overlappedInstallations = ((IInstallableConfigModel)parentModel).InstallationHistory
                    .Where(i =>
                        (i.DeviceInstallationID != newOrModifiedInst.DeviceInstallationID &&
                            i.InstallationDate.ToUniversalTime() > newOrModifiedInst.InstallationDate.ToUniversalTime() &&
                            i.InstallationDate.ToUniversalTime() < (newOrModifiedInst.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue)) ||
                        (i.DeviceInstallationID != newOrModifiedInst.DeviceInstallationID &&
                            (i.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue) > newOrModifiedInst.InstallationDate.ToUniversalTime() &&
                            (i.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue) < (newOrModifiedInst.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue)) ||
                        (i.DeviceInstallationID != newOrModifiedInst.DeviceInstallationID &&
                            i.InstallationDate.ToUniversalTime() <= newOrModifiedInst.InstallationDate.ToUniversalTime() &&
                            (i.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue) >= (newOrModifiedInst.RemovalDate?.ToUniversalTime() ?? DateTime.MaxValue))).ToList();

            // On the other model's side, any overlap produces a single error naming that model and
            // its display name rather than one error per record, and the method returns.
            if (overlappedInstallations.Any() && inverseCheck)
            {
                string parentName = "";
                string parentModelName = "";
                string message = "";
                if (parentModel is PhysicalDeviceModel)
                {
                    parentName = "Physical Device";
                    parentModelName = (parentModel as PhysicalDeviceModel).DisplayName;
                }
                if (parentModel is SensorInterfaceModel)
                {
                    parentName = "Sensor Interface";
                    parentModelName = (parentModel as SensorInterfaceModel).DisplayName;
                }
                message = String.Format("The {0} you are attemting to install ({1}) has installations that overlap this installation.  " +
                                        "Before this installation can be added there must be room in the {2}'s installation history.",
                                        parentName, parentModelName, parentName);
                ModelState.AddModelError("InstallationDate", message);
                return;
            }

            // On the parent's side, each overlapping record gets its own error showing its range,
            // with "current" for an open end.
            foreach (DeviceInstallationModel overlappedInstallation in overlappedInstallations)
                ModelState.AddModelError("InstallationDate", "Installation overlaps the installation from " + overlappedInstallation.InstallationDate.ToString() + " to " +
                    (!overlappedInstallation.RemovalDate.HasValue ? "current" : overlappedInstallation.RemovalDate.ToString()) + ".");

        }

        /// <summary>
        /// Each side is picked by type from whichever argument has it, so the argument order does
        /// not matter. The pair must be one sensor interface and one physical device; otherwise a
        /// cast throws. Only the two sides are set, and callers fill in the ID, dates and
        /// installer.
        /// </summary>
        private DeviceInstallationModel getInstWithConfigModels(ConfigModel configModel1, ConfigModel configModel2)
        {
            SensorInterfaceModel sensorInterfaceModel = (configModel1 is SensorInterfaceModel) ? (SensorInterfaceModel)configModel1 : (SensorInterfaceModel)configModel2;
            PhysicalDeviceModel physicalDeviceModel = (configModel1 is PhysicalDeviceModel) ? (PhysicalDeviceModel)configModel1 : (PhysicalDeviceModel)configModel2;
            return new DeviceInstallationModel
            {
                SensorInterface = sensorInterfaceModel,
                PhysicalDevice = physicalDeviceModel
            };
        }
        #endregion
    }
}
