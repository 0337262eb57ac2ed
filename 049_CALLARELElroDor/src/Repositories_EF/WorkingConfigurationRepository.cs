using System;
using System.Collections.Generic;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Validation;
using CALLAREL.AppSettingsRepositories;
using System.Data.Entity;
using System.Data.Entity.Validation;
using CALLAREL.CFEModel.Interfaces;
using System.Linq;
using CALLAREL.ElroDor.Interfaces;
using System.IO;
using System.Security.Principal;
using CALLAREL.Exceptions;
using MySql.Data.MySqlClient;


namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        #region Private members

        private int _shipID;
        private callarelEntities _cfeContext = new callarelEntities();
        private WorkingConfigurationModel _workingConfiguration;
        private readonly MasterConfigModelRepository _masterConfigModelRepository;
        private IConfigurationStateManager _stateManager;
        private IDetectedMessageRepository _detectedMessageRepo;
        private const int TrueWindCalculationFunctionId = 5;
        // SAMOS only supports decimal precision from 0 to 5 translated from TEKMAR formulas using %0.<desired precision>f.
        private const byte MAX_SAMOS_PRECISION = 5;
        private List<DisplayNameUniqueIndex> _displayNameUniqueIndexes;
        private bool _disposed;

        private List<string> _ignoreElementsForCompare = new List<string>() { "name" };
        private List<string> _looseCollectionPropertyElements = new List<string>() { "device_installation",
            "message_definition",
            "data_field_definition",
            "label_extender",
            "code_translation",
            "physical_device_calibration",
            "physical_device_test",
            "physical_device",
            "device_image" };
        private List<string> _userEditableRefModelPropertyElements = new List<string>() { "sentence_label",
            "data_field_category",
            "units",
            "physical_device_type",
            "manufacturer",
            "model"
        };

        #endregion Private members

        #region Constructor

        public WorkingConfigurationRepository(IReferenceRepository reference,
            IConfigurationStateManager stateManager,
            IAppSettingsRepository appSettingsRepository,
            ICallarelFileRepository fileRepo,
            IDetectedMessageRepository detectedMessageRepo)
            : base(reference, appSettingsRepository, fileRepo)
        {
            _logger.Trace("Instantiating DeviceConfigurationRepository");
            _masterConfigModelRepository = new MasterConfigModelRepository(appSettingsRepository, fileRepo);
            _stateManager = stateManager;
            _detectedMessageRepo = detectedMessageRepo;
            ExpandedNodes = new HashSet<Guid>();
            _shipID = _appSettings.GetCurrentShipID();
            _displayNameUniqueIndexes = new List<DisplayNameUniqueIndex>();
            populateDisplayNameUniqueIndexes();
            fileRepo.CleanupOrphanedFileData();
        }

        #endregion Constructor

        #region Properties
        public new DbContext Context
        {
            get
            {
                return _cfeContext;
            }
        }
        
        // Allow access to validation of the working configuration.
        public ConfigurationValidation ConfigurationValidator
        {
            get
            {
                return new ConfigurationValidation(_workingConfiguration);
            }
        }

        public IConfigurationStateManager StateManager
        {
            get
            {
                return _stateManager;
            }
        }

        public WorkingConfigurationModel WorkingDeviceConfiguration
        {
            get
            {
                lock (_locker)
                {
                    // The configuration is built lazily under the lock. A saved state file takes
                    // priority over reading from the database, and validation runs on either path.
                    if (_workingConfiguration == null)
                    {
                        // Check to see if there is a saved state file.
                        if (_stateManager.SavedStateExists())
                        {
                            _stateManager.RestoreState(this);
                        }
                        else
                        {
                            _workingConfiguration = getWorkingConfiguration();
                            cleanupDisplayOrders();

                            bool needSave = false;
                            // Because display Order changes may physically save naming tokens,
                            // we need to get Display Names after the display orders are set.
                            foreach (ConfigModel cm in _workingConfiguration.ConfigModels.Values.Where(m => m.State == CallarelModelState.Edit))
                            {
                                _masterConfigModelRepository.EditConfigModel(cm, _cfeContext);
                                needSave = true;
                            }

                            if (needSave)
                            {
                                // This commits only when an Edit-state model was re-saved during
                                // load.
                                _cfeContext.SaveChanges();
                            }
                        }

                        ConfigurationValidator.Validate();
                    }

                    return _workingConfiguration;
                }
            }
        }

        public HashSet<Guid> ExpandedNodes { get; set; }
        public Guid SelectedNode { get; set; }
        #endregion

        #region Public Methods

        #region Save/Publish
        public void SetWorkingConfiguration(WorkingConfigurationModel newWorkingConfiguration)
        {
            _workingConfiguration = newWorkingConfiguration;
        }

        public bool SaveWorkingConfiguration()
        {
            // A failed save leaves its entities pending in the shared context, where the next save
            // would find them (an edit of a pending insert updates no row: "affected 0 rows"), so
            // the context is replaced and the next save starts again from the database.
            try
            {
                return saveWorkingConfiguration();
            }
            catch
            {
                _cfeContext.Dispose();
                _cfeContext = new callarelEntities();
                throw;
            }
        }

        private bool saveWorkingConfiguration()
        {
            // Reading WorkingDeviceConfiguration may load or restore the configuration before the
            // change check runs.
            bool hasChanges = WorkingDeviceConfiguration.HasDataChanges;

            // Save the original Configuration Status in case anything goes wrong during the save.
            ConfigurationStatus origConfigStatus = GetConfigStatus();

            // The model has no changes but the stored status says Unsaved. The status is corrected
            // to Saved and committed, and false is still returned because no model data was
            // written.
            if (!hasChanges && origConfigStatus == ConfigurationStatus.Unsaved)
            {
                string warnMsg = $"There are no changes found in the  Working Configuration Model's properties, but GetConfigStatus() returned {origConfigStatus.ToString()}.  This indicates that the Working Configuration Model's properties and the saved Configuration Status are out of sync.  Setting status to SavedNotPublished.";
                _logger.Warn(warnMsg);
                setConfigStatusLocal(ConfigurationStatus.Saved);
                // Do this to commit the Configuration Status change.
                _cfeContext.SaveChanges();
                return false;
            }

            if (!hasChanges)
            {
                _logger.Info("No Working Configuration changes to save.", _shipID);
                return false;
            }

            _logger.Info("Working Configuration for ship {0} has changes -- saving to the database.", _shipID);

            // Note: Order matters here. Assume models need saved before their relationships and 
            // installations in edits.

            // Deletions first.
            List<DeviceInstallationModel> deletedInstalls = WorkingDeviceConfiguration.DeletedDeviceInstallationModels.Values.ToList();
            foreach (DeviceInstallationModel im in deletedInstalls)
            {
                _logger.Trace("Deleting DeviceInstallationModel with DeviceInstallationID {0} from ship {1}.", im.DeviceInstallationID, _shipID);
                var id = _cfeContext.device_installation.Find(im.DeviceInstallationID);
                if (id != null)
                {
                    _cfeContext.Entry(id).State = EntityState.Deleted;
                }
            }

            List<ConfigModel> deletedModels = WorkingDeviceConfiguration.DeletedConfigModels.Values.ToList();
            foreach (ConfigModel cm in deletedModels)
            {
                // The SAMOS derived configuration was deleted upon processing of the device configuration (_masterConfigModelRepository.DeleteSamosDerivedInterface), so don't delete it here.
                // Only delete SAMOS derived interfaces, message, and data field objects because they don't exist in the Master config, which is what the code uses to delete config.
                if (!IsSamos(cm))
                {
                    _masterConfigModelRepository.DeleteConfigModel(cm, _cfeContext);
                }
            }

            // Adds/edits next.
            foreach (ConfigModel cm in WorkingDeviceConfiguration.ConfigModels.Values)
            {
                switch (cm.State)
                {
                    case CallarelModelState.New:
                        if (!IsSamos(cm))
                        {
                            _masterConfigModelRepository.AddConfigModel(cm, _cfeContext);
                        }
                        break;

                    case CallarelModelState.Edit:
                        if (!IsSamos(cm))
                        {
                            _masterConfigModelRepository.EditConfigModel(cm, _cfeContext);
                        }
                        break;
                }
            }

            // This is currently the only place we edit existing installation records.
            // Edits
            foreach (DeviceInstallationModel im in WorkingDeviceConfiguration.DeviceInstallationModels.Values)
            {
                if (im.State == CallarelModelState.Edit)
                {
                    _logger.Trace("Editing DeviceInstallationModel with DeviceInstallationID {0} in ship {1}.", im.DeviceInstallationID, _shipID);
                    var id = _cfeContext.device_installation.Find(im.DeviceInstallationID);
                    if (id == null)
                    {
                        _logger.Trace("DeviceInstallationModel with ID {0} is not in the database.  Adding instead.", im.DeviceInstallationID);
                        // An edited installation that has no database row falls through to the New
                        // branch below and is inserted instead of updated.
                        im.State = CallarelModelState.New;
                    }
                    else
                    {
                        id.sensor_interface_id = im.SensorInterface.ID;
                        id.physical_device_id = im.PhysicalDevice.ID;
                        id.installation_date = im.InstallationDate;
                        id.removal_date = im.RemovalDate;
                        id.installer = im.Installer;
                        id.comment = im.Comment;
                        _cfeContext.Entry(id).State = EntityState.Modified;
                    }
                }

                // We only need to look at the New state here.  Previously New, then Edited.
                // Conflicts on the database side if we try to edit something new.
                if (im.State == CallarelModelState.New)
                {
                    // This skips an installation that the context already tracks locally, so the
                    // same ID is never added twice in one save.
                    if (_cfeContext.device_installation.Local.Any(x => x.device_installation_id == im.DeviceInstallationID))
                        continue;

                    device_installation d = new device_installation()
                    {
                        device_installation_id = im.DeviceInstallationID,
                        sensor_interface_id = im.SensorInterface.ID,
                        physical_device_id = im.PhysicalDevice.ID,
                        installation_date = im.InstallationDate,
                        removal_date = im.RemovalDate,
                        installer = im.Installer,
                        comment = im.Comment
                    };

                    _cfeContext.device_installation.Add(d);
                }
            }

            // The setting must be exactly the lowercase string "true". Any other value or casing
            // skips the rebuild.
            if (_appSettings.GetApplicationSetting("SubsystemEnabled_SAMOS") == "true")
            {
                _logger.Trace("Rebuilding SAMOS derived messages based upon new working configuration.");
                rebuildSAMOSDerivedDefinitions();
            }

            // Set the status in the database.
            setConfigStatusLocal(ConfigurationStatus.Saved);

            // Hook up the logging action for raw SQL statements we execute in the DB, such as cursor manipulations.
            _cfeContext.Database.Log = s => { };
            // The no-op assignment first detaches any handler set by an earlier save, so only one
            // trace logger is attached before SaveChanges runs.
            _cfeContext.Database.Log = s =>
            {
                _logger.Trace($"DeviceConfigurationRepository Database.Log:\r\n{s}");
            };

            _logger.Info("Committing WorkingDeviceConfiguration changes to the database for ship {0}.", _shipID);

            var errMsg = "";
            try
            {
                // The display-name unique indexes are dropped before committing and rebuilt in the
                // finally block whether the commit succeeds or fails. Duplicate names found while
                // rebuilding are appended to errMsg rather than thrown, so they are reported only
                // after the post-commit bookkeeping below.
                dropDisplayNameUniqueIndexes(_cfeContext);
                _cfeContext.SaveChanges();
            }
            catch (DbEntityValidationException vex)
            {
                foreach (var validationResult in vex.EntityValidationErrors)
                {
                    string message = string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                        validationResult.Entry.Entity.GetType().Name, validationResult.Entry.State);
                    _logger.Error(message, vex);

                    foreach (var error in validationResult.ValidationErrors)
                    {
                        message = string.Format("- Property: \"{0}\", Value: \"{1}\", Error: \"{2}\"",
                            error.PropertyName,
                            validationResult.Entry.CurrentValues.GetValue<object>(error.PropertyName),
                            error.ErrorMessage);
                        _logger.Error(message);
                    }
                }

                // Put things back the way they were.
                SetConfigStatus(origConfigStatus);
                // A bare throw keeps the original stack trace. The general handler below rethrows
                // the exception object instead.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered saving the working configuration to the database.");

                // Put things back the way they were.
                SetConfigStatus(origConfigStatus);
                throw ex;
            }
            finally
            {
                addDisplayNameUniqueIndexes(_cfeContext, ref errMsg);
            }

            // Set the state of all the models to None.
            // All others have been handled in the MasterModel Repository.
            foreach (ConfigModel cm in WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m.State != CallarelModelState.None))
            {
                cm.State = CallarelModelState.None;
            }
            foreach (DeviceInstallationModel im in WorkingDeviceConfiguration.DeviceInstallationModels.Values.Where(m => m.State != CallarelModelState.None))
            {
                im.State = CallarelModelState.None;
            }

            // Clear the delete lists now that we've saved the changes.
            WorkingDeviceConfiguration.DeletedConfigModels.Clear();
            WorkingDeviceConfiguration.DeletedDeviceInstallationModels.Clear();

            // Save state is now prior to Configuration save, so no longer need the saved state file, so delete it.
            _stateManager.DeleteSavedState();

            _logger.Info("WorkingDeviceConfiguration save to database successful.");

            // Clear the working configuration so we can pick up all the
            // changes made in our Save calls.  This way, we won't have to
            // find and update all the specific model instances with
            // changes made to device attributes.
            _workingConfiguration = null;
            // Discarding the model and reading the property rebuilds it from the database. It also
            // re-runs validation and saves any Edit-state models through the master repository.
            _ = WorkingDeviceConfiguration;

            // Display name collision check in case the unique index creation failed
            if (!string.IsNullOrEmpty(errMsg))
            {
                // errMsg ends in a two-character separator, which Substring trims off. For
                // example, "a, b, " becomes "a, b".
                errMsg = $"Duplicate display names found in {errMsg.Substring(0, errMsg.Length - 2)}";
                errMsg += ".  If you have trouble resolving this issue, contact support.";
                _logger.Error(errMsg);
                // This is raised after the data has already been committed and the models' states,
                // delete lists and working configuration reset to match, so the saved status stays
                // Saved even though the caller sees a failure.
                throw(new System.Data.Entity.Infrastructure.DbUpdateException(errMsg));
            }

            return true;
        }

        /// <summary>
        /// Returns true for a SAMOS-derived interface, a derived message whose parent is one, or a
        /// derived data field whose grandparent is one. Models with no parent relationship return
        /// false.
        /// </summary>
        private bool IsSamos(ConfigModel model)
        {
            // We can only add and edit SAMOS derived objects THROUGH the derived object repository, since other objects rely on it.
            // We don't care about whether it's been deleted.
            if (model is SamosDerivedInterfaceModel)
            {
                return true;
            }

            if (model is DerivedMessageDefModel)
            {
                if (model.Relationships.Any(r => r.Type == RelationshipType.OwnedBy))
                {
                    if (model.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel is SamosDerivedInterfaceModel)
                    {
                        return true;
                    }
                    return false;
                }
            }

            if (model is DerivedDataFieldDefModel)
            {
                if (model.Relationships.Any(r => r.Type == RelationshipType.OwnedBy))
                {
                    ConfigModel parent = model.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel;
                    // This tests whether the parent has any relationship, then takes the first
                    // OwnedBy one. If the parent has relationships but none of type OwnedBy, First
                    // throws.
                    if (parent.Relationships.Any() && (parent.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel is SamosDerivedInterfaceModel))
                        return true;
                    return false;
                }
            }

            return false;
        }

        public void ClearWorkingConfiguration()
        {
            _logger.Trace("Clearing the Working Configuration for ship {0}.", _shipID);

            // A new context is created after the stored procedure runs, so entities cached from
            // before the clear are not reused.
            _cfeContext.clear_working_configuration(_shipID);

            _cfeContext = new callarelEntities();
            _workingConfiguration = getWorkingConfiguration();
            ConfigurationValidator.Validate();

            //If count of config models is not 0 then clear failed.
            if (WorkingDeviceConfiguration.ConfigModels.Count != 0)
            {
                throw new WorkingConfigurationException("An error was encountered in the database attempting to clear the working configuration.  Configuration not cleared.  Check database log for details.");
            }

            //Now delete the SavedConfig.xml file as well - reset to like the db Working Config
            _stateManager.DeleteSavedState();

            _logger.Info("Working Configuration cleared and refreshed for ship {0}.", _shipID);
        }

        public List<ConfigValidationError> ValidateWorkingConfiguration()
        {
            return ConfigurationValidator.Validate();
        }
        #endregion
        #region Publish
        public void PublishWorkingConfiguration(string releaseDescription, IPrincipal publishingUser)
        {
            // Publishing needs a status other than Unsaved. The save below still commits any
            // pending changes first.
            if (GetConfigStatus() == ConfigurationStatus.Unsaved)
            {
                throw new ConfigurationPublishException("The Configuration must be Saved before it can be Published.");
            }

            _logger.Trace("Publishing the Working Configuration for ship {0}.", _shipID);

            // Get the Working Configuration, and add it to the database so we
            // can add a ConfigurationRelease record.
            // Also add the files if they're not already there.
            _logger.Trace("Adding working Configuration files to the Archive File Store for ship {0}.", _shipID);
            foreach (CallarelFileModel fm in WorkingDeviceConfiguration.CallarelFileModels.Values)
            {
                bool fileAlreadyAdded = false;
                addFileToArchiveForPublish(fm, out fileAlreadyAdded);
            }

            _logger.Trace("Getting the configuration XML from the Working Configuration for ship {0}.", _shipID);

            // A fresh release ID and UTC timestamp overwrite whatever the generated XML carried.
            // The same values are stored on the release record, so the XML and the record match.
            Guid releaseID = Guid.NewGuid();
            XDocument xDoc = WorkingDeviceConfiguration.GetDeviceConfigurationXml();

            if (xDoc.Root.Attribute("xml_release_id") == null)
            {
                xDoc.Root.Add(new XAttribute("xml_release_id", releaseID));
            }
            else
            {
                xDoc.Root.Attribute("xml_release_id").SetValue(releaseID);
            }

            // Whole milliseconds, as the sync archives carry it, so a synced release compares equal on both sides.
            DateTime releaseTimestamp = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);

            if (xDoc.Root.Attribute("release_timestamp") == null)
            {
                xDoc.Root.Add(new XAttribute("release_timestamp", XmlHelpers.GetXmlDateTimeString(releaseTimestamp)));
            }
            else
            {
                xDoc.Root.Attribute("release_timestamp").SetValue(XmlHelpers.GetXmlDateTimeString(releaseTimestamp));
            }

            // The delta is computed from the XML after the release attributes are stamped. A null
            // delta stores no delta XML.
            ConfigurationDeltaModel offsetDelta = getConfigurationDeltaForPublish(xDoc);

            // Create a new Release model and add it to the database
            ConfigurationReleaseModel release = new ConfigurationReleaseModel()
            {
                XmlReleaseID = releaseID,
                ShipID = _shipID,
                ReleaseDescription = releaseDescription,
                ReleaseTimestamp = releaseTimestamp,
                ReleasedByUser = publishingUser.Identity.Name,
                DeviceConfigurationXml = xDoc,
                AcqMachineName = Environment.MachineName,
                ReleaseDeltaXml = offsetDelta == null ? null : new XDocument(offsetDelta.GetXml()),
                XmlSchemaDefinition = Reference.CurrentConfigXmlSchemaDef
            };

            // Save any additional working configuration changes first.
            SaveWorkingConfiguration();

            // Now save the release to the db.
            _logger.Trace("Saving the new Configuration Release for ship {0}.", _shipID);
            addConfigReleaseEntity(release);
            setConfigStatusLocal(ConfigurationStatus.Published);

            current_config_xml_invalid invalidRec = _cfeContext.current_config_xml_invalid.FirstOrDefault(c => c.ship_id == _shipID);
            if (invalidRec != null)
            {
                _cfeContext.current_config_xml_invalid.Remove(invalidRec);
            }

            // This single commit writes the release, the Published status and the removal of the
            // invalid-XML marker for this ship.
            _cfeContext.SaveChanges();

            // Only enabled COM interfaces are included, and the query is evaluated after the
            // reload caused by the save. An empty array is passed when no ports are enabled.
            var comPortsPublishedSet = from x in WorkingDeviceConfiguration.ConfigModels.Values
                                      where x is ComInterfaceModel && (x as ComInterfaceModel).IsEnabled
                                      select (x as ComInterfaceModel).ComPort;

            _detectedMessageRepo.DeleteAllMessages(comPortsPublishedSet.ToArray());

            _logger.Info("Configuration Publish successful for ship {0}.", _shipID);
        }
        #endregion
        #region Reload
        public void ReloadWorkingConfiguration()
        {
            // Wipe out the working configuration and create a new one.
            _cfeContext.Dispose();
            _cfeContext = new callarelEntities();
            WorkingConfigurationModel wcm = getWorkingConfiguration();
            SetWorkingConfiguration(wcm);
            ConfigurationValidator.Validate();

            // Delete the RestoreState file so we don't try to reuse it
            _stateManager.DeleteSavedState();

            // Now compare the reloaded Working Configuration to the
            // current published configuraiton, and set status accordingly.
            XDocument crXDoc = CurrentConfigurationRelease == null ? null : new XDocument(CurrentConfigurationRelease.DeviceConfigurationXml);
            XDocument wcXDoc = wcm.GetDeviceConfigurationXml();

            if (crXDoc != null)
            {
                // All root attributes except ship_code are stripped from both documents, so
                // release-specific values such as the ID and timestamp don't prevent a match.
                crXDoc.Element("device_configuration").Attributes().Where(a => a.Name != "ship_code").Remove();
            }
            wcXDoc.Element("device_configuration").Attributes().Where(a => a.Name != "ship_code").Remove();

            // If there is no current release, the comparison is against null and never matches, so
            // the status becomes Saved.
            if (wcXDoc.ToString() == (crXDoc != null ? crXDoc.ToString() : null))
            {
                SetConfigStatus(ConfigurationStatus.Published);
            }
            else
            {
                SetConfigStatus(ConfigurationStatus.Saved);
            }
        }

        public void ReloadWorkingConfigAfterFsdbPull()
        {
            // Delete the existing Context, create a new one, and get the working configuration.
            _cfeContext.Dispose();
            _cfeContext = new callarelEntities();
            WorkingConfigurationModel newWorkingConfig = getWorkingConfiguration();
            SetWorkingConfiguration(newWorkingConfig);
            ConfigurationValidator.Validate();

            // Working configuration gets set to published after what was pulled.
            var dalShip = _cfeContext.ship.Find(_shipID);
            // The ship row is assumed to exist. If Find returns null, this line throws.
            if (dalShip.working_configuration_status_id != (int)ConfigurationStatus.Published)
            {
                dalShip.working_configuration_status_id = (int)ConfigurationStatus.Published;
                _cfeContext.SaveChanges();
            }

            // Delete the Saved Working Configuration file.
            _stateManager.DeleteSavedState();
        }

        #endregion
        #region Working Config Model Interaction
        public ConfigModel GetWorkingConfigModel(Guid id)
        {
            if (!WorkingDeviceConfiguration.ConfigModels.ContainsKey(id))
            {
                return null;
            }

            return WorkingDeviceConfiguration.ConfigModels[id];
        }

        public void AddWorkingConfigModel(ConfigModel model)
        {
            // The model is marked New before being added. Adding an ID that is already present
            // throws from Dictionary.Add.
            model.State = CallarelModelState.New;
            WorkingDeviceConfiguration.ConfigModels.Add(model.ID, model);
        }

        public void EditWorkingConfigModel(ConfigModel model)
        {
            // Only unchanged models move to Edit. New models stay New, so they are inserted rather
            // than updated on save.
            if (model.State == CallarelModelState.None)
            {
                model.State = CallarelModelState.Edit;
            }
        }

        public void DeleteWorkingConfigModel(ConfigModel model)
        {
            // The model is tracked in the deleted list even when it was never saved. A duplicate
            // delete keeps the first entry.
            model.State = CallarelModelState.Deleted;
            WorkingDeviceConfiguration.ConfigModels.Remove(model.ID);
            if (!WorkingDeviceConfiguration.DeletedConfigModels.ContainsKey(model.ID))
            {
                WorkingDeviceConfiguration.DeletedConfigModels.Add(model.ID, model);
            }
        }

        public void AddDeviceInstallation(DeviceInstallationModel model)
        {
            model.State = CallarelModelState.New;
            WorkingDeviceConfiguration.DeviceInstallationModels.Add(model.DeviceInstallationID, model);

            //Ensure the sensor and physical device references reference the installation for displays
            ((model.SensorInterface as IInstallableConfigModel).InstallationHistory as List<DeviceInstallationModel>).Add(model);
            ((model.PhysicalDevice as IInstallableConfigModel).InstallationHistory as List<DeviceInstallationModel>).Add(model);

            setCurrentInstRelationships(model);
        }

        public void EditDeviceInstallation(DeviceInstallationModel model)
        {
            if (model.State == CallarelModelState.None)
            {
                model.State = CallarelModelState.Edit;
            }

            setCurrentInstRelationships(model);
        }
        #endregion
        #endregion
    }
}
