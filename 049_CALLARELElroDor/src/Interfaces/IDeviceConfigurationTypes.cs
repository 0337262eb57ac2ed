using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Security.Principal;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Interfaces
{
    /// <summary>
    /// Interface for the common parts of the DeviceConfigurationRepository and WorkingConfigurationRepository
    /// </summary>
    public interface IDeviceConfigurationRepository
    {
        /// <summary>
        /// Static Reference model based reference tables and objects.
        /// </summary>
        ReferenceModel Reference { get; }

        /// <summary>
        /// All releases known to the repository; the current ones below can be scoped to a ship.
        /// </summary>
        IEnumerable<ConfigurationReleaseModel> ConfigurationReleases { get; }
        ConfigurationReleaseModel CurrentConfigurationRelease { get; }
        ConfigurationReleaseModel GetCurrentConfigurationReleaseForShip(int shipID);

        DeviceConfigurationModel CurrentDeviceConfiguration { get; }
        /// <summary>
        /// Gives a description of why the current configuration is invalid.
        /// </summary>
        string GetCurrentConfigInvalidMessage();
        DeviceConfigurationModel GetCurrentDeviceConfigurationForShip(int shipID);

        /// <summary>
        /// Keep track of which device configurations should use Display Name's instead of their actual
        /// sensor interface names on the diagnostics screens.  This only applies to PaRadisE systems.
        /// </summary>
        Dictionary<Guid, bool> UseDisplayNames { get; }

        /// <summary>
        /// The ignoreShipID flag allows fetching a release that belongs to a ship other than the
        /// current one.
        /// </summary>
        ConfigurationReleaseModel GetConfigurationRelease(Guid xmlReleaseID, bool ignoreShipID = false);
        DeviceConfigurationModel GetDeviceConfiguration(Guid xmlReleaseID);
        /// <summary>
        /// createNewGuids gives the parsed model fresh identifiers, so importing the same xml twice
        /// does not collide with existing IDs.
        /// </summary>
        DeviceConfigurationModel GetDeviceConfigFromXml(XDocument deviceConfigXml, bool createNewGuids, bool lockToShipInXML = false);
        DeviceConfigurationModel GetDeviceConfigFromRelease(ConfigurationReleaseModel release);
        /// <summary>
        /// messageSample is optional; when given it can supply the fields to add.
        /// </summary>
        void AddMissingDataFieldDefs(NmeaMessageDefModel nmeaMessageDefModel, string messageSample = null);

        /// <summary>
        /// Set the FSDB sync conflict flag.
        /// </summary>
        /// <param name="fsdbSyncStateXml">xml set to if a sync conflict exists or not</param>
        void SetFsdbSyncConflict(XElement fsdbSyncStateXml);

        /// <summary>
        /// Clear the sync conflict flag.
        /// </summary>
        /// <param name="shipID">ship  ID that is no longer in a sync conflict state</param>
        void ClearFsdbSyncConflict(int shipID);

        /// <summary>
        /// See if an FSDB sync conflict is present.
        /// </summary>
        /// <param name="shipID">ship to check if in FSDB sync conflict state</param>
        /// <returns>if FSDB sync conflict exists</returns>
        bool HasFsdbSyncConflict(int shipID);

        /// <summary>
        /// Write the configXml to a request for evaluation extract.  This contains the CFEVersion and the OnBoardVersion
        /// fields that aren't contained in a regular extracted configuration xml.
        /// </summary>
        /// <param name="configXml">xml to write out, adding the version values we need</param>
        /// <param name="outputFile">output xml file name to write out for evaluation</param>
        void WriteConfigEvaluationInfo(XDocument configXml, string outputFile);

        /// <summary>
        /// Returns data fields for one category in the order they should be listed.
        /// </summary>
        List<DataFieldDefinitionModel> GetOrderedCatRefDataSources(int dataFieldCategoryID);

        /// <summary>
        /// Get an ordered list of Latitude and Longitude pairs, ordered in a Lat/Lon pairing type
        /// as it should be displayed in the UI.  We have to consider matching Latitude and Longitude
        /// pairs as well as invalid N/S and E/W combinations - DD=ddmm shouldn't be in the list for example.
        /// This is based on the field with the lower of the two message_definition display orders.
        /// </summary>
        /// <returns>Lat/Lon pairs (includes invalid combinations that the user cannot select)</returns>
        List<LatLonDataFieldPair> GetOrderedLatLonCatRefDataSources();
        /// <summary>
        /// One overload reads the schema version from the document, the other takes it directly.
        /// </summary>
        ConfigXmlSchemaDefModel GetDeviceConfigSchemaDef(XDocument configXml);
        ConfigXmlSchemaDefModel GetDeviceConfigSchemaDef(string xmlSchemaVersion);
    }

    /// <summary>
    /// Interface for the ReferenceRepository.
    /// </summary>
    public interface IReferenceRepository
    {
        /// <summary>
        /// Static reference model instance for easy access to all reference tables and reference objects.
        /// </summary>
        ReferenceModel Reference { get; }
    }

    /// <summary>
    /// Interface for the working configuration repository.
    /// </summary>
    public interface IWorkingConfigurationRepository : IDeviceConfigurationRepository, IDisposable
    {
        /// <summary>
        /// Exposed so callers can share the same Entity Framework context and unit of work.
        /// </summary>
        DbContext Context { get; }

        ConfigurationValidation ConfigurationValidator { get; }

        IConfigurationStateManager StateManager { get; }

        WorkingConfigurationModel WorkingDeviceConfiguration { get; }

        /// <summary>
        /// UI tree state kept with the working configuration so it can be saved and restored.
        /// </summary>
        HashSet<Guid> ExpandedNodes { get; set; }
        Guid SelectedNode { get; set; }
        void SetWorkingConfiguration(WorkingConfigurationModel newWorkingConfiguration);
        /// <summary>
        /// The return value reports whether the save succeeded.
        /// </summary>
        bool SaveWorkingConfiguration();
        void ClearWorkingConfiguration();
        List<ConfigValidationError> ValidateWorkingConfiguration();
        /// <summary>
        /// Records the publishing user along with the release description.
        /// </summary>
        void PublishWorkingConfiguration(string releaseDescription, IPrincipal publishingUser);
        void ReloadWorkingConfiguration();
        /// <summary>
        /// Separate from ReloadWorkingConfiguration for use after the configuration is replaced by
        /// an FSDB pull.
        /// </summary>
        void ReloadWorkingConfigAfterFsdbPull();
        ConfigModel GetWorkingConfigModel(Guid id);
        void AddWorkingConfigModel(ConfigModel model);
        void EditWorkingConfigModel(ConfigModel model);
        void DeleteWorkingConfigModel(ConfigModel model);
        void AddDeviceInstallation(DeviceInstallationModel model);
        void EditDeviceInstallation(DeviceInstallationModel model);
        void DeleteDeviceInstallation(DeviceInstallationModel model);
        /// <summary>
        /// The optional positions select which NMEA data fields to create; null leaves the choice
        /// to the implementation.
        /// </summary>
        NmeaMessageDefModel AddNmeaMessageDef(string sentenceLabel, string displayName, SensorInterfaceModel parentInterface, int[] nmeaDataFieldPosToAdd = null);
        ConfigModelTemplateModel GetConfigModelTemplate(string sentenceLabel);
        DerivedMessageDefModel AddDerivedMessageDef(DerivedInterfaceModel parentInterface);
        void SerializeState();

        /// <summary>
        /// After doing a ConfigurationPull from an on-board app server from our ACQ
        /// module, we will at that time know if the configuration is in conflict
        /// with the FSDB or not.  Set the status flag now.
        /// </summary>
        /// <param name="status">config status</param>
        void SetConfigStatus(ConfigurationStatus status);

        /// <summary>
        /// Get a list of top-level physical device types present in the ship's configuration.
        /// These are the types that are installed directly onto the ship, not parts installed
        /// inside of them (the children).
        /// </summary>
        /// <returns>list of "top-level" physical device types</returns>
        IEnumerable<string> GetTopLevelPhysicalDeviceTypes();
        /// <summary>
        /// Unlike GetTopLevelPhysicalDeviceTypes, this covers every installed type.
        /// </summary>
        IEnumerable<string> GetInstalledPhysicalDeviceTypes();
        IEnumerable<PhysicalDeviceModel> GetPhysicalDevices(string physDeviceType);
        IEnumerable<SensorInterfaceModel> GetNotInstalledSensorInterfaces();
        IEnumerable<SensorInterfaceModel> GetInstalledSensorInterfaces(string physDeviceType);
        IEnumerable<DerivedInterfaceModel> GetDerivedInterfaces();
        IEnumerable<SamosDerivedInterfaceModel> GetSamosDerivedInterfaces();
        /// <summary>
        /// Both arguments are ref so the converted document can replace the caller's and feedback
        /// text can be appended; the result reports success.
        /// </summary>
        bool ConvertConfigurationXml(ref XDocument configXml, ref string userFeedback);
        void ConvertAllConfigurationReleases();
        ConfigurationStatus GetConfigStatus();

        /// <summary>
        /// Add the callarel file, if needed.  This determines if an identical file already exists in the database
        /// and if so, returns the matching ID to use it.  Otherwise, it adds the file to the database.
        /// </summary>
        /// <param name="file">file to add (if needed)</param>
        /// <param name="matchingFileFound">true if a matching file is already in the database - false if this one was added</param>
        void AddOrGetCallarelFile(CallarelFileModel file, out bool matchingFileFound);
        void LoadCallarelFileData(CallarelFileModel fileModel, bool loadFileData, bool loadThumbnailData);
        /// <summary>
        /// All outputs are returned through out parameters, including thumbnail bytes for graphic
        /// files.
        /// </summary>
        void GetDataFromDiskFile(string filePathAndName, out FileInfo fileInfo, out byte[] fileData, out byte[] thumbnailData);

        /// <summary>
        /// Save the given file to the app server's config\__STATE folder.
        /// </summary>
        /// <param name="fileToSave">existing file to save to the app server's config\__STATE folder.</param>
        void SaveFileToConfigState(CallarelFileModel fileToSave);

        /// <summary>
        /// Import a *.zip ship file, including sample data, shore side object data and file system
        /// files, if present.
        /// </summary>
        /// <param name="zipShipToImport">path and name of zip to import (we will create the specified ship anew and overwrite any existing stuff that already exists)</param>
        /// <param name="zipShipValid">if a zip ship validd/returns true, the file is validated first, prior to throwing any exception up for an invalid ship</param>
        /// <param name="userFeedback">any feeedback messages</param>
        bool ImportZipShip(string zipShipToImport, out bool zipShipValid, ref string userFeedback);

        /// <summary>
        /// Inflate the entire release model to the working configuration model and save it.
        /// </summary>
        /// <param name="xmlReleaseID">release ID</param>
        void InflateReleaseToWorkingConfiguration(Guid xmlReleaseID);

        /// <summary>
        /// Returns the zip ship as a string, whose content is set by the implementation.
        /// </summary>
        string GetZipShip();
    }
}
