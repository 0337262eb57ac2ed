/*
 * Loads, caches and queries ship device configurations that are stored as XML releases in the
 * database through Entity Framework, and writes a text evaluation report for a configuration
 * document. Release lookups go through getConfigurationReleases, which projects release rows and,
 * unless told not to, keeps only the ship ID from app settings; the release with the latest
 * timestamp is treated as current. Device configuration models are built by passing release XML to
 * DeviceConfigurationLoader, and the model for the current release is cached until a release with
 * a different XmlReleaseID becomes current. Each database access opens and disposes its own
 * context, so no connection is held between calls. The class also keeps one FSDB sync conflict row
 * per ship, adds template data field definitions that are missing from NMEA message definitions,
 * and resolves configuration schema definitions by XML version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

using NLog;

using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.FileRepository;


namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// Repository for the current device configuration. The order-of-precedence queries check
    /// whether the instance is a WorkingConfigurationRepository to decide which configuration they
    /// read.
    /// </summary>
    public class DeviceConfigurationRepository : IDeviceConfigurationRepository, IDisposable 
    {
        #region Class Variables

        /// <summary>
        /// One logger shared by every instance. It is used for trace output during construction and
        /// when conflict rows change.
        /// </summary>
        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cache for CurrentDeviceConfiguration. It is valid only while its XmlReleaseID matches
        /// the current release, and it is replaced when the two differ.
        /// </summary>
        private DeviceConfigurationModel _currentConfiguration;
        protected readonly ICallarelFileRepository _fileRepository;
        protected readonly IAppSettingsRepository _appSettings;
        protected readonly ReferenceModel _reference;
        /// <summary>
        /// Maps user ID to the UseDisplayNamesForID setting. It is filled once in the constructor
        /// and never reloaded, so settings saved later are not seen by this instance.
        /// </summary>
        private Dictionary<Guid, bool> _useDisplayNames;
        

        #endregion

        #region Constructors

        public DeviceConfigurationRepository(IReferenceRepository reference, 
                                             IAppSettingsRepository appSettingsRepository,
                                             ICallarelFileRepository fileRepo)
        {
            // Construction reads the database, so creating this repository needs a working
            // callarelEntities connection.
            _logger.Trace("Instantiating DeviceConfigurationRepository");
            _fileRepository = fileRepo;
            _reference = reference.Reference;
            _appSettings = appSettingsRepository;

            // Each user_setting row with this key becomes one entry. A null user_id fails the Guid
            // cast, a value other than "true" or "false" (case-insensitive) fails bool.Parse, and
            // a second row for the same user makes Dictionary.Add throw. Any of these stops
            // construction.
            _useDisplayNames = new Dictionary<Guid, bool>();
            using (var context = new callarelEntities())
            {
                foreach(var userSettingEntity in context.user_setting.Where(x => x.user_setting_key == "UseDisplayNamesForID"))
                    _useDisplayNames.Add((Guid)userSettingEntity.user_id, bool.Parse(userSettingEntity.user_setting_value));
            }
        }
        #endregion


        #region Public Methods
        public ReferenceModel Reference
        {
            // Taken from the reference repository once, in the constructor. Later changes to that
            // repository's Reference property are not picked up.
            get { return _reference; }
        }

        public IEnumerable<ConfigurationReleaseModel> ConfigurationReleases
        {
            get
            { 
                // ToList runs the query before the context is disposed at the end of the using
                // block. A deferred IQueryable could not be enumerated after that.
                using (var context = new callarelEntities())
                {
                    return getConfigurationReleases(context).ToList();
                }
            }
        }

        /// <summary>
        /// Gets the single latest configuration release based on release timestamp for the current ship ID.
        /// </summary>
        public ConfigurationReleaseModel CurrentConfigurationRelease
        {
            get
            {
                using (var context = new callarelEntities())
                {
                    // The ordering and FirstOrDefault run as one database query inside the
                    // context. The result is null when the current ship has no releases.
                    return getConfigurationReleases(context).OrderByDescending(r => r.ReleaseTimestamp)
                                                            .FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Gets the single latest configuration release based on release timestamp for a given ship ID.
        /// </summary>
        public ConfigurationReleaseModel GetCurrentConfigurationReleaseForShip(int shipID)
        {
            using (var context = new callarelEntities())
            {
                // ignoreShipID is true so the app-settings ship filter is not applied. Only the
                // shipID argument selects rows, which lets this method read releases for a ship
                // other than the current one.
                return getConfigurationReleases(context, true).Where(r => r.ShipID == shipID)
                                                              .OrderByDescending(r => r.ReleaseTimestamp)
                                                              .FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets the a device config model built from the the latest version of our configuration.
        /// </summary>
        public DeviceConfigurationModel CurrentDeviceConfiguration
        {
            get
            {
                // Returns null both when the ship has no releases and when an invalid-config
                // marker row exists. The cached model is left in place in either case.
                if (currentConfigReleaseIsNull())
                    return null;

                // Current configuration already set and last used xml release ID matches the current release, so return it.
                if (_currentConfiguration != null && _currentConfiguration.XmlReleaseID == CurrentConfigurationRelease.XmlReleaseID)
                    return _currentConfiguration;

                // Look up the device configuration based on the current configuration release xml release ID and build the configuration,
                _currentConfiguration = GetDeviceConfigFromRelease(CurrentConfigurationRelease);

                // The rebuilt model is kept in _currentConfiguration. Later calls return that same
                // instance until a release with a different XmlReleaseID becomes current.
                return _currentConfiguration;
            }
        }


        /// <summary>
        /// Returns true when the current ship has zero rows in configuration_xml_release, or when a
        /// current_config_xml_invalid row exists for it. The count check comes first, so the
        /// invalid table is queried only when at least one release exists.
        /// </summary>
        private bool currentConfigReleaseIsNull()
        {
            int shipID = _appSettings.GetCurrentShipID();
            using (var context = new callarelEntities())
            {
                // If no configuration releases, return true
                if (context.configuration_xml_release.Count(r => r.ship_id == shipID) == 0)
                    return true;

                return context.current_config_xml_invalid.FirstOrDefault(c => c.ship_id == shipID) != null;
            }
        }

        /// <summary>
        /// Returns the HTML user message from the ship's invalid-config row. The result is null
        /// when no such row exists, which matches the case where currentConfigReleaseIsNull finds
        /// no invalid marker.
        /// </summary>
        public string GetCurrentConfigInvalidMessage()
        {
            using (var context = new callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();
                var currentConfigXmlInvalid = context.current_config_xml_invalid.FirstOrDefault(c => c.ship_id == shipID);
                return currentConfigXmlInvalid?.user_message_html;
            }
        }

        /// <summary>
        /// Gets the a device config model built from the the latest version of our configuration.
        /// </summary>
        public DeviceConfigurationModel GetCurrentDeviceConfigurationForShip(int shipID)
        {
            // Look up the latest configuration release xml release ID by timestamp using the ship ID,
            // then look up the device configuration based on that xml release ID and build the configuration,
            return GetDeviceConfigFromRelease(GetCurrentConfigurationReleaseForShip(shipID));
        }

        /// <summary>
        /// Gets a list of user IDs and whether they use display names or file names for identifiers
        /// </summary>
        public Dictionary<Guid, bool> UseDisplayNames
        {
            // Returns the repository's own dictionary instance, so changes made by a caller are
            // visible to this repository.
            get { return _useDisplayNames; }
        }

        /// <summary>
        /// Gets a single configuration release for a given configuration release ID and optionally a ship ID.
        /// </summary>
        public virtual ConfigurationReleaseModel GetConfigurationRelease(Guid xmlReleaseID, bool ignoreShipID = false)
        {
            // With ignoreShipID false, only releases of the current app-settings ship can match.
            // The same ID under another ship gives null.
            using (var context = new callarelEntities())
            {
                IQueryable<ConfigurationReleaseModel> configReleaseEntities = getConfigurationReleases(context, ignoreShipID);
                
                return configReleaseEntities.FirstOrDefault(x => x.XmlReleaseID == xmlReleaseID);
            }
        }

        /// <summary>
        /// Gets a single device configuration model based on the release xml release ID.
        /// </summary>
        public virtual DeviceConfigurationModel GetDeviceConfiguration(Guid xmlReleaseID)
        {
            // Uses the default ignoreShipID of false, so a release that belongs to a different
            // ship returns null here.
            var releaseModel = GetConfigurationRelease(xmlReleaseID);

            if (releaseModel != null)
                return GetDeviceConfigFromRelease(releaseModel);
            else
                return null;
        }

        /// <summary>
        /// Gets a device configuration from a configuration XML file or XML object.
        /// </summary>
        public DeviceConfigurationModel GetDeviceConfigFromXml(XDocument deviceConfigXml, bool createNewGuids, bool lockToShipInXML = false)
        {
            // A null document gives a null model instead of an empty one.
            if (deviceConfigXml == null) return null;

            var deviceConfig = new DeviceConfigurationModel();
            // The loader fills deviceConfig in place. The model returned is the same object that
            // was passed to the loader.
            var loader = new DeviceConfigurationLoader(deviceConfig, _appSettings);
            loader.LoadFromXml(deviceConfigXml, createNewGuids, lockToShipInXML);
            return deviceConfig;
        }


        /// <summary>
        /// Gets the <see cref="DeviceConfigurationModel" /> from the release
        /// </summary>
        /// <param name="release">The release.</param>
        /// <returns>A <see cref="DeviceConfigurationModel" /></returns>
        public DeviceConfigurationModel GetDeviceConfigFromRelease(ConfigurationReleaseModel release)
        {
            // A null release gives null, so callers can pass a possibly-missing release straight
            // from a FirstOrDefault lookup.
            if (release == null)
                return null;

            // createNewGuids is false, so the loader is asked to keep the IDs stored in the
            // release XML. Lookups by those IDs can then match the released configuration.
            var deviceConfig = GetDeviceConfigFromXml(release.DeviceConfigurationXml, false);

            // The delta model is attached only when the release carries delta XML. Otherwise
            // ConfigurationDelta keeps whatever value the new model starts with.
            if(release.ReleaseDeltaXml != null)
                deviceConfig.ConfigurationDelta = new ConfigurationDeltaModel(release.ReleaseDeltaXml);

            return deviceConfig;
        }


        /// <summary>
        /// Adds any missing Data Field Definitions due to optional NMEA field configuration
        /// </summary>
        /// <param name="nmeaMessageDefModel"></param>
        /// <param name="messageSample"></param>
        public void AddMissingDataFieldDefs(NmeaMessageDefModel nmeaMessageDefModel, string messageSample = null)
        {
            // The template is chosen by the name of the sentence label's selected reference model.
            // A message with no matching template is left unchanged.
            var configModelTemplateModel = DeviceConfigurationLoader.GetConfigModelTemplate(nmeaMessageDefModel.SentenceLabel.SelectedRefModel.Name);
            if (configModelTemplateModel == null) return;

            var modelTemplateXml = configModelTemplateModel.TemplateXml;
            // Starts as true so that, when no sample is given, every template field, including the
            // FAA mode field, is treated as present.
            bool hasFaaModeInd = true;
            // The template's has_optional_faa_mode_ind element must hold a boolean string. If the
            // element is missing, reading its Value throws.
            bool handleFaaMode = bool.Parse(modelTemplateXml.Element("has_optional_faa_mode_ind").Value);
            int faaModeIndFieldPosition = 0;

            if (handleFaaMode && !String.IsNullOrEmpty(messageSample))
            {
                // Only a non-empty sample can show whether the optional field is actually sent.
                // The out value gives the template position treated as the FAA mode field.
                hasFaaModeInd = hasOptionalFaaModeInd(modelTemplateXml.Element("message_definition"), messageSample, out faaModeIndFieldPosition);
            }

            // New Owner relationships get order numbers that continue after the existing
            // definitions. For example, with 5 existing fields, the added ones get 5, 6 and so on.
            short currRelationshipOrderInParent = (short)nmeaMessageDefModel.DataFieldDefinitions.Count();

            foreach (XElement dataFieldDefinition in modelTemplateXml.Descendants("data_field_definition"))
            {
                // Each template data_field_definition must have a numeric data_field_position,
                // otherwise int.Parse throws.
                int fieldPosition = int.Parse(dataFieldDefinition.Element("data_field_position").Value);

                // Adding fields based on the template, the message, and the id is the most elegant and easy way to do this
                // without getting too bogged down with field positions since they are subject to change.
                if (!nmeaMessageDefModel.DataFieldDefinitions.Any(dd => ((DelimitedDataFieldDefModel)dd).DataFieldPosition == fieldPosition))
                {
                    //Check for the optional faa field
                    if (!handleFaaMode || hasFaaModeInd || (fieldPosition != faaModeIndFieldPosition))
                    {
                        var dataFieldDefinitionModel = new DelimitedDataFieldDefModel();
                        dataFieldDefinitionModel.LoadXml(dataFieldDefinition);
                        // A fresh ID, as AddNmeaMessageDef gives, so the template can serve more than one message.
                        dataFieldDefinitionModel.ID = Guid.NewGuid();
                        dataFieldDefinitionModel.Ship = nmeaMessageDefModel.Ship;
                        // Links are made in both directions: the new field is OwnedBy the message
                        // with order 0, and the message Owns the field at the next free order.
                        dataFieldDefinitionModel.Relationships.Add(new RelationshipModel(nmeaMessageDefModel, RelationshipType.OwnedBy, 0, ""));
                        nmeaMessageDefModel.Relationships.Add(new RelationshipModel(dataFieldDefinitionModel, RelationshipType.Owner, currRelationshipOrderInParent++, ""));
                    }
                }
            }
        }

        public void SetFsdbSyncConflict(XElement fsdbSyncStateXml)
        {
            // The XML must carry a numeric ship_id attribute, which is the key for the conflict
            // row.
            int shipID = int.Parse(fsdbSyncStateXml.Attribute("ship_id").Value);
            using (var context = new callarelEntities())
            {
                // Find looks the row up by key with shipID, so each ship has at most one conflict
                // row, and setting a conflict again overwrites it.
                fsdb_sync_release_conflict conflictEntity = context.fsdb_sync_release_conflict.Find(shipID);
                if (conflictEntity == null)
                {
                    _logger.Trace("Adding FSDB Sync release conflict for ship {0}.", shipID);
                    conflictEntity = new fsdb_sync_release_conflict();
                    conflictEntity.ship_id = shipID;
                    conflictEntity.fsdb_sync_state_xml = fsdbSyncStateXml.ToString();
                    // The timestamp is in UTC and is refreshed on every set, whether the row is
                    // inserted or updated.
                    conflictEntity.set_timestamp = DateTime.UtcNow;
                    context.Set<fsdb_sync_release_conflict>().Add(conflictEntity);
                }
                else
                {
                    _logger.Trace("Updating FSDB Sync release conflict for ship {0}.", shipID);
                    conflictEntity.fsdb_sync_state_xml = fsdbSyncStateXml.ToString();
                    conflictEntity.set_timestamp = DateTime.UtcNow;
                    // The entity is marked Modified explicitly, so SaveChanges writes an update
                    // for the row.
                    context.Entry(conflictEntity).State = System.Data.Entity.EntityState.Modified;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes any FSDB sync state conflicts for a ship.
        /// </summary>
        /// <param name="shipID"></param>
        public void ClearFsdbSyncConflict(int shipID)
        {
            using (var context = new callarelEntities())
            {
                // Clearing a ship that has no conflict row does nothing and does not call
                // SaveChanges.
                var conflictEntity = context.fsdb_sync_release_conflict.Find(shipID);
                if(conflictEntity != null)
                {
                    _logger.Trace("Clearing FSDB Sync release conflict for ship {0}.", shipID);
                    context.Entry(conflictEntity).State = System.Data.Entity.EntityState.Deleted;
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Returns whether any FSDB sync state conflicts exist for a ship.
        /// </summary>
        /// <param name="shipID"></param>
        public bool HasFsdbSyncConflict(int shipID)
        {
            using (var context = new callarelEntities())
            {
                // Returns true when a conflict row exists for the ship, whatever its stored XML
                // contains.
                var conflictEntity = context.fsdb_sync_release_conflict.Find(shipID);
                return conflictEntity != null;
            }
        }

        /// <summary>
        /// Writes a file that lists "Other" reference values and Lat/Lon categories are without
        /// defined formats for purposes of evaluating new configuration file for potential FSDB
        /// changes.
        /// </summary>
        /// <param name="configXml"></param>
        /// <param name="outputFile"></param>
        public void WriteConfigEvaluationInfo(XDocument configXml, string outputFile)
        {
            // Maps model type names to readable headings in section 1. Type names without an entry
            // are printed as they stand.
            Dictionary<string, string> configModelElements = new Dictionary<string, string>();
            configModelElements.Add("DataFieldDefinitionModel", "Data Field Definition");
            configModelElements.Add("NmeaMessageDefModel", "NMEA Message Definition");
            configModelElements.Add("PhysicalDeviceModel", "Physical Device");
            string tab = "   ";
            int sectionIndex, subsectionIndex, pageIndex;
            int subsectionStartingLine;
            bool hasRows = false;

            // File.CreateText overwrites any existing file at outputFile. The writer is disposed,
            // and the text flushed, when the using block ends.
            using (var outfile = File.CreateText(outputFile))
            {
                // Valid Reference values first
                sectionIndex = 1;
                outfile.WriteLine($"{sectionIndex}.  Reference Values set to 'Other'");
                string lastElement = "";
                string lastProperty = "";

                subsectionIndex = 0;
                subsectionStartingLine = 0;
                // The report is a numbered outline. A parent heading is written each time
                // ParentModelTypeName changes, so properties for the same parent are grouped only
                // when they arrive next to each other in UserEditableRefProperties.
                foreach (var refProperty in _reference.UserEditableRefProperties)
                {
                    var currentElement = refProperty.ParentModelTypeName;
                    if (currentElement != lastElement)
                    {
                        string parentName;
                        if (!configModelElements.TryGetValue(refProperty.ParentModelTypeName, out parentName))
                            parentName = refProperty.ParentModelTypeName;

                        outfile.WriteLine($"{tab}{sectionIndex}.{++subsectionIndex}  {parentName}s");
                        lastElement = currentElement;
                        // The property counter restarts under each new parent heading, giving
                        // numbers such as 1.2.1 and 1.2.2.
                        subsectionStartingLine = 0;
                    }

                    var currentProperty = refProperty.PropertyName;
                    if (currentProperty != lastProperty)
                    {
                        outfile.WriteLine($"{tab}{tab}{sectionIndex}.{subsectionIndex}.{++subsectionStartingLine}  {currentProperty}");
                        lastProperty = currentProperty;
                    }

                    pageIndex = 0;
                    hasRows = false;
                    foreach (var xElement in configXml.Descendants(refProperty.XmlElementName))
                    {
                        // Values starting with "Other" are listed. The parent element must also
                        // have name, display_name and other_<element> children, because a missing
                        // child throws when its Value is read.
                        if (xElement.Value.StartsWith("Other"))
                        {
                            hasRows = true;
                            // Add 1 to the page index since we are starting at 0.
                            string indentStr = $"{tab}{tab}{tab}{sectionIndex}.{subsectionIndex}.{subsectionStartingLine}.{++pageIndex}";
                            string configElementStr = $"{xElement.Parent.Element("name").Value} ({xElement.Parent.Element("display_name").Value})";
                            string userEntryStr = xElement.Parent.Element($"other_{refProperty.XmlElementName}").Value;

                            outfile.WriteLine($"{indentStr}  {configElementStr}");
                            outfile.WriteLine($"{tab}{tab}{tab}{tab}Selected Value:  {xElement.Value}");
                            outfile.WriteLine($"{tab}{tab}{tab}{tab}User-Entered Value:  {userEntryStr}");
                        }
                    }
                    // A property with no matching elements still gets one numbered "None" line, so
                    // every heading has at least one entry.
                    if (!hasRows)
                    {
                        outfile.WriteLine($"{tab}{tab}{tab}{sectionIndex}.{subsectionIndex}.{subsectionStartingLine}.{++pageIndex}  None");
                    }
                    
                }
                
                // Items without Lat/Long formats
                sectionIndex = 2;
                hasRows = false;
                outfile.WriteLine("");
                outfile.WriteLine($"{sectionIndex}.  Items Needing Latitude or Longitude Formats");
                outfile.WriteLine($"{tab}{sectionIndex}.1  Missing Latitude Formats");
                pageIndex = 0;
                // Lists fields in the Latitude category whose parent has no latitude_format
                // element or has an empty one.
                foreach (var xElement in configXml.Descendants("data_field_category").Where(
                    (c => c.Value == "Latitude" && (c.Parent.Element("latitude_format") == null || String.IsNullOrEmpty(c.Parent.Element("latitude_format").Value)))))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  {xElement.Parent.Element("name").Value} ({xElement.Parent.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  None");
                }

                hasRows = false;
                outfile.WriteLine($"{tab}{sectionIndex}.2  Missing Longitude Formats");
                pageIndex = 0;
                // Same check for Longitude, using the longitude_format sibling element.
                foreach (var xElement in configXml.Descendants("data_field_category").Where(
                    (c => c.Value == "Longitude" && (c.Parent.Element("longitude_format") == null || String.IsNullOrEmpty(c.Parent.Element("longitude_format").Value)))))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  {xElement.Parent.Element("name").Value} ({xElement.Parent.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  None");
                }

                // Items without Datetime or Time formats
                sectionIndex = 3;
                hasRows = false;
                outfile.WriteLine("");
                outfile.WriteLine($"{sectionIndex}.  Items Needing Datetime or Time Formats");
                outfile.WriteLine($"{tab}{sectionIndex}.1  Missing Datetime Formats");
                pageIndex = 0;
                // Lists Datetime-category fields whose datetime_value_format element is missing or
                // empty.
                foreach (var xElement in configXml.Descendants("data_field_category").Where(
                    (c => c.Value == "Datetime" && (c.Parent.Element("datetime_value_format") == null || String.IsNullOrEmpty(c.Parent.Element("datetime_value_format").Value)))))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  {xElement.Parent.Element("name").Value} ({xElement.Parent.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  None");
                }

                hasRows = false;
                outfile.WriteLine($"{tab}{sectionIndex}.2  Missing Time Formats");
                pageIndex = 0;
                // Lists Time-category fields whose time_value_format element is missing or empty.
                foreach (var xElement in configXml.Descendants("data_field_category").Where(
                    (c => c.Value == "Time" && (c.Parent.Element("time_value_format") == null || String.IsNullOrEmpty(c.Parent.Element("time_value_format").Value)))))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  {xElement.Parent.Element("name").Value} ({xElement.Parent.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  None");
                }

                // Uninstalled Interfaces and Physical Devices
                sectionIndex = 4;
                hasRows = false;
                outfile.WriteLine("");
                outfile.WriteLine($"{sectionIndex}.  Uninstalled Items");
                outfile.WriteLine($"{tab}{sectionIndex}.1  Sensor Interfaces");
                pageIndex = 0;
                // Only COM, Polled COM and Network interfaces with no device_installation child
                // are listed. Every sensor_interface must have a sensor_interface_type child, or
                // reading its Value throws.
                foreach (var xElement in configXml.Descendants("sensor_interface").Where
                    (e => (e.Element("sensor_interface_type").Value == "COM" 
                        || e.Element("sensor_interface_type").Value == "Polled COM"
                        || e.Element("sensor_interface_type").Value == "Network")
                       && e.Element("device_installation") == null))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  {xElement.Element("name").Value} ({xElement.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  None");
                }

                hasRows = false;
                outfile.WriteLine($"{tab}{sectionIndex}.2  Physical Devices");
                pageIndex = 0;
                // Excludes Time Server devices and any physical_device nested directly inside
                // another physical_device, so only outer devices are listed.
                foreach (var xElement in configXml.Descendants("physical_device")
                    .Where(e => e.Element("physical_device_type").Value != "Time Server"
                        && e.Parent.Name != "physical_device"))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  {xElement.Element("name").Value} ({xElement.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.2.{++pageIndex}  None");
                }

                // Timeouts not standard 30 seconds
                sectionIndex = 5;
                hasRows = false;
                outfile.WriteLine("");
                outfile.WriteLine($"{sectionIndex}.  Timeouts that are not the Standard 30 seconds");
                outfile.WriteLine($"{tab}{sectionIndex}.1  Sensor Interfaces");
                pageIndex = 0;
                // Lists COM, Polled COM and Network interfaces that have no device_installation
                // child.
                foreach (var xElement in configXml.Descendants("sensor_interface").Where
                    (e => (e.Element("sensor_interface_type").Value == "COM" 
                        || e.Element("sensor_interface_type").Value == "Polled COM"
                        || e.Element("sensor_interface_type").Value == "Network")
                       && e.Element("device_installation") == null))
                {
                    hasRows = true;
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  {xElement.Element("name").Value} ({xElement.Element("display_name").Value})");
                }
                if (!hasRows)
                {
                    outfile.WriteLine($"{tab}{tab}{sectionIndex}.1.{++pageIndex}  None");
                }

                // Output Display Name to System Name Reference
                sectionIndex = 6;
                hasRows = false;
                outfile.WriteLine("");
                outfile.WriteLine($"{sectionIndex}.  Display Name to System Name Reference");
                // Maps the heading text to the XML element name. The subsections are numbered in
                // the order the entries are enumerated.
                var keys = new Dictionary<string, string>();
                keys.Add("Sensor Interface", "sensor_interface");
                keys.Add("Message Definition", "message_definition");
                keys.Add("Data Field Definition", "data_field_definition");
                keys.Add("Physical Device", "physical_device");
                

                lastElement = "";
                subsectionIndex = 0;
                foreach (var key in keys)
                {
                    outfile.WriteLine($"{tab}{sectionIndex}.{++subsectionIndex}  {key.Key}s");

                    foreach (var xElement in configXml.Descendants(key.Value))
                    {
                        // Exclude lat/lon direction field validation type
                        if (xElement.HasElements)
                        {
                            // The display name is left-aligned and padded to 65 characters so the
                            // system names line up in one column.
                            outfile.WriteLine($"{tab}{tab}{tab}Display Name:  " + 
                                              $"{xElement.Element("display_name").Value,-65}" + 
                                              $"System Name:  {xElement.Element("name").Value}");
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Holds no disposable resources, because every database context is created and disposed
        /// inside the method that uses it.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Order of Precedence Queries

        /// <summary>
        /// Returns an ordered list of DataFieldDefinitionModel for a given Data Field Category ID that are included 
        /// as reference data sources.  For the Lat or Lon category IDs the fields are taken from the associated 
        /// Lat/Lon pairs.
        /// </summary>
        /// <param name="dataFieldCategoryID">The data field category ID, located in the RefModel</param>
        /// <returns />
        public List<DataFieldDefinitionModel> GetOrderedCatRefDataSources(int dataFieldCategoryID)
        {
            DeviceConfigurationModel deviceConfigModel;
            //  Get the correct device configuration model: the working device configuration if this is the working device 
            //  configuration repository, or the current device configuration if this is the current device configuration 
            //  repository.
            if (this is WorkingConfigurationRepository)
                deviceConfigModel = ((WorkingConfigurationRepository)this).WorkingDeviceConfiguration;
            else
                deviceConfigModel = this.CurrentDeviceConfiguration;

            // With no usable configuration, an empty list is returned instead of null, so callers
            // can enumerate the result directly.
            if (deviceConfigModel == null)
                return new List<DataFieldDefinitionModel>();

            List<DataFieldDefinitionModel> retList = null;
            switch (dataFieldCategoryID)
            {
                // Category 6 is the latitude field of each pair and 7 the longitude field, as
                // built in GetOrderedLatLonCatRefDataSources. Both lists come from the same pair
                // ordering, so the item at index i in each list belongs to the same message.
                case 6:
                    retList =  GetOrderedLatLonCatRefDataSources().Select(m => (DataFieldDefinitionModel)m.LatitudeDataField).ToList();
                    break;
                case 7:
                    retList = GetOrderedLatLonCatRefDataSources().Select(m => (DataFieldDefinitionModel)m.LongitudeDataField).ToList();
                    break;
                default:
                    // Keeps data field definitions in the requested category that are enabled
                    // under all owners and marked as reference sources. They are sorted by
                    // ReferenceOrderInCat, with ID breaking ties so that equal orders always come
                    // out in the same sequence.
                    retList = deviceConfigModel.ConfigModels.Values.Where(
                        m => m is DataFieldDefinitionModel 
                          && ((DataFieldDefinitionModel)m).Category.SelectedRefModel.ID == dataFieldCategoryID 
                          && ((DataFieldDefinitionModel)m).IsEnabledAllOwners 
                          && ((DataFieldDefinitionModel)m).IsIncludedAsRefDataSourceForCat).Cast<DataFieldDefinitionModel>().OrderBy(m => m.ReferenceOrderInCat).ThenBy(m => m.ID).ToList();
                    break;
            }

            return retList;
        }

        /// <summary>
        /// Returns an ordered list of LatLonDataFieldPair objects that contains associated Latitude and Longitude Data Field Definition Models.
        /// </summary>
        /// <returns>List of LatLonDataFieldPairs sorted by the latitude field's ReferenceOrderInCat value</returns>
        public List<LatLonDataFieldPair> GetOrderedLatLonCatRefDataSources()
        {
            DeviceConfigurationModel deviceConfigModel;
            //  Get the correct device configuration model: the working device configuration if this is the working device 
            //  configuration repository, or the current device configuration if this is the current device configuration 
            //  repository.
            if (this is WorkingConfigurationRepository)
                deviceConfigModel = ((WorkingConfigurationRepository)this).WorkingDeviceConfiguration;
            else
                deviceConfigModel = this.CurrentDeviceConfiguration;

            if (deviceConfigModel == null)
                return new List<LatLonDataFieldPair>();

            // Keeps enabled message definitions that have fields in both category 6 and category
            // 7, where the first field of each category is marked as a reference source. A pair is
            // built from those first fields and ordered by the latitude field's
            // ReferenceOrderInCat, then by message ID.
            return deviceConfigModel.ConfigModels.Values.Where(m => m is MessageDefinitionModel && ((MessageDefinitionModel)m).IsEnabledAllOwners)
                                                        .Cast<MessageDefinitionModel>().Where(m => m.DataFieldDefinitions.Select(
                                                            d => d.Category.SelectedRefModel.ID).Contains(6)
                                                            && m.DataFieldDefinitions.Select(d => d.Category.SelectedRefModel.ID).Contains(7)
                                                            && m.DataFieldDefinitions.First(d => d.Category.SelectedRefModel.ID == 6).IsIncludedAsRefDataSourceForCat
                                                            && m.DataFieldDefinitions.First(d => d.Category.SelectedRefModel.ID == 7).IsIncludedAsRefDataSourceForCat)
                                                      .Select(m => new LatLonDataFieldPair
                                                      {
                                                          ParentMessageDefID = m.ID,
                                                          LatitudeDataField = m.DataFieldDefinitions.First(d => d.Category.SelectedRefModel.ID == 6),
                                                          LongitudeDataField = m.DataFieldDefinitions.First(d => d.Category.SelectedRefModel.ID == 7)
                                                      }).OrderBy(m => m.LatitudeDataField.ReferenceOrderInCat).ThenBy(m => m.ParentMessageDefID).ToList();

        }

        #endregion

        #region Device Configuration XML Schema Def Retrieval

        /// <summary>
        /// Returns a configuration schema definition based on the version number of the configuration provided.
        /// </summary>
        /// <param name="configXml">The configuration XML to check.</param>
        /// <returns>Null if not found or the configuration schema def model if found.</returns>
        public ConfigXmlSchemaDefModel GetDeviceConfigSchemaDef(XDocument configXml)
        {
            // The root element name picks how the schema key is found. Versioned documents use
            // their xml_version attribute, older roots map to fixed keys, and any other root gives
            // null.
            switch(configXml.Root.Name.LocalName)
            {
                case "device_configuration":
                    var versionAttrib = configXml.Root.Attribute("xml_version");
                    if (versionAttrib == null)
                        return GetDeviceConfigSchemaDef("PreVersion_device_configuration_Root");
                    else
                        return GetDeviceConfigSchemaDef(versionAttrib.Value);
                case "DeviceConfiguration":
                    return GetDeviceConfigSchemaDef("PreVersion_DeviceConfiguration_Root");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns a configuration schema definition based on the version number of the configuration provided.
        /// </summary>
        /// <param name="xmlSchemaVersion">The version number to check for.</param>
        /// <returns>Null if not found or the configuration schema def model if found.</returns>
        public ConfigXmlSchemaDefModel GetDeviceConfigSchemaDef(string xmlSchemaVersion)
        {
            // Returns the first reference schema definition whose Version equals the key, or null
            // when none matches.
            return _reference.ConfigXmlSchemaDefinitions.Values.FirstOrDefault(x => x.Version == xmlSchemaVersion);
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Returns a query of configuration releases for the current ship id, including the ability to
        /// ignore the current ship ID.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ignoreShipID"></param>
        protected IQueryable<ConfigurationReleaseModel> getConfigurationReleases(callarelEntities context, bool ignoreShipID = false)
        {
            // The ship ID is read from app settings on every call, so a change in the setting
            // affects the next query.
            int shipID = _appSettings.GetCurrentShipID();
            // The projection stays an IQueryable, so filters, ordering and FirstOrDefault added by
            // callers run in the database. The query must be enumerated before the caller's
            // context is disposed.
            IQueryable<ConfigurationReleaseModel> configReleaseEntities = context.configuration_xml_release.Select(
                                                                       releaseEntity => new ConfigurationReleaseModel()
                                                                       {
                                                                           XmlReleaseID = releaseEntity.xml_release_id,
                                                                           ShipID = releaseEntity.ship_id,
                                                                           ReleaseDescription = releaseEntity.release_description,
                                                                           ReleaseTimestamp = releaseEntity.release_timestamp,
                                                                           ReleasedByUser = releaseEntity.released_by_user,
                                                                           AcqMachineName = releaseEntity.acq_machine_name
                                                                       });


            // By default only the current ship's releases are returned. With ignoreShipID true,
            // all ships are returned.
            if (!ignoreShipID)
                configReleaseEntities = configReleaseEntities.Where(r => r.ShipID == shipID);

            return configReleaseEntities;
        }

        private bool hasOptionalFaaModeInd(XElement nmeaMessageDefXml, string nmeaMessage, out int faaModeIndFieldPosition)
        {
            // Takes the highest template position among data fields and lat/lon direction fields,
            // and treats that position as the FAA mode field. A template with no
            // data_field_position elements makes Max throw.
            int maxDataFieldPosition = nmeaMessageDefXml.Descendants("data_field_position").Select(x => int.Parse(x.Value)).Max();
            int maxLatLonFieldPosition = 0;

            if  (nmeaMessageDefXml.Descendants("lat_lon_direction_field_position").Count() > 0)
                maxLatLonFieldPosition = nmeaMessageDefXml.Descendants("lat_lon_direction_field_position").Select(x => int.Parse(x.Value)).Max();            

            maxDataFieldPosition = (maxLatLonFieldPosition > maxDataFieldPosition) ? maxLatLonFieldPosition : maxDataFieldPosition;

            faaModeIndFieldPosition = maxDataFieldPosition;
            // Split puts the sentence header in element 0, so position p needs more than p parts.
            // For example, with max position 7, a header plus 7 fields gives 8 parts and returns
            // true; a header plus 6 fields gives 7 parts and returns false.
            return nmeaMessage.Split(',').Length > maxDataFieldPosition;
        }
        #endregion
    }
}
