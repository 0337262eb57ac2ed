/*
 * Writes a ship's working configuration to disk and later rebuilds it from disk. SerializeState
 * writes the configuration XML and a second XML that holds model states, deleted items, tree-view
 * state and status. SaveFileToState adds attached file contents one file at a time. RestoreState
 * reads all of these back into the repository, and its steps must run in order because later ones
 * look up models by ID in the configuration set by the first. SavedStateExists checks the two XML
 * files against this ship's code, and DeleteSavedState empties the folder.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;


namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// Keeps a ship's in-progress edits in a per-ship folder as two XML files,
    /// DeviceConfiguration.xml and WorkingConfigState.xml, plus one file per attached CallarelFile named
    /// by its ID.
    /// </summary>
    public class FileConfigurationStateManager : IConfigurationStateManager
    {
        /// <summary>
        /// The ship code is resolved once in the constructor. It names the state folder and is the
        /// value SavedStateExists compares with the ship_code attributes in both files.
        /// </summary>
        private readonly string _shipCode;
        private readonly string _stateFileFolder;

        private readonly IAppSettingsRepository _appSettings;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This lock is static, so SerializeState calls from every instance in the process are
        /// serialized against each other.
        /// </summary>
        private static readonly Object _lock = new Object();



        /// <summary>
        /// Constructor the file implementation of IConfigurationStateManager
        /// </summary>
        /// <param name="appSettings">The application settings used to find the current ship and the folder for the saved state files.</param>
        public FileConfigurationStateManager(IAppSettingsRepository appSettings)
        {
            
            _appSettings = appSettings;
            // The current ship ID is looked up in ReferenceModel's Ships, and construction depends
            // on that ship being present there.
            _shipCode = ReferenceModel.Instance.Ships[appSettings.GetCurrentShipID()].ShipCode;


            var callarelFolder = _appSettings.GetApplicationSetting("DefaultCALLARELFolder");
            if (string.IsNullOrEmpty(callarelFolder))
            {
                var ex = new Exceptions.MissingApplicationSettingException(AppSettingsRepositories.AppSettingsRepository.DEFAULT_CALLAREL_FOLDER_MISSING_MSG);
                _logger.Error(ex, AppSettingsRepositories.AppSettingsRepository.DEFAULT_CALLAREL_FOLDER_MISSING_MSG);
                // A missing DefaultCALLARELFolder setting is fatal; the state folder cannot be placed
                // without it.
                throw ex;
            }

            // For example, DefaultCALLARELFolder C:\CALLAREL and ship code ABC give
            // C:\CALLAREL\ConfigurationState\ABC.
            _stateFileFolder = System.IO.Path.Combine(callarelFolder, "ConfigurationState", _shipCode);
            // The folder is created at construction, so later reads and writes can assume it
            // exists. CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(_stateFileFolder))
            {
                Directory.CreateDirectory(_stateFileFolder);
            }
        }

        /// <summary>
        /// The full path of this ship's state folder, fixed at construction.
        /// </summary>
        public string StateFolder
        {
            get { return _stateFileFolder; }
        }


        #region IConfigurationStateManager 

        /// <summary>
        /// Writes DeviceConfiguration.xml first and WorkingConfigState.xml second. Exceptions are
        /// logged and not rethrown, so the caller gets no signal when a save fails. A failure after
        /// the first write leaves a new DeviceConfiguration.xml beside an older
        /// WorkingConfigState.xml.
        /// </summary>
        public void SerializeState(IWorkingConfigurationRepository configuration)
        {
            try
            {
                lock (_lock)
                {
                    // Save the device configuration.
                    saveConfigXml(configuration.WorkingDeviceConfiguration);

                    // Save the state
                    saveWorkingStateXml(configuration);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered serializing the state of the Working Configuration.");
            }
        }

        /// <summary>
        /// Rebuilds the working configuration in a fixed order: the device configuration, then
        /// attached file contents, then model states, then deleted items, then expanded nodes,
        /// selected node and status. Every later step finds models by ID in the configuration set
        /// first. Unlike SerializeState, any exception here is logged and rethrown to the caller.
        /// </summary>
        public void RestoreState(IWorkingConfigurationRepository configuration)
        {

            try
            {
                // Restore the device configuration model first.
                XDocument xmlDoc = XDocument.Load(Path.Combine(_stateFileFolder, "DeviceConfiguration.xml"));
                // The XML is parsed through the object's own IDeviceConfigurationRepository
                // implementation, so the configuration passed in must implement that interface as
                // well.
                DeviceConfigurationModel deviceConfig = ((IDeviceConfigurationRepository)configuration).GetDeviceConfigFromXml(xmlDoc, false, false);

                configuration.SetWorkingConfiguration(new WorkingConfigurationModel(deviceConfig));

                // Get the files in the state directory.
                var directory = new DirectoryInfo(this.StateFolder);
                // Files that are not one of the two XML files and whose base name is a GUID known
                // to the configuration are treated as CallarelFile contents.
                foreach (var file in directory.GetFiles())
                {
                    // The base name is the file name minus its extension. A file written by
                    // SaveFileToState as the file ID plus .pdf gives back the ID text, while
                    // notes.txt gives notes, which fails to parse. For a file with no extension,
                    // Extension is empty and the whole name is parsed.
                    Guid callarelFileID;
                    // Ignore the 2 XML files.
                    if (file.Name == "DeviceConfiguration.xml" || file.Name == "WorkingConfigState.xml")
                        continue;

                    // Check for any other files and log them as info - but don't process them.
                    if (!Guid.TryParse(file.Name.Substring(0, file.Name.Length - file.Extension.Length), out callarelFileID))
                    {
                        _logger.Info("Unknown file found in Configuration State folder.  Ship:  {0}, File Name:  {1}", _shipCode, file.Name);
                        continue;
                    }
                    // Only a GUID that is a CallarelFileModel key in the restored configuration
                    // gets its data loaded. Other GUID-named files are logged and left on disk.
                    if (((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).CallarelFileModels.ContainsKey(callarelFileID) == false)
                    {
                        _logger.Info("CALLAREL File found in Configuration State folder, but not in the DeviceConfiguration.xml.  Ship:  {0}, File Name:  {1}", _shipCode, file.Name);
                        continue;
                    }

                        // Now load the file.
                        FileInfo configFile;
                        byte[] fileData, thumbnailData;

                        configuration.GetDataFromDiskFile(file.FullName, out configFile, out fileData, out thumbnailData);

                    // Set the appropriate fields in the CallarelFileModel:  filedata and thumbnail data, file size, hash, thumbnail size, filestore.
                    // These are not serialized in the DeviceConfiguration.xml file.
                    CallarelFileModel updatedModel = ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).CallarelFileModels[callarelFileID];
                    updatedModel.FileData = fileData;
                    // The size is the on-disk length cast to int, not a value read from the XML.
                    updatedModel.FileSize = (int)file.Length;
                    // The hash is recomputed from the bytes just read from disk.
                    updatedModel.Sha1Hash = ReferenceModel.GetSha1Hash(fileData);
                    updatedModel.ThumbnailData = thumbnailData;
                    // An empty or missing thumbnail gives null: 0 bytes gives null, while 2048
                    // bytes gives 2048.
                    updatedModel.ThumbnailSize = (thumbnailData != null && thumbnailData.Length != 0) ? thumbnailData.Length : (int?)null;
                    updatedModel.FileStore = CallarelFileStore.None;
                }

                // The same variable is reused for the second file. Every element read below must
                // be present, or the Element(...) call returns null and the loop or Parse throws
                // into the catch.
                xmlDoc = XDocument.Load(Path.Combine(_stateFileFolder, "WorkingConfigState.xml"));

                // Update the states of the Config Models.
                foreach (XElement element in xmlDoc.Root.Element("config_model_state").Elements())
                {
                    // The state text must be a CallarelModelState member name, as written by
                    // ToString in saveWorkingStateXml. The ConfigModels indexer throws for an ID
                    // that is not in the restored configuration, and both failures end in the
                    // catch below.
                    CallarelModelState state = (CallarelModelState)Enum.Parse(typeof(CallarelModelState), element.Element("state").Value);
                    Guid id = Guid.Parse(element.Attribute("id").Value);
                    ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels[id].State = state;
                }

                // Update the states of the device installations.
                foreach (XElement element in xmlDoc.Root.Element("device_installation_state").Elements())
                {
                    CallarelModelState state = (CallarelModelState)Enum.Parse(typeof(CallarelModelState), element.Element("state").Value);
                    // Device installations are matched on the device_installation_id attribute,
                    // not on an id attribute like config models.
                    Guid id = Guid.Parse(element.Attribute("device_installation_id").Value);
                    ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).DeviceInstallationModels[id].State = state;
                }
                // Get the deleted items
                // Config Models


                foreach (XElement cmXml in xmlDoc.Root.Element("deleted_config_models").Elements())
                {
                    // The type attribute holds the value of ConfigModelType at save time and must
                    // parse as a ConcreteType member name.
                    Guid cmId = Guid.Parse(cmXml.Attribute("id").Value);
                    ConcreteType type = (ConcreteType)Enum.Parse(typeof(ConcreteType), cmXml.Attribute("type").Value);

                    // determine the type of configModel model
                    ConfigModel cm = getStubConfigModelForDelete(cmId, type);
                    // The model passed to the delete carries only its ID and its concrete class;
                    // none of its other fields are restored.
                    configuration.DeleteWorkingConfigModel(cm);

                }

                foreach (XElement diXml in xmlDoc.Root.Element("deleted_device_installations").Elements())
                {
                    // Null comes back when either linked model is missing from the restored
                    // configuration, and that entry is then skipped without a log line.
                    DeviceInstallationModel deviceInst = getDeletedDeviceInstallationFromXml(diXml, configuration);
                    if (deviceInst != null)
                        configuration.DeleteDeviceInstallation(deviceInst);

                }

                // Get the list of expanded nodes.
                foreach (XElement idElement in xmlDoc.Root.Element("expanded_nodes").Elements())
                {
                    Guid id = Guid.Parse(idElement.Value);
                    // IDs are added to the existing ExpandedNodes collection, which is not cleared
                    // first here.
                    configuration.ExpandedNodes.Add(id);
                }

                // Get the Selected Node.
                configuration.SelectedNode = Guid.Parse(xmlDoc.Root.Element("selected_node").Value);

                // Set the workign configuration status
                ConfigurationStatus status = (ConfigurationStatus)Enum.Parse(typeof(ConfigurationStatus), xmlDoc.Root.Element("configuration_status").Value);
                configuration.SetConfigStatus(status);

                _logger.Info("Saved state restored to the Device Configuration.");

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered attempting to restore saved state to the working configuration.  Ship {0}", _shipCode);
                throw ex;
            }
        }


        /// <summary>
        /// Deletes every file, then every subfolder recursively, but keeps the state folder itself,
        /// so the folder the constructor created still exists. This method does not take _lock.
        /// </summary>
        public void DeleteSavedState()
        {

            // Delete all the files in the state folder and any subfolders.
            var directory = new DirectoryInfo(this.StateFolder);

            foreach (FileInfo file in directory.GetFiles())
                file.Delete();

            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }

        /// <summary>
        /// Returns true only when both XML files exist, load, have the expected root name and carry
        /// a ship_code attribute equal to this ship's code. For example, a DeviceConfiguration.xml
        /// saved for another ship code returns false before WorkingConfigState.xml is opened.
        /// </summary>
        public bool SavedStateExists()
        {
            bool result;

            // We only need to test if the two xml files are present.
            string configFileToCheck = Path.Combine(_stateFileFolder, "DeviceConfiguration.xml");

            try
            {
                if (!File.Exists(configFileToCheck))
                    return false;

                // Load the file and make sure it's the correct Saved State Document.
                XDocument stateDocument = XDocument.Load(configFileToCheck);
                if (stateDocument.Root == null || stateDocument.Root.Name != "device_configuration" ||
                    stateDocument.Root.Attribute("ship_code") == null || stateDocument.Root.Attribute("ship_code").Value != _shipCode)
                {
                    return false;
                }

                // Now check the working state file.
                configFileToCheck = Path.Combine(_stateFileFolder, "WorkingConfigState.xml");
                if (!File.Exists(configFileToCheck))
                    return false;


                // Load the file and make sure it's the correct Saved State Document.
                stateDocument = XDocument.Load(configFileToCheck);
                if (stateDocument.Root == null || stateDocument.Root.Name != "working_state" ||
                    stateDocument.Root.Attribute("ship_code") == null || stateDocument.Root.Attribute("ship_code").Value != _shipCode)
                {
                    return false;
                }
                result = true;
            }
            catch (Exception ex)
            {
                // configFileToCheck holds whichever file was being checked when the exception
                // occurred, so the log names that file.
                _logger.Error(ex, "Error encountered loading file {0} into an XDocument.", configFileToCheck);
                return false;
            }
            return result;

        }

        /// <summary>
        /// Writes the bytes as the file ID plus the extension of FileName, so report.pdf is stored
        /// as the ID followed by .pdf, the form RestoreState parses back to an ID. FileMode.Create
        /// overwrites an earlier copy with the same ID. This method does not take _lock.
        /// </summary>
        public void SaveFileToState(CallarelFileModel fileToSave)
        {
            string folder = this._stateFileFolder;
            Guid id = fileToSave.CallarelFileID;
            using (FileStream file = new FileStream(Path.Combine(folder, (id.ToString() + Path.GetExtension(fileToSave.FileName))), FileMode.Create, FileAccess.Write))
            {
                file.Write(fileToSave.FileData, 0, fileToSave.FileData.Length);
                file.Flush();
            }
        }



        #endregion 

        #region private methods

        /// <summary>
        /// Replaces any earlier file. SavedStateExists later accepts this file only if its root is
        /// device_configuration with a matching ship_code attribute.
        /// </summary>
        private void saveConfigXml(WorkingConfigurationModel workingConfigModel)
        {
            var configXml = ((DeviceConfigurationModel)workingConfigModel).GetDeviceConfigurationXml();
            File.WriteAllText(Path.Combine(_stateFileFolder, "DeviceConfiguration.xml"), configXml.ToString());
        }

        /// <summary>
        /// Method saves the working configuration state:  the states of the config models and
        /// device installations, the deleted items, the expanded and selected nodes and the status.
        /// </summary>
        /// <param name="configuration"></param>
        private void saveWorkingStateXml(IWorkingConfigurationRepository configuration)
        {

            // All key sets are copied to lists before the document is built, so the loops below
            // walk fixed snapshots.
            var configModels = ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels.Keys.ToList();
            var deviceInstallations = ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).DeviceInstallationModels.Keys.ToList();
            var deletedConfigModelIds = configuration.WorkingDeviceConfiguration.DeletedConfigModels.Keys.ToList();
            var deletedDeviceInstallationIds = configuration.WorkingDeviceConfiguration.DeletedDeviceInstallationModels.Keys.ToList();
            var expandedNodes = configuration.ExpandedNodes.ToList();
            var selectedNode = configuration.SelectedNode;
            var status = configuration.GetConfigStatus();
            string shipCode = ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).Ship.ShipCode;

            // Start making the document.
            XDocument stateDoc = new XDocument();
            // These element and attribute names are the ones RestoreState and SavedStateExists
            // read back, so a change on one side must be made on the other. ship_code comes from
            // the configuration's Ship, while SavedStateExists compares it with the code resolved
            // in the constructor.
            XElement stateRoot = new XElement("working_state",
                new XAttribute("ship_code", shipCode));

            // Save all the working state for the current configModels
            XElement configState = new XElement("config_model_state");
            foreach (var cmId in configModels)
            {
                var configModel = configuration.GetWorkingConfigModel(cmId);
                // IDs whose lookup returns null are left out, and after a restore those models
                // keep whatever state the configuration XML gave them.
                if (configModel != null)
                {
                    configState.Add(new XElement("config_model",
                        new XAttribute("id", cmId),
                        new XElement("state", configModel.State.ToString())));
                }
            }
            stateRoot.Add(configState);

            // Save all the working state for the device installations.
            configState = new XElement("device_installation_state");
            foreach (var diId in deviceInstallations)
            {
                if (((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).DeviceInstallationModels[diId] != null)
                {
                    configState.Add(new XElement("device_installation",
                        new XAttribute("device_installation_id", diId),
                        new XElement("state", ((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).DeviceInstallationModels[diId].State.ToString())));
                }
            }
            stateRoot.Add(configState);

            // For config models, we need the id and the type.
            XElement deletedCmElement = new XElement("deleted_config_models");
            // Only the ID and type are stored, which is what getStubConfigModelForDelete needs to
            // rebuild a stub on restore.
            foreach (var cmId in deletedConfigModelIds)
            {
                if (configuration.WorkingDeviceConfiguration.DeletedConfigModels[cmId] != null)
                {
                    deletedCmElement.Add(new XElement("config_model",
                        new XAttribute("id", cmId),
                        new XAttribute("type", configuration.WorkingDeviceConfiguration.DeletedConfigModels[cmId].ConfigModelType)));
                }
            }
            stateRoot.Add(deletedCmElement);

            // Deleted device installations - they are in a different list so we're going to save the entire record.
            XElement deletedDIElement = new XElement("deleted_device_installations");
            foreach (var diId in deletedDeviceInstallationIds)
            {
                var deletedDeviceInst = configuration.WorkingDeviceConfiguration.DeletedDeviceInstallationModels[diId];

                if (deletedDeviceInst != null)
                {
                    // The whole record is written, because RestoreState must rebuild the
                    // installation with its links to a sensor interface and a physical device.
                    deletedDIElement.Add(getDeletedDeviceInstallationXml(deletedDeviceInst));
                }
            }
            stateRoot.Add(deletedDIElement);

            // CallarelFiles - these will be serialized when the configuration file is saved.  The configuration xml
            // callarelFiles does not include the file data and thumbnails.

            // Expanded nodes.
            XElement expandedElement = new XElement("expanded_nodes");
            foreach (var nodeId in expandedNodes)
            {
                expandedElement.Add(new XElement("id", nodeId));
            }
            stateRoot.Add(expandedElement);

            // Selected Node
            expandedElement = new XElement("selected_node", selectedNode.ToString());
            stateRoot.Add(expandedElement);

            // Configuration status
            expandedElement = new XElement("configuration_status", status.ToString());
            stateRoot.Add(expandedElement);

            stateDoc.Add(stateRoot);

            //Save the state xml file
            File.WriteAllText(Path.Combine(_stateFileFolder, "WorkingConfigState.xml"), stateDoc.ToString());

        }

        /// <summary>
        /// Creates an empty instance of the concrete class named by type and sets only its ID. Only
        /// the sixteen ConcreteType values listed in the switch produce an instance.
        /// </summary>
        private ConfigModel getStubConfigModelForDelete(Guid configModelID, ConcreteType type)
        {
            ConfigModel result = null;
            switch (type)
            {
                case ConcreteType.ComInterfaceModel: result = new ComInterfaceModel(); break;
                case ConcreteType.PolledComInterfaceModel: result = new PolledComInterfaceModel(); break;
                case ConcreteType.NetworkInterfaceModel: result = new NetworkInterfaceModel(); break;
                case ConcreteType.DerivedInterfaceModel: result = new DerivedInterfaceModel(); break;
                case ConcreteType.SamosDerivedInterfaceModel: result = new SamosDerivedInterfaceModel(); break;
                case ConcreteType.ManualInterfaceModel: result = new ManualInterfaceModel(); break;

                case ConcreteType.DelimitedMessageDefModel: result = new DelimitedMessageDefModel(); break;
                case ConcreteType.FixedMessageDefModel: result = new FixedMessageDefModel(); break;
                case ConcreteType.NmeaMessageDefModel: result = new NmeaMessageDefModel(); break;
                case ConcreteType.DerivedMessageDefModel: result = new DerivedMessageDefModel(); break;

                case ConcreteType.DelimitedDataFieldDefModel: result = new DelimitedDataFieldDefModel(); break;
                case ConcreteType.DerivedDataFieldDefModel: result = new DerivedDataFieldDefModel(); break;
                case ConcreteType.FixedDataFieldDefModel: result = new FixedDataFieldDefModel(); break;

                case ConcreteType.DeviceImageModel: result = new DeviceImageModel(); break;
                case ConcreteType.StandardPhysicalDeviceModel: result = new StandardPhysicalDeviceModel(); break;
                case ConcreteType.TimeServerModel: result = new TimeServerModel(); break;
            }

            result.ID = configModelID;

            return result;
        }


        /// <summary>
        /// Stores the IDs of the sensor interface and physical device rather than the models
        /// themselves. removal_date goes through AddNullableElement because RemovalDate is
        /// nullable. These element names must match the ones getDeletedDeviceInstallationFromXml
        /// reads.
        /// </summary>
        private XElement getDeletedDeviceInstallationXml(DeviceInstallationModel deletedDeviceInst)
        {
            XElement diElement = new XElement("device_installation");
            diElement.Add(new XAttribute("device_installation_id", deletedDeviceInst.DeviceInstallationID));
            diElement.Add(new XElement("sensor_interface_id", deletedDeviceInst.SensorInterface.ID));
            diElement.Add(new XElement("physical_device_id", deletedDeviceInst.PhysicalDevice.ID));
            diElement.Add(new XElement("installation_date", XmlHelpers.GetXmlDateTimeString(deletedDeviceInst.InstallationDate)));
            XmlHelpers.AddNullableElement(diElement, "removal_date", deletedDeviceInst.RemovalDate, false);
            return diElement;
        }

        /// <summary>
        /// Reverses getDeletedDeviceInstallationXml. Both linked IDs must exist in the restored
        /// ConfigModels, otherwise null is returned. The models found are cast to
        /// SensorInterfaceModel and PhysicalDeviceModel, so each ID must refer to a model of that
        /// kind.
        /// </summary>
        public DeviceInstallationModel getDeletedDeviceInstallationFromXml(XElement deletedDeviceInstXml, IWorkingConfigurationRepository configuration)
        {
            // Treat the SensorInterface and PhysicalDevice as stubs.
            Guid sensorInterfaceID = Guid.Parse(deletedDeviceInstXml.Element("sensor_interface_id").Value);
            if (((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels.ContainsKey(sensorInterfaceID) == false)
                return null;

            Guid physicalDeviceID = Guid.Parse(deletedDeviceInstXml.Element("physical_device_id").Value);
            if (((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels.ContainsKey(physicalDeviceID) == false)
                return null;

            return new DeviceInstallationModel()
            {
                DeviceInstallationID = XmlHelpers.GetGuidValueFromAttribute(deletedDeviceInstXml, "device_installation_id"),
                SensorInterface = (SensorInterfaceModel)((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels[sensorInterfaceID],
                PhysicalDevice = (PhysicalDeviceModel)((DeviceConfigurationModel)configuration.WorkingDeviceConfiguration).ConfigModels[physicalDeviceID],
                InstallationDate = XmlHelpers.GetDateTimeValue(deletedDeviceInstXml, "installation_date"),
                RemovalDate = XmlHelpers.GetNullableDateTime(deletedDeviceInstXml, "removal_date")
            };
        }

        #endregion
    }
}
