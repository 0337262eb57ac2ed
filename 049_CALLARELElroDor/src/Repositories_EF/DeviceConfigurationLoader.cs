/*
 * Builds a ship's device configuration, either from the database or from a device configuration
 * XML document, and stores the result in the DeviceConfigurationModel given to the constructor.
 * Both loaders work in two passes. First they create the sensor interface, message, data field,
 * physical device and image models and index them by Guid in _localConfigModels. Then they look
 * models up in that index to wire owner links, installation histories and current-installation
 * links, and hand the three dictionaries to the configuration. Physical device trees are walked
 * recursively from top-level devices, and attached files are collapsed to one instance per file
 * ID. Static helpers regenerate XML IDs and find message templates, while the Add methods build
 * new message definitions and attach them to an interface.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.AutoDetectModel;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public class DeviceConfigurationLoader
    {
        #region Class Variables
        #region Private Variables
        /// <summary>
        /// One static logger is shared by every loader instance; it records trace progress, retries
        /// and final success.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion
        #region Internal Variables
        /// <summary>
        /// Target of the load. The reference never changes, but Ship, DatabaseVersionNumber,
        /// XmlReleaseID, ReleaseTimestamp and the three model dictionaries are written into it by
        /// the populate methods.
        /// </summary>
        private readonly DeviceConfigurationModel _configuration;
        private readonly IAppSettingsRepository _appSettings;
        /// <summary>
        /// Only LoadFromDatabase sets this, and populateConfigurationFromDatabase reads it to get
        /// every model kind except installations and calculation data.
        /// </summary>
        private MasterConfigModelRepository _masterConfigModelRepository;
        /// <summary>
        /// Only LoadFromXml sets this. The XML populate method and the XML branches of the
        /// installation helpers query it again after the first pass.
        /// </summary>
        private XDocument _deviceConfigurationXml;

        /// <summary>
        /// Single index from ID to model across every model type, so IDs must be unique across
        /// types or Dictionary.Add throws. The relationship pass resolves every Guid through this
        /// index, so a model must be added here before anything links to it.
        /// </summary>
        private Dictionary<Guid, ConfigModel> _localConfigModels;
        /// <summary>
        /// Installations keyed by installation ID. The database path adds only missing keys to the
        /// dictionary created in the constructor. The XML path replaces the dictionary wholesale.
        /// </summary>
        private Dictionary<Guid, DeviceInstallationModel> _localDeviceInstallations;
        /// <summary>
        /// Calibration and image files keyed by CallarelFileID, so that models naming the same file
        /// share one instance. It is not created in the constructor; each populate method creates
        /// it before loadCallarelFileCollection runs.
        /// </summary>
        private Dictionary<Guid, CallarelFileModel> _localCallarelFiles;
        /// <summary>
        /// Shared reference lookups (ships, sentence labels, units, templates, ASCII characters,
        /// calculation function parameters) used by both loaders and the Add methods.
        /// </summary>
        private readonly ReferenceModel _reference = ReferenceModel.Instance;
        #endregion
        #endregion

        #region Class Constructor
        /// <summary>
        /// Creates empty model and installation dictionaries. The file dictionary and the data
        /// source stay unset until one of the Load methods runs.
        /// </summary>
        internal DeviceConfigurationLoader(DeviceConfigurationModel configuration, IAppSettingsRepository appSettings)
        {
            _logger.Trace("Instantiating DeviceConfigurationLoader");
            _configuration = configuration;
            _appSettings = appSettings;
            _localConfigModels = new Dictionary<Guid, ConfigModel>();
            _localDeviceInstallations = new Dictionary<Guid, DeviceInstallationModel>();
        }
        #endregion

        #region Class Methods
        #region Internal Methods
        /// <summary>
        /// Keeps the repository for the populate step, then loads the ship named by the application
        /// settings, retrying failed attempts as populateWorkingConfiguration describes.
        /// </summary>
        internal void LoadFromDatabase(MasterConfigModelRepository masterRepository)
        {
            _masterConfigModelRepository = masterRepository;
            var shipID = _appSettings.GetCurrentShipID();
            populateWorkingConfiguration(shipID);
        }

        /// <summary>
        /// Loads models from the given XML. When createNewGuids is true, the caller's XDocument is
        /// rewritten in place first, so the stored document and every model built from it carry the
        /// new IDs. The ship comes from settings unless lockToShipInXML is set.
        /// </summary>
        internal void LoadFromXml(XDocument deviceConfigurationXml, bool createNewGuids, bool lockToShipInXML = false)
        {
            if (createNewGuids)
            {
                CreateNewGuids(deviceConfigurationXml);
            }

            _deviceConfigurationXml = deviceConfigurationXml;
            var shipID = _appSettings.GetCurrentShipID();
            if (lockToShipInXML)
            {
                // The root's ship_code must match the ShipCode of a reference ship, because the
                // match's ID is read directly from the FirstOrDefault result.
                var shipCode = _deviceConfigurationXml.Root.Attribute("ship_code").Value;
                shipID = _reference.Ships.Values.FirstOrDefault(s => s.ShipCode == shipCode).ID;
            }
            populateConfigurationFromXml(shipID);
        }

        /// <summary>
        /// Gives each entity element in the document a fresh Guid and writes an old-to-new ID log
        /// to the temp directory. One mapping table is shared by all passes, so a given old ID
        /// always receives the same new ID wherever it is declared.
        /// </summary>
        public static void CreateNewGuids(XDocument deviceConfigurationXml)
        {
            // Old ID to new ID. Both the duplicate check in setNewGuid and the physical_device_id
            // reference pass below read it.
            var replacementMappings = new Dictionary<Guid, Guid>();
            // The header reads five attributes from the device_configuration element. Each must be
            // present, or building the header throws before any ID in the document has changed.
            var logText = "Device Configuration XML Guid ID Replacement" + Environment.NewLine + "XML Being Changed:  ship_code " +
                             deviceConfigurationXml.Element("device_configuration").Attribute("ship_code").Value + ", creation_date " +
                             deviceConfigurationXml.Element("device_configuration").Attribute("creation_date").Value + ", database_version " +
                             deviceConfigurationXml.Element("device_configuration").Attribute("database_version").Value + ", xml_release_id " +
                             deviceConfigurationXml.Element("device_configuration").Attribute("xml_release_id").Value + ", release_timestamp " +
                             deviceConfigurationXml.Element("device_configuration").Attribute("release_timestamp").Value + Environment.NewLine + Environment.NewLine +
                             "Old ID                                New ID" + Environment.NewLine;

            // Each entity type is handled in its own pass over Descendants, so nested elements
            // such as child physical devices are renumbered as well.
            var sensorInterfaceElems = deviceConfigurationXml.Descendants("sensor_interface");
            foreach (var sie in sensorInterfaceElems)
            {
                // Replace the Sensor Interface UUID.
                logText += setNewGuid(sie, "sensor_interface_id", replacementMappings);
            }

            var messageDefinitionElems = deviceConfigurationXml.Descendants("message_definition");
            foreach (var mde in messageDefinitionElems)
            {
                // Replace the Message Definition UUID.
                logText += setNewGuid(mde, "message_definition_id", replacementMappings);
            }

            var dataFieldDefElems = deviceConfigurationXml.Descendants("data_field_definition");
            foreach (var ddfe in dataFieldDefElems)
            {
                // Replace the Data Field Def UUID.
                logText += setNewGuid(ddfe, "data_field_def_id", replacementMappings);
            }

            // This pass must come before the physical_device_id reference pass, which looks up the
            // new IDs it records.
            var physicalDeviceElems = deviceConfigurationXml.Descendants("physical_device");
            foreach (var pde in physicalDeviceElems)
            {
                // Replace the Physical Device UUID.
                logText += setNewGuid(pde, "physical_device_id", replacementMappings);
            }

            var deviceImageElems = deviceConfigurationXml.Descendants("device_image");
            foreach (var die in deviceImageElems)
            {
                // Replace the Device Image UUID.
                logText += setNewGuid(die, "device_image_id", replacementMappings);
            }

            var deviceInstallationElems = deviceConfigurationXml.Descendants("device_installation");
            foreach (var die in deviceInstallationElems)
            {
                // Replace the Device Installation UUID.
                logText += setNewGuid(die, "device_installation_id", replacementMappings);
            }

            // physical_device_id child elements, as found in device_installation, are references
            // rather than declarations. Each is rewritten to the new ID its physical_device
            // received above. A reference to an ID that no physical_device in the document
            // declares throws KeyNotFoundException.
            var physicalDeviceIdElems = deviceConfigurationXml.Descendants("physical_device_id");
            foreach (var physicalDeviceIdElem in physicalDeviceIdElems)
            {
                // SetValue stores the Guid's string form, which Guid.Parse in the loaders reads
                // back.
                physicalDeviceIdElem.SetValue(replacementMappings[Guid.Parse(physicalDeviceIdElem.Value)]);
            }

            var calcParamElems = deviceConfigurationXml.Descendants("calculation_parameter");
            foreach (var calcParamElem in calcParamElems)
            {
                // Replace the Calculation Parameter UUID.
                logText += setNewGuid(calcParamElem, "calculation_parameter_id", replacementMappings);
            }

            var calcFunctArgElems = deviceConfigurationXml.Descendants("calculation_function_argument");
            foreach (var calcFunctArgElem in calcFunctArgElems)
            {
                // Replace the Calculation Function Argument UUID.
                logText += setNewGuid(calcFunctArgElem, "calculation_function_argument_id", replacementMappings);
            }

            var codeTranslationElems = deviceConfigurationXml.Descendants("code_translation");
            foreach (var codeTranslationElem in codeTranslationElems)
            {
                // Replace the Code Translation UUID.
                logText += setNewGuid(codeTranslationElem, "code_translation_id", replacementMappings);
            }

            var deviceCalibrationElems = deviceConfigurationXml.Descendants("physical_device_calibration");
            foreach (var deviceCalibrationElem in deviceCalibrationElems)
            {
                // Replace the Device Calibration UUID.
                logText += setNewGuid(deviceCalibrationElem, "device_calibration_id", replacementMappings);
            }

            var deviceTestElems = deviceConfigurationXml.Descendants("physical_device_test");
            foreach (var deviceTestElem in deviceTestElems)
            {
                // Replace the Physical Device Test UUID.
                logText += setNewGuid(deviceTestElem, "physical_device_test_id", replacementMappings);
            }

            // The name has one-second resolution, and WriteAllText replaces an existing file, so
            // two runs in the same second leave only the later log.
            var tempPath = System.IO.Path.GetTempPath();
            var uniqueLogFileName = "ConfigXmlGuidReplacementLog_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            // GetTempPath returns a path ending in a directory separator, so plain concatenation
            // forms a valid file path.
            System.IO.File.WriteAllText(tempPath + uniqueLogFileName, logText);
        }

        /// <summary>
        /// Replaces one ID attribute and returns the log line for it. The attribute must exist and
        /// parse as a Guid, or Guid.Parse throws. For an ID already in mappings, the earlier new ID
        /// is reused and only a newline is returned, leaving an empty log line. Otherwise it
        /// returns the old and new IDs separated by two spaces, for example "1111…  9f3a…".
        /// </summary>
        private static string setNewGuid(XElement xelement, string idAttributeName, Dictionary<Guid, Guid> mappings)
        {
            var ret = "";
            var newId = Guid.Empty;
            var idToReplace = Guid.Parse(xelement.Attribute(idAttributeName).Value);
            if (mappings.ContainsKey(idToReplace))
            {
                xelement.SetAttributeValue(idAttributeName, mappings[idToReplace]);
            }
            else
            {
                newId = Guid.NewGuid();
                xelement.SetAttributeValue(idAttributeName, newId);
                mappings.Add(idToReplace, newId);
                ret = idToReplace.ToString() + "  " + newId.ToString();
            }
            return ret + Environment.NewLine;
        }

        /// <summary>
        /// Builds a new NMEA message definition under parentInterface. The template for the label
        /// is used if one exists; otherwise an empty definition is made, with its interface's ship
        /// and the line feed terminator a message row needs. A label that is not in the
        /// reference list is stored as "Other", with the typed text kept as the user-entered value.
        /// </summary>
        public NmeaMessageDefModel AddNmeaMessageDef(string sentenceLabel, string displayName, SensorInterfaceModel parentInterface, int[] nmeaDataFieldPosToAdd = null)
        {
            ConfigModelTemplateModel ret;

            // Exact-label match first, then a match on the label's last three characters, as
            // described on GetConfigModelTemplate.
            ret = GetConfigModelTemplate(sentenceLabel);

            // A null result means the label is not in the reference list, which decides between
            // the stored label and the "Other" label with user-entered text on both branches
            // below.
            var labelModel = _reference.SentenceLabels.Values.FirstOrDefault(l => l.Name == sentenceLabel);

            // No template found for new message type, create empty message def and data field defs with label being sentence label.
            if (ret == null)
            {
                // Without a template, no data field definitions are created; the definition
                // carries only the settings below.
                var md = new NmeaMessageDefModel
                {
                    ID = Guid.NewGuid()
                };

                md.IsEnabled = true;
                md.ShipID = parentInterface.ShipID;
                // Appends after existing messages. With three message definitions already on the
                // interface, the new one gets display order 4.
                md.DisplayOrder = (short)(parentInterface.MessageDefinitions.Count() + 1);
                md.DisplayName = displayName;
                md.Delimiters = new List<AsciiCharacterModel>() { _reference.AsciiCharacters[44] };
                md.TerminationCharacter = _reference.AsciiCharacters[10];
                if (labelModel != null)
                { md.SentenceLabel.SelectedRefModel = labelModel; }
                else
                {
                    // First throws if the reference data has no "Other" sentence label, so that
                    // entry must exist for unknown labels.
                    md.SentenceLabel.SelectedRefModel = _reference.SentenceLabels.Values.First(s => s.Name == "Other");
                    md.SentenceLabel.UserEnteredValue = sentenceLabel;
                }

                // Links parent and child both ways and, for a polled COM parent, gives the new
                // message a default queue order.
                populateOwnerRelationship(parentInterface, md);
                return md;
            }
            else
            {
                // The XElement copy constructor deep-copies the template's message_definition, so
                // the edits below never touch the shared template XML. The template must contain
                // that element.
                var newXml = new XElement(ret.TemplateXml.Element("message_definition"));
                if (labelModel != null)
                {
                    newXml.SetElementValue("sentence_label", sentenceLabel);
                }
                else
                {
                    newXml.SetElementValue("sentence_label", "Other");
                    newXml.SetElementValue("other_sentence_label", sentenceLabel);
                }

                // New IDs for the message, its direct data field definitions and their code
                // translations, so repeated use of one template never produces duplicate IDs.
                newXml.SetAttributeValue("message_definition_id", Guid.NewGuid());
                foreach (var dd in newXml.Elements("data_field_definition"))
                {
                    dd.SetAttributeValue("data_field_def_id", Guid.NewGuid());
                    foreach (var ct in dd.Elements("code_translation"))
                    {
                        ct.SetAttributeValue("code_translation_id", Guid.NewGuid());
                    }
                }

                // Rebuilds the parent interface as XML with its current messages and their data
                // fields in display order. The new element is then added under it, so it has the
                // interface element as its parent when it is parsed.
                var configXml = ((ConfigModel) parentInterface).GetXml();
                foreach (var md in parentInterface.MessageDefinitions.OrderBy(m => m.DisplayOrder))
                {
                    var messageDefConfigXml = ((ConfigModel) md).GetXml();
                    foreach (var dd in md.DataFieldDefinitions.OrderBy(dd => dd.DisplayOrder))
                    {
                        var dataFieldDef = ((ConfigModel) dd).GetXml();
                        messageDefConfigXml.Add(dataFieldDef);
                    }

                    configXml.Add(messageDefConfigXml);
                }

                // The new message's display order is the count of message_definition children plus
                // one. For example, two existing messages give display_order 3.
                var existingMessageCount = configXml.Elements("message_definition").ToList();
                newXml.SetElementValue("display_order", existingMessageCount.Count + 1);
                configXml.Add(newXml);

                // getMessageDefinitionFromXml picks the model class from message_type. The
                // template must therefore be an "NMEA 0183" message, or the cast to
                // NmeaMessageDefModel throws InvalidCastException.
                var messageDef = (NmeaMessageDefModel) (ConfigModel) getMessageDefinitionFromXml(newXml);

                var dataFieldDefs = newXml.Descendants("data_field_definition");
                foreach (var ddElement in dataFieldDefs)
                {
                    // A null position list keeps every template field. Otherwise only fields whose
                    // data_field_position is listed are parsed and attached. For example, [1, 3]
                    // keeps positions 1 and 3. Each field needs a numeric data_field_position
                    // element, or int.Parse throws.
                    if ((nmeaDataFieldPosToAdd == null) || nmeaDataFieldPosToAdd.Any(p => p == int.Parse(ddElement.Element("data_field_position").Value)))
                    {
                        var dataFieldDef = getDataFieldDefFromXml(ddElement);
                        populateOwnerRelationship(messageDef, dataFieldDef);
                    }
                }

                // The caller's display name overrides the template's, and the template's
                // placeholder text in field names is replaced with it.
                messageDef.DisplayName = displayName;
                foreach (var dfdm in messageDef.DataFieldDefinitions)
                {
                    dfdm.DisplayName = dfdm.DisplayName.Replace("[Message Definition Display Name]", displayName);
                }
                // The message is attached to the interface only after its data fields are linked
                // to it.
                populateOwnerRelationship(parentInterface, messageDef);
                return messageDef;
            }
        }

        /// <summary>
        /// Creates an empty derived message under parentInterface, marked New and placed last in
        /// display order, with its interface's ship and the comma delimiter and line feed
        /// terminator a message row needs. The calculation expression starts as a single space
        /// instead of empty.
        /// </summary>
        public DerivedMessageDefModel AddDerivedMessageDef(DerivedInterfaceModel parentInterface)
        {
            var md = new DerivedMessageDefModel
            {
                ID = Guid.NewGuid()
            };
            md.IsEnabled = true;
            md.ShipID = parentInterface.ShipID;
            md.DisplayOrder = (short)(parentInterface.MessageDefinitions.Count() + 1);
            md.Delimiters = new List<AsciiCharacterModel>() { _reference.AsciiCharacters[44] };
            md.TerminationCharacter = _reference.AsciiCharacters[10];
            // A derived message follows its interface's equation setting. With no calculation
            // function selected yet, the expression starts as a placeholder.
            md.IsEquation = parentInterface.IsEquation;
            md.State = CallarelModelState.New;
            md.CalculationFunctionId = null;
            // For example, an interface displayed as "Wind" produces a message named
            // "Wind-Message".
            md.DisplayName = parentInterface.DisplayName + "-Message";
            md.CalculationExpression = " ";

            populateOwnerRelationship(parentInterface, md);
            return md;
        }

        /// <summary>
        /// Looks first for a template matching the exact sentence label, then for one matching the
        /// label's last three characters as a type. A label shorter than 3 characters (such as
        /// $P) has no type, so only the exact match is tried.
        /// </summary>
        public static ConfigModelTemplateModel GetConfigModelTemplate(string sentenceLabel)
        {
            // For example, "$GPGGA" gives the type "GGA". A null label throws on Length.
            var labelType = sentenceLabel.Length < 3 ? null : sentenceLabel.Substring(sentenceLabel.Length - 3);
            // The null-conditional lets templates without a SentenceLabel (or, below, without a
            // SentenceLabelType) be skipped instead of throwing.
            var ret = ReferenceModel.Instance.ConfigModelTemplates.Values.FirstOrDefault(t => t.SentenceLabel?.Name == sentenceLabel);
            if (ret == null && labelType != null)
            {
                ret = ReferenceModel.Instance.ConfigModelTemplates.Values.FirstOrDefault(t => t.SentenceLabelType?.Name == labelType);
            }
            return ret;
        }
        
        /// <summary>
        /// Gives a message definition owned by a polled COM interface a queue order of 1 when it
        /// has none. Existing values and all other parent/child pairs are left unchanged.
        /// populateOwnerRelationship calls this for every owner link it creates.
        /// </summary>
        public static void SetPolledQueueOrderForNew(ConfigModel newChildConfigModel, ConfigModel parentConfigModel)
        {
            if (parentConfigModel is PolledComInterfaceModel && newChildConfigModel is MessageDefinitionModel && !(newChildConfigModel as MessageDefinitionModel).PolledQueueOrder.HasValue)
            {
                (newChildConfigModel as MessageDefinitionModel).PolledQueueOrder = 1;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Tries the database load up to five times, each time with a fresh context. Success leaves
        /// the loop. A failure on attempts one to four is logged and retried at once with no delay.
        /// A failure on the fifth is logged and rethrown wrapped in WorkingConfigurationException.
        /// </summary>
        private void populateWorkingConfiguration(int shipID)
        {
            const int maxTries = 5;
            for (int i = 0; i < maxTries; i++)
            {
                using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
                {
                    try
                    {
                        // Entity Framework's Find, used heavily through getOwnerID, scans tracked
                        // entities for changes when automatic detection is on; turning it off
                        // avoids that repeated scan during a read-only load. The finally block
                        // restores the setting before the context is disposed, on success and on
                        // failure.
                        context.Configuration.AutoDetectChangesEnabled = false;
                        populateConfigurationFromDatabase(shipID, context);
                        break;
                    }
                    catch (Exception e)
                    {
                        if (i == maxTries - 1)
                        {
                            _logger.Error(e, "Error encountered populating the Working Configuration from the database.  Retries exhausted.");
                            throw new WorkingConfigurationException("Working Configuration cannot be populated from the database.  All retries exhausted.", e);
                        }
                        _logger.Error(e, "Error encountered populating the Working Configuration from the database.  Retrying...");
                    }
                    finally
                    {
                        context.Configuration.AutoDetectChangesEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Loads models from the repository into the index, builds installations and calculation
        /// connectors from the context, then wires relationships interface by interface and walks
        /// physical device trees from their roots. Each retry rebuilds the model and file
        /// dictionaries, but not the installation dictionary.
        /// </summary>
        private void populateConfigurationFromDatabase(int shipID, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            _logger.Trace("Populating a WorkingConfigurationModel from the database for ship {0}", shipID);
            _configuration.Ship = _reference.Ships[shipID];
            // The database version comes from the configuration row with the latest timestamp. An
            // empty app_configuration table makes FirstOrDefault return null, so reading the
            // version throws and the retry loop handles it.
            _configuration.DatabaseVersionNumber = context.app_configuration.OrderByDescending(c => c.configuration_timestamp).FirstOrDefault().database_version;
            _localConfigModels = new Dictionary<Guid, ConfigModel>();
            _localCallarelFiles = new Dictionary<Guid, CallarelFileModel>();

            // Sensor interfaces, messages, data fields, physical devices and images all share the
            // one index. A Guid repeated across kinds makes Add throw.
            foreach (var sim in _masterConfigModelRepository.GetAllSensorInterfaces())
            {
                _localConfigModels.Add(sim.Key, sim.Value);
            }

            foreach (var mdm in _masterConfigModelRepository.GetAllMessageDefinitions())
            {
                _localConfigModels.Add(mdm.Key, mdm.Value);
            }

            foreach (var ddd in _masterConfigModelRepository.GetAllDataFieldDefinitions())
            {
                _localConfigModels.Add(ddd.Key, ddd.Value);
            }

            foreach (var pd in _masterConfigModelRepository.GetAllPhysicalDevices())
            {
                var pdm = pd.Value;
                _localConfigModels.Add(pd.Key, pdm);

                // Registers the device's calibration files, or repoints its calibrations to an
                // already-registered instance of the same file.
                loadCallarelFileCollection(pdm);
            }

            foreach (var img in _masterConfigModelRepository.GetAllDeviceImages(false, false))
            {
                var img2 = img.Value;
                _localConfigModels.Add(img.Key, img2);

                loadCallarelFileCollection(img2);
            }

            // Installations are limited to interfaces on this ship. Both the interface and the
            // device must already be in the index, or the indexer throws KeyNotFoundException.
            foreach (var inst in context.device_installation.Where(i => i.sensor_interface.ship_id == shipID))
            {
                // Keys already present, such as those kept from an earlier attempt, are skipped
                // instead of failing on Add.
                if (!_localDeviceInstallations.ContainsKey(inst.device_installation_id))
                {
                    _localDeviceInstallations.Add(inst.device_installation_id, new DeviceInstallationModel
                    {
                        DeviceInstallationID = inst.device_installation_id,
                        SensorInterface = (SensorInterfaceModel)(_localConfigModels[inst.sensor_interface_id]),
                        PhysicalDevice = (PhysicalDeviceModel)(_localConfigModels[inst.physical_device_id]),
                        InstallationDate = inst.installation_date,
                        RemovalDate = inst.removal_date,
                        Installer = inst.installer,
                        Comment = inst.comment
                    });
                }
            }

            // Calculation parameters of this ship's derived messages are copied into connector
            // objects while the context is open. A parameter may have no calculation function
            // parameter, so the fields taken from it use null-conditional access and stay null.
            var dbCalculationParameters = context.calculation_parameter.Where(p => p.derived_message_def.message_definition.ship_id == shipID).ToList();
            var calculationParamConnectors = new List<CalcParameterConnector>();
            foreach (var dbCp in dbCalculationParameters)
            {
                var cp = new CalcParameterConnector
                {
                    CalculationParameterID = dbCp.calculation_parameter_id,
                    MessageDefinitionID = dbCp.message_definition_id,
                    DatafieldDefID = dbCp.data_field_def_id,
                    ParameterName = dbCp.parameter_name,
                    ParameterDisplayName = dbCp.calculation_function_parameter?.display_name,
                    DataFieldPosition = dbCp.parameter_data_field_position,
                    IsSeries = dbCp.is_series,
                    IsComputeOnUpdate = dbCp.is_compute_on_update,
                    DisplayOrder = dbCp.display_order,
                    FunctionParameterId = dbCp.calculation_function_parameter?.function_parameter_id,
                    ParameterPosition = (int?)dbCp.calculation_function_parameter?.parameter_position,
                    DataFieldCatId = dbCp.calculation_function_parameter?.data_field_cat_id,
                };
                calculationParamConnectors.Add(cp);
            }

            // Function arguments are projected to connectors in the query itself and materialized
            // with ToList before the wiring loop reads them.
            var calculationFunctArgConnectors = context.calculation_function_argument.Where(a => a.derived_message_def.message_definition.ship_id == shipID).Select(a => new CalcFunctionArgumentConnector
            {
                CalcFunctionArgumentID = a.calculation_function_argument_id,
                MessageDefinitionID = a.message_definition_id,
                FunctionParameterID = a.function_parameter_id,
                ArgumentValue = a.argument_value,
                UnitsID = a.units_id,
            }).ToList();

            // Each sensor interface gets its installation history and current-installation link,
            // then its messages. Each message in turn gets its data fields and, if derived, its
            // calculation data.
            foreach (var si in _localConfigModels.Values.Where(m => m is SensorInterfaceModel).Cast<SensorInterfaceModel>())
            {
                _logger.Trace("Populating inter-model relationships for ship {0} SensorInterfaceModel {1}.", shipID, si.ID);
                populateInstallationHistory(si, false);

                if (si is IInstallableConfigModel)
                {
                    // The current installation is the first history entry without a removal date,
                    // and the link points at that entry's physical device.
                    var currLink = ((IInstallableConfigModel)si).InstallationHistory.FirstOrDefault(i => !i.RemovalDate.HasValue);
                    if (currLink != null)
                    {
                        si.Relationships.Add(new RelationshipModel(currLink.PhysicalDevice, RelationshipType.CurrentInstallation));
                    }
                }

                // Ownership comes from the database row, not the model. getOwnerID runs a Find for
                // each message definition in the index, once for every interface.
                foreach (var mdm in _localConfigModels.Values.Where(m =>
                    (m is MessageDefinitionModel) && getOwnerID(m as MessageDefinitionModel, context) == si.ID)
                    .Cast<MessageDefinitionModel>())
                {
                    _logger.Trace("Populating inter-model relationships for ship {0} MessageDefinitionModel {1}.", shipID, mdm.ID);
                    foreach (var ddm in _localConfigModels.Values
                        .Where(m => (m is DataFieldDefinitionModel) && getOwnerID(m as DataFieldDefinitionModel, context) == mdm.ID)
                        .Cast<DataFieldDefinitionModel>())
                    {
                        // Data fields of a derived message are added as calculation results rather
                        // than owned children. The cast requires them to be
                        // DerivedDataFieldDefModel.
                        if (mdm is DerivedMessageDefModel)
                        {
                            (mdm as DerivedMessageDefModel).AddCalcResultDataFieldDef((DerivedDataFieldDefModel)ddm);
                        }
                        else
                        {
                            populateOwnerRelationship(mdm, ddm);
                        }
                    }

                    if (mdm is DerivedMessageDefModel)
                    {
                        // Parameters are attached in ParameterPosition order. Connectors with no
                        // function parameter have a null position and, with the default comparer,
                        // sort first.
                        var calcParams = calculationParamConnectors.Where(p => p.MessageDefinitionID == mdm.ID).OrderBy(o => o.ParameterPosition);
                        foreach (var calcParam in calcParams)
                        {
                            // The base field ID must be a key in the index. When the base field
                            // has no units, the symbol and type name stay empty and the type ID
                            // stays -1. With no category, the category ID stays null.
                            var baseDataFieldDefModel = (DataFieldDefinitionModel) _localConfigModels[calcParam.DatafieldDefID];
                            var unitsSymbol = string.Empty;
                            var unitsTypeName = string.Empty;
                            var unitsTypeId = -1;
                            int? dataFieldCatId = null;
                            if (baseDataFieldDefModel?.Units?.SelectedRefModel is UnitsModel units)
                            {
                                unitsSymbol = units.Symbol;
                                unitsTypeName = units.UnitsType.Name;
                                unitsTypeId = units.UnitsType.ID;
                            }
                            if (baseDataFieldDefModel?.Category?.SelectedRefModel is DataFieldCatModel category)
                            {
                                dataFieldCatId = category.DataFieldCatId;
                            }

                            // ParameterBaseDataFieldDefId falls back to Guid.Empty, and
                            // BaseFieldDisplayName to null, when there is no base field model.
                            var calcParamModel = new CalculationParameterModel
                            {
                                CalculationParameterID = calcParam.CalculationParameterID,
                                ParameterBaseDataFieldDef = baseDataFieldDefModel,
                                UnitsSymbol = unitsSymbol,
                                UnitsTypeName = unitsTypeName,
                                UnitsTypeId = unitsTypeId,
                                ParameterBaseDataFieldDefId = (baseDataFieldDefModel != null ? baseDataFieldDefModel.ID : Guid.Empty),
                                ParameterName = calcParam.ParameterName,
                                ParameterDisplayName = calcParam.ParameterDisplayName,
                                DataFieldPosition = calcParam.DataFieldPosition,
                                IsSeries = calcParam.IsSeries,
                                IsComputeOnUpdate = calcParam.IsComputeOnUpdate,
                                DisplayOrder = calcParam.DisplayOrder,
                                FunctionParameterId = calcParam.FunctionParameterId,
                                ParameterPosition = calcParam.ParameterPosition,
                                BaseFieldDisplayName = baseDataFieldDefModel?.DisplayName,
                                DataFieldCategoryID = dataFieldCatId
                            };

                            ((DerivedMessageDefModel)mdm).AddCalculationParameter(calcParamModel);
                        }

                        (mdm as DerivedMessageDefModel).CalcFunctionArguments = calculationFunctArgConnectors.Where(a => a.MessageDefinitionID == mdm.ID).Select(a => new CalculationFunctionArgumentModel
                            {
                                CalcFunctionArgumentID = a.CalcFunctionArgumentID,
                                FunctionParameter = _reference.CalculationFunctionParameters[a.FunctionParameterID],
                                ArgumentValue = a.ArgumentValue,
                                Units = _reference.Units[a.UnitsID]
                            }).ToList();

                        (mdm as DerivedMessageDefModel).IsEquation = (mdm as DerivedMessageDefModel)
                                                                     .CalculationFunctionId == null;
                    }

                    // The interface is linked as owner only after the message's data fields and
                    // calculation data are attached.
                    populateOwnerRelationship(si, mdm);
                }
            }

            // Only root devices, whose parent ID is null, start a walk. Child devices are reached
            // through populateImagesAndChildrenFromDatabase.
            foreach (var pd in _localConfigModels.Values.Where(m => (m is PhysicalDeviceModel) && !getOwnerID(m as PhysicalDeviceModel, context).HasValue).Cast<PhysicalDeviceModel>())
            {
                _logger.Trace("Populating inter-model relationships for ship {0} PhysicalDeviceModel {1}.", shipID, pd.ID);
                populatePhysicalDeviceInstFromDatabase(pd);
                populateImagesAndChildrenFromDatabase(pd, context);
            }

            // The configuration receives this loader's dictionary instances themselves, not
            // copies.
            _configuration.ConfigModels = _localConfigModels;
            _configuration.DeviceInstallationModels = _localDeviceInstallations;
            _configuration.CallarelFileModels = _localCallarelFiles;
            _logger.Info("WorkingConfigurationModel populated from the database for ship {0}", shipID);
        }

        /// <summary>
        /// Find returns the tracked entity or queries by primary key. A missing row yields null and
        /// the property read throws. The four overloads differ only in table and foreign key.
        /// </summary>
        private Guid getOwnerID(MessageDefinitionModel mdm, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            return context.message_definition.Find(mdm.ID).sensor_interface_id;
        }

        private Guid getOwnerID(DataFieldDefinitionModel ddm, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            return context.data_field_definition.Find(ddm.ID).message_definition_id;
        }

        private Guid getOwnerID(DeviceImageModel dim, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            return context.device_image.Find(dim.ID).physical_device_id;
        }

        /// <summary>
        /// Returns the parent device's ID. Null marks a root device.
        /// </summary>
        private Guid? getOwnerID(PhysicalDeviceModel pdm, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            return context.physical_device.Find(pdm.ID).parent_physical_device_id;
        }

        /// <summary>
        /// Two passes over the document: build and index every model, then wire relationships using
        /// the same elements. _configuration.Ship is set before any model is parsed because the
        /// get…FromXml helpers fall back to it when an element carries no ship.
        /// </summary>
        private void populateConfigurationFromXml(int shipID)
        {
            _logger.Trace("Populating a DeviceConfigurationModel from XML for ship {0}.", shipID);
            _configuration.Ship = _reference.Ships[shipID];
            // database_version is required on the device_configuration element. xml_release_id and
            // release_timestamp are optional: each is parsed only when present and non-empty, and
            // otherwise the configuration keeps its existing value.
            _configuration.DatabaseVersionNumber = _deviceConfigurationXml.Element("device_configuration")
                .Attribute("database_version").Value;

            if (_deviceConfigurationXml.Element("device_configuration").Attribute("xml_release_id") != null &&
                !string.IsNullOrEmpty(_deviceConfigurationXml.Element("device_configuration")
                    .Attribute("xml_release_id").Value))
            {
                _configuration.XmlReleaseID = Guid.Parse(_deviceConfigurationXml.Element("device_configuration")
                    .Attribute("xml_release_id").Value);
            }

            if (_deviceConfigurationXml.Element("device_configuration").Attribute("release_timestamp") != null &&
                !string.IsNullOrEmpty(_deviceConfigurationXml.Element("device_configuration")
                    .Attribute("release_timestamp").Value))
            {
                _configuration.ReleaseTimestamp = XmlHelpers.ParseXmlDateTimeString(_deviceConfigurationXml.Element("device_configuration")
                    .Attribute("release_timestamp").Value);
            }

            _localConfigModels = new Dictionary<Guid, ConfigModel>();
            _localCallarelFiles = new Dictionary<Guid, CallarelFileModel>();

            // sensor_interface must be done before any other models by type in order to guarantee that Linking is set up correctly.
            foreach (var sie in _deviceConfigurationXml.Descendants("sensor_interface"))
            {
                var sim = getSensorInterfaceFromXml(sie);
                _localConfigModels.Add(sim.ID, sim);
            }

            // Descendants covers message definitions anywhere in the document, including those
            // nested under sensor interfaces.
            foreach (var mde in _deviceConfigurationXml.Descendants("message_definition"))
            {
                var mdm = getMessageDefinitionFromXml(mde);
                _localConfigModels.Add(mdm.ID, mdm);
            }

            foreach (var ddde in _deviceConfigurationXml.Descendants("data_field_definition"))
            {
                // A data field definition is skipped when its ID is already indexed, since the
                // same field can appear in more than one place, or when it sits directly under
                // calculation_parameter. Those elements point at a base field loaded elsewhere and
                // are resolved later by ID. An unparsable ID leaves ddGuid as Guid.Empty.
                Guid.TryParse(ddde.Attribute("data_field_def_id").Value, out var ddGuid);
                if (_localConfigModels.ContainsKey(ddGuid) ||
                    (ddde.Parent.Name == "calculation_parameter"))
                {
                    continue;
                }

                var ddm = getDataFieldDefFromXml(ddde);
                _localConfigModels.Add(ddm.ID, ddm);
            }

            // Descendants includes child devices nested inside other devices, so all levels are
            // indexed before the tree walk.
            foreach (var pde in _deviceConfigurationXml.Descendants("physical_device"))
            {
                var pdm = getPhysicalDeviceFromXml(pde);
                _localConfigModels.Add(pdm.ID, pdm);

                loadCallarelFileCollection(pdm);
            }

            foreach (var die in _deviceConfigurationXml.Descendants("device_image"))
            {
                var dim = getDeviceImageFromXml(die);
                _localConfigModels.Add(dim.ID, dim);

                loadCallarelFileCollection(dim);
            }

            // Replaces the installation dictionary with one entry per device_installation element.
            // Each must be a direct child of a sensor_interface, whose ID attribute supplies the
            // interface, and must hold a physical_device_id element naming an indexed device. A
            // repeated installation ID makes ToDictionary throw.
            _localDeviceInstallations = _deviceConfigurationXml.Descendants("device_installation").Select(i =>
                new DeviceInstallationModel
            {
                DeviceInstallationID = XmlHelpers.GetGuidValueFromAttribute(i, "device_installation_id"),
                SensorInterface = (SensorInterfaceModel)(_localConfigModels[XmlHelpers.GetGuidValueFromAttribute(i.Parent, "sensor_interface_id")]),
                PhysicalDevice = (PhysicalDeviceModel)(_localConfigModels[Guid.Parse(i.Element("physical_device_id").Value)]),
                InstallationDate = XmlHelpers.GetDateTimeValue(i, "installation_date"),
                RemovalDate = XmlHelpers.GetNullableDateTime(i, "removal_date"),
                Installer = XmlHelpers.GetNullableString(i, "installer"),
                Comment = XmlHelpers.GetNullableString(i, "comment")
            }).ToDictionary(m => m.DeviceInstallationID);

            foreach (var sie in _deviceConfigurationXml.Descendants("sensor_interface"))
            {
                var sim = (SensorInterfaceModel)(_localConfigModels[Guid.Parse(sie.Attribute("sensor_interface_id").Value)]);

                _logger.Trace("Populating inter-model relationships for ship {0} SensorInterfaceModel {1}.", shipID, sie.Attribute("sensor_interface_id").Value);
                // The history is appended from the XML. A current-installation link is added below
                // only when none exists yet.
                populateInstallationHistory(sim, true);

                if (!sim.Relationships.Any(r => r.Type == RelationshipType.CurrentInstallation))
                {
                    Guid? linkedGuid = null;
                    if (sie.Element("device_installation") != null)
                    {
                        // The device linked as current comes from the first direct
                        // device_installation child with no removal_date element.
                        linkedGuid =
                            sie.Elements("device_installation").FirstOrDefault(i => i.Element("removal_date") == null) !=
                            null
                                ? Guid.Parse(
                                    sie.Elements("device_installation")
                                        .FirstOrDefault(i => i.Element("removal_date") == null)
                                        .Element("physical_device_id")
                                        .Value)
                                : new Guid?();
                    }

                    if (linkedGuid != null)
                    {
                        sim.Relationships.Add(new RelationshipModel(_localConfigModels[(Guid)linkedGuid],
                            RelationshipType.CurrentInstallation));
                    }
                }

                // Only message definitions directly under this interface element are wired to it.
                foreach (var mdmElement in sie.Elements("message_definition"))
                {
                    var mdm = (MessageDefinitionModel)(_localConfigModels[Guid.Parse(mdmElement.Attribute("message_definition_id").Value)]);
                    _logger.Trace("Populating inter-model relationships for ship {0} MessageDefinitionModel {1}.", shipID, mdmElement.Attribute("message_definition_id").Value);
                    if (!(mdm is DerivedMessageDefModel))
                    {
                        foreach (var dfdmElement in mdmElement.Elements("data_field_definition"))
                        {
                            var ddm = (DataFieldDefinitionModel)(_localConfigModels[Guid.Parse(dfdmElement.Attribute("data_field_def_id").Value)]);
                            populateOwnerRelationship(mdm, ddm);
                        }
                    }
                    else
                    {
                        // A derived message element must contain calc_result_data_field_defs, and
                        // each listed field must already be indexed.
                        foreach (var calcResultDataFields in mdmElement.Element("calc_result_data_field_defs").Elements("data_field_definition").Select(e => Guid.Parse(e.Attribute("data_field_def_id").Value)))
                        {
                            var ddm = (DataFieldDefinitionModel)(_localConfigModels[calcResultDataFields]);
                            ((DerivedMessageDefModel)mdm).AddCalcResultDataFieldDef((DerivedDataFieldDefModel)ddm);
                        }

                        var paramElements = new List<XElement>();
                        // Calculation parameters are optional. Without the container element, the
                        // loop below runs zero times.
                        if (mdmElement.Element("calculation_parameters") != null && mdmElement.Element("calculation_parameters").Elements("calculation_parameter") != null)
                        {
                            paramElements = mdmElement.Element("calculation_parameters").Elements("calculation_parameter").ToList();
                        }

                        try
                        {
                            foreach (var paramElement in paramElements)
                            {
                                int? functionParameterId = null;
                                DataFieldDefinitionModel baseDataFieldDef = null;
                                var baseDataFieldDefId = Guid.Empty;
                                // A missing, unparsable or unindexed base field ID leaves
                                // baseDataFieldDef null, and the parameter then shows "Select..."
                                // as its base field name. The parameter's data_field_definition
                                // child itself must exist.
                                Guid.TryParse(paramElement.Element("data_field_definition").Attribute("data_field_def_id").Value, out baseDataFieldDefId);
                                if (baseDataFieldDefId != Guid.Empty && _localConfigModels.ContainsKey(baseDataFieldDefId))
                                {
                                    baseDataFieldDef = (DataFieldDefinitionModel)(_localConfigModels[baseDataFieldDefId]);
                                }

                                // A missing or non-numeric function_parameter_id leaves
                                // functionParameterId null.
                                if (int.TryParse(paramElement.Element("function_parameter_id")?.Value, out var tempFunctionParameterId))
                                {
                                    functionParameterId = tempFunctionParameterId;
                                }

                                var unitsTypeName = string.Empty;
                                var units = string.Empty;
                                int unitsTypeId = 0;
                                // Units come from the base field when it exists. The base field
                                // also records, once per message ID, that this derived message
                                // uses it, keyed by message ID with the message's display name as
                                // the value.
                                if (baseDataFieldDef != null)
                                {
                                    if (baseDataFieldDef.Units?.SelectedRefModel is UnitsModel unitsModel)
                                    {
                                        unitsTypeId = unitsModel.UnitsType.ID;
                                        unitsTypeName = unitsModel.UnitsType.Name;
                                        units = unitsModel.Symbol;
                                    }
                                    if (!baseDataFieldDef.DerivedBaseReferences.ContainsKey(((ConfigModel)mdm).ID))
                                    {
                                        var dfDisplayName = mdm.DisplayName;
                                        baseDataFieldDef.DerivedBaseReferences.Add(((ConfigModel)mdm).ID, dfDisplayName);
                                    }
                                }
                                else
                                {
                                    // Without a base field, the units type name and ID are read
                                    // from the parameter element when present. Otherwise the name
                                    // is empty and the ID is 0.
                                    unitsTypeName = paramElement.Element("units_type_name") == null ? string.Empty : paramElement.Element("units_type_name").Value;
                                    if (int.TryParse(paramElement.Element("units_type_id") == null ? string.Empty : paramElement.Element("units_type_id").Value, out var tempUnitsTypeId))
                                    {
                                        unitsTypeId = tempUnitsTypeId;
                                    }
                                }

                                // Flags count as true only when the element exists and its text is
                                // exactly "1".
                                var isComputeOnUpdate = paramElement.Element("is_compute_on_update") != null && paramElement.Element("is_compute_on_update").Value == "1";
                                var parameterName = paramElement.Element("parameter_name").Value;
                                var parameterDisplayName = string.Empty;
                                int? dataFieldCategoryId = null;
                                int parameterPosition = 0;
                                // A referenced function parameter supplies the position, category
                                // and display name. When it has a category, its units type
                                // replaces whatever units type was found above. An ID missing from
                                // the reference dictionary gives a default pair with a null Value,
                                // so reading it throws.
                                if (functionParameterId.HasValue)
                                {
                                    parameterPosition = _reference.CalculationFunctionParameters.FirstOrDefault(x => x.Key == functionParameterId).Value.ParameterPosition;
                                    dataFieldCategoryId = _reference.CalculationFunctionParameters.FirstOrDefault(x => x.Key == functionParameterId).Value.DataFieldCategoryID;
                                    parameterDisplayName = _reference.CalculationFunctionParameters.FirstOrDefault(x => x.Key == functionParameterId).Value.ParameterDisplayName;
                                    if (dataFieldCategoryId.HasValue)
                                    {
                                        unitsTypeId = _reference.CalculationFunctionParameters.FirstOrDefault(x => x.Key == functionParameterId).Value.UnitsType.ID;
                                        unitsTypeName = _reference.UnitsTypes.FirstOrDefault(x => x.Key == unitsTypeId).Value.Name;
                                    }            
                                }

                                // A missing calculation_parameter_id becomes Guid.Empty, and a
                                // missing data field position becomes 0. parameter_name and
                                // display_order are required.
                                var calcParamModel = new CalculationParameterModel
                                {
                                    CalculationParameterID = paramElement.Attribute("calculation_parameter_id") == null ? Guid.Empty : Guid.Parse(paramElement.Attribute("calculation_parameter_id").Value),
                                    ParameterBaseDataFieldDef = baseDataFieldDef,
                                    BaseFieldDisplayName = baseDataFieldDef?.DisplayName ?? "Select...",
                                    UnitsSymbol = units,
                                    UnitsTypeName = unitsTypeName,
                                    UnitsTypeId = unitsTypeId,
                                    ParameterBaseDataFieldDefId = (baseDataFieldDef != null ? baseDataFieldDef.ID : Guid.Empty),
                                    ParameterName = parameterName,
                                    ParameterDisplayName = parameterDisplayName,
                                    DataFieldPosition = (short)(paramElement.Element("parameter_data_field_position") != null
                                        ? short.Parse(paramElement.Element("parameter_data_field_position").Value)
                                        : 0),
                                    IsSeries = paramElement.Element("is_series") != null &&
                                               paramElement.Element("is_series").Value == "1",
                                    IsComputeOnUpdate = isComputeOnUpdate,
                                    DisplayOrder = short.Parse(paramElement.Element("display_order").Value),
                                    FunctionParameterId = functionParameterId,
                                    ParameterPosition = parameterPosition,
                                    DataFieldCategoryID = dataFieldCategoryId
                                };
                                ((DerivedMessageDefModel)mdm).AddCalculationParameter(calcParamModel);
                            }
                        }
                        catch (Exception e)
                        {
                            // Writes the exception to the console. The bare throw then rethrows it
                            // with its original stack.
                            Console.WriteLine(e);
                            throw;
                        }

                        // Arguments are set only when the calculation_function_arguments element
                        // exists. Otherwise CalcFunctionArguments keeps the value LoadXml left.
                        var calcFunctArgModels = new List<CalculationFunctionArgumentModel>();
                        if (mdmElement.Element("calculation_function_arguments") != null)
                        {
                            foreach (var calcFunctArgElement in mdmElement.Element("calculation_function_arguments").Elements("calculation_function_argument"))
                            {
                                // The units text is matched first against unit names. If no unit
                                // matches, it is treated as a units type name and the first unit
                                // of that type is used, or null if none exists.
                                var unitsModel = _reference.Units.FirstOrDefault(r => r.Value.Name == calcFunctArgElement.Element("units").Value).Value;
                                if (unitsModel == null)
                                {
                                    var unitsType = _reference.UnitsTypes.FirstOrDefault(r => r.Value.Name == calcFunctArgElement.Element("units").Value).Value;
                                    unitsModel = _reference.Units.FirstOrDefault(r => r.Value.UnitsType == unitsType).Value;
                                }
                                calcFunctArgModels.Add(new CalculationFunctionArgumentModel
                                {
                                    CalcFunctionArgumentID = Guid.Parse(calcFunctArgElement.Attribute("calculation_function_argument_id").Value),
                                    FunctionParameter = _reference.CalculationFunctionParameters[int.Parse(calcFunctArgElement.Element("calculation_function_parameter").Attribute("function_parameter_id").Value)],
                                    ArgumentValue = calcFunctArgElement.Element("argument_value").Value,
                                    Units = unitsModel
                                });
                            }
                            ((DerivedMessageDefModel)mdm).CalcFunctionArguments = calcFunctArgModels;
                        }
                    }
                    // As in the database path, the interface is linked as owner after the
                    // message's own children and calculation data are in place.
                    populateOwnerRelationship(sim, mdm);
                }
            }

            // Root.Elements visits only top-level devices. Nested devices, already indexed, are
            // reached by the recursive walk.
            foreach (var pde in _deviceConfigurationXml.Root.Elements("physical_device"))
            {
                var pdm = (PhysicalDeviceModel)(_localConfigModels[Guid.Parse(pde.Attribute("physical_device_id").Value)]);
                _logger.Trace("Populating inter-model relationships for ship {0} PhysicalDeviceModel {1}.", shipID, pde.Attribute("physical_device_id").Value);
                populatePhysicalDeviceInstFromXml(pdm);
                populateImagesAndChildrenFromXml(pdm, pde);
            }

            _configuration.ConfigModels = _localConfigModels;
            _configuration.CallarelFileModels = _localCallarelFiles;
            _configuration.DeviceInstallationModels = _localDeviceInstallations;
            _logger.Info($"DeviceConfigurationModel populated from XML for ship {shipID}, XmlReleaseID {_configuration.XmlReleaseID}.");
        }

        /// <summary>
        /// Sets the device's installation history from the shared installation dictionary. If one
        /// entry has no removal date, the device is linked to that entry's sensor interface as its
        /// current installation.
        /// </summary>
        private void populatePhysicalDeviceInstFromDatabase(PhysicalDeviceModel physicalDevice)
        {
            populateInstallationHistory(physicalDevice, false);
            if (physicalDevice is IInstallableConfigModel)
            {
                var currLink = ((IInstallableConfigModel)physicalDevice).InstallationHistory.FirstOrDefault(i => !i.RemovalDate.HasValue);
                if (currLink != null)
                {
                    physicalDevice.Relationships.Add(new RelationshipModel(currLink.SensorInterface, RelationshipType.CurrentInstallation));
                }
            }
        }

        /// <summary>
        /// Links images and child devices to this device through database parent IDs, then recurses
        /// into each child. Every level scans the whole index with a Find per candidate.
        /// </summary>
        private void populateImagesAndChildrenFromDatabase(PhysicalDeviceModel parentPhysicalDevice, CALLAREL.LORRAZO.DAL.callarelEntities context)
        {
            foreach (var img in _localConfigModels.Values.Where(m => (m is DeviceImageModel) && getOwnerID(m as DeviceImageModel, context) == parentPhysicalDevice.ID))
            {
                populateOwnerRelationship(parentPhysicalDevice, img);
            }

            foreach (var childPhysicalDevice in _localConfigModels.Values.Where(m => (m is PhysicalDeviceModel) && getOwnerID(m as PhysicalDeviceModel, context) == parentPhysicalDevice.ID).Cast<PhysicalDeviceModel>())
            {
                populateOwnerRelationship(parentPhysicalDevice, childPhysicalDevice);
                populatePhysicalDeviceInstFromDatabase(childPhysicalDevice);
                populateImagesAndChildrenFromDatabase(childPhysicalDevice, context);
            }
        }

        /// <summary>
        /// Appends the device's XML installation history. If no current link exists, it searches
        /// every device_installation in the document for this device without a removal_date and
        /// links the device to the sensor interface that contains it.
        /// </summary>
        private void populatePhysicalDeviceInstFromXml(PhysicalDeviceModel physicalDevice)
        {
            populateInstallationHistory(physicalDevice, true);
            if (!physicalDevice.Relationships.Any(r => r.Type == RelationshipType.CurrentInstallation))
            {
                Guid? linkedGuid = null;
                if (_deviceConfigurationXml.Descendants("device_installation").Count() != 0)
                {
                    var currLink = _deviceConfigurationXml.Descendants("device_installation").FirstOrDefault(i => Guid.Parse(i.Element("physical_device_id").Value) == physicalDevice.ID && i.Element("removal_date") == null);
                    if (currLink != null)
                    {
                        linkedGuid = Guid.Parse(currLink.Parent.Attribute("sensor_interface_id").Value);
                        var interfaceType = currLink.Parent.Element("sensor_interface_type").Value;
                    }
                }
                if (linkedGuid != null)
                {
                    physicalDevice.Relationships.Add(new RelationshipModel(_localConfigModels[(Guid)linkedGuid], RelationshipType.CurrentInstallation));
                }
            }
        }

        /// <summary>
        /// Follows the XML nesting. Direct device_image children are owned by this device, and
        /// direct physical_device children are linked, given installation data and walked in turn.
        /// </summary>
        private void populateImagesAndChildrenFromXml(PhysicalDeviceModel parentPhysicalDevice, XElement parentPhysicalDeviceElement)
        {
            foreach (var imgElement in parentPhysicalDeviceElement.Elements("device_image"))
            {
                var img = (DeviceImageModel)(_localConfigModels[Guid.Parse(imgElement.Attribute("device_image_id").Value)]);
                populateOwnerRelationship(parentPhysicalDevice, img);
            }

            foreach (var childPhysicalDeviceElement in parentPhysicalDeviceElement.Elements("physical_device"))
            {
                var childPhysicalDevice = (PhysicalDeviceModel)(_localConfigModels[Guid.Parse(childPhysicalDeviceElement.Attribute("physical_device_id").Value)]);
                populateOwnerRelationship(parentPhysicalDevice, childPhysicalDevice);
                populatePhysicalDeviceInstFromXml(childPhysicalDevice);
                populateImagesAndChildrenFromXml(childPhysicalDevice, childPhysicalDeviceElement);
            }
        }

        /// <summary>
        /// Devices that are not IInstallableConfigModel are skipped. The XML path appends to the
        /// existing history, which must be a List, for every installation naming this device. The
        /// database path replaces the history with a new list.
        /// </summary>
        private void populateInstallationHistory(PhysicalDeviceModel pdm, bool loadFromXml)
        {
            if (!(pdm is IInstallableConfigModel))
            {
                return;
            }

            if (loadFromXml)
            {
                foreach (var historyGuid in _deviceConfigurationXml.Descendants("device_installation").Where(di => Guid.Parse(di.Element("physical_device_id").Value) == pdm.ID).Select(i => Guid.Parse(i.Attribute("device_installation_id").Value)))
                {
                    ((List<DeviceInstallationModel>)(((IInstallableConfigModel)pdm).InstallationHistory)).Add(
                        _localDeviceInstallations[historyGuid]);
                }
            }
            else
            {
                ((IInstallableConfigModel)pdm).InstallationHistory = _localDeviceInstallations.Values.Where(i => i.PhysicalDevice.ID == pdm.ID).ToList();
            }
        }

        /// <summary>
        /// The XML path finds this interface's element by ID and appends the installations directly
        /// under it. The interface must appear in the document, and its history must be a List. The
        /// database path replaces the history with a filtered list.
        /// </summary>
        private void populateInstallationHistory(SensorInterfaceModel sim, bool loadFromXml)
        {
            if (!(sim is IInstallableConfigModel))
            {
                return;
            }

            if (loadFromXml)
            {
                foreach (var historyGuid in _deviceConfigurationXml.Descendants("sensor_interface").FirstOrDefault(s => Guid.Parse(s.Attribute("sensor_interface_id").Value) == sim.ID).Elements("device_installation").Select(i => Guid.Parse(i.Attribute("device_installation_id").Value)))
                {
                    ((List<DeviceInstallationModel>)(((IInstallableConfigModel)sim).InstallationHistory)).Add(
                        _localDeviceInstallations[historyGuid]);
                }
            }
            else
            {
                ((IInstallableConfigModel)sim).InstallationHistory = _localDeviceInstallations.Values.Where(i => i.SensorInterface.ID == sim.ID).ToList();
            }
        }

        /// <summary>
        /// Adds an OwnedBy link on the child and an Owner link on the parent. The parent's link
        /// carries the child's display order, or 0 for children without one. Nothing stops
        /// duplicates, so calling it twice for one pair adds two links on each side.
        /// </summary>
        private void populateOwnerRelationship(ConfigModel m, ConfigModel relatedm, string relationshipName = "")
        {
            relatedm.Relationships.Add(new RelationshipModel(m, RelationshipType.OwnedBy));
            var relatedDisplayOrder = relatedm is IDisplayOrderedObject
                ? ((IDisplayOrderedObject) relatedm).DisplayOrder
                : (short) 0;
            m.Relationships.Add(new RelationshipModel(relatedm, RelationshipType.Owner, relatedDisplayOrder,
                relationshipName));
            SetPolledQueueOrderForNew(relatedm, m);
        }

        /// <summary>
        /// The first calibration naming a file ID registers that file. Later calibrations with the
        /// same ID are repointed to it. For example, two calibrations both holding file X end up
        /// sharing the single registered instance.
        /// </summary>
        private void loadCallarelFileCollection(PhysicalDeviceModel pd)
        {
            foreach (var cal in pd.PhysicalDeviceCalibrations.Where(c => c.CalibrationFile != null))
            {
                if (!_localCallarelFiles.ContainsKey(cal.CalibrationFile.CallarelFileID))
                {
                    _localCallarelFiles.Add(cal.CalibrationFile.CallarelFileID, cal.CalibrationFile);
                }
                else
                {
                    cal.CalibrationFile = _localCallarelFiles[cal.CalibrationFile.CallarelFileID];
                }
            }
        }

        /// <summary>
        /// Same deduplication for an image's single file. Images without a file add nothing.
        /// </summary>
        private void loadCallarelFileCollection(DeviceImageModel img)
        {
            if (img.File == null)
                return;

            if (!_localCallarelFiles.ContainsKey(img.File.CallarelFileID))
            {
                _localCallarelFiles.Add(img.File.CallarelFileID, img.File);
            }
            else
            {
                img.File = _localCallarelFiles[img.File.CallarelFileID];
            }
        }

        /// <summary>
        /// The model class is chosen by the sensor_interface_type text. Any other text returns
        /// null. A "Derived" interface whose name starts with "SAMOS" in any letter case is
        /// disabled after loading.
        /// </summary>
        private SensorInterfaceModel getSensorInterfaceFromXml(XElement sensorInterfaceElement)
        {
            SensorInterfaceModel si = null;
            var siType = sensorInterfaceElement.Element("sensor_interface_type").Value;
            var siName = sensorInterfaceElement.Element("name").Value;
            switch (siType)
            {
                case "COM":
                    var comInterface = new ComInterfaceModel();
                    comInterface.LoadXml(sensorInterfaceElement);
                    si = comInterface;
                    break;
                case "Polled COM":
                    var polledComInterface = new PolledComInterfaceModel();
                    polledComInterface.LoadXml(sensorInterfaceElement);
                    si = polledComInterface;
                    break;
                case "Network":
                    var networkInterface = new NetworkInterfaceModel();
                    networkInterface.LoadXml(sensorInterfaceElement);
                    si = networkInterface;
                    break;
                case "Manual":
                    var manualInterface = new ManualInterfaceModel();
                    manualInterface.LoadXml(sensorInterfaceElement);
                    si = manualInterface;
                    break;
                case "Derived":
                    var derivedInterface = new DerivedInterfaceModel();
                    derivedInterface.LoadXml(sensorInterfaceElement);
                    if (siName.ToUpper().StartsWith("SAMOS"))
                    {
                        derivedInterface.IsEnabled = false;
                    }

                    si = derivedInterface;
                    break;
                case "SAMOS Derived":
                    var samosDerivedInterface = new SamosDerivedInterfaceModel();
                    samosDerivedInterface.LoadXml(sensorInterfaceElement);
                    si = samosDerivedInterface;
                    break;
            }

            if (si != null)
            {
                // XML does not contain load parameters, default to global ship id.
                if (si.ShipID == 0)
                {
                    si.Ship = _configuration.Ship;
                }
            }
            return si;
        }

        /// <summary>
        /// Chooses the message class from message_type. Unrecognized types return null.
        /// AddNmeaMessageDef also builds its template copy through this method.
        /// </summary>
        private MessageDefinitionModel getMessageDefinitionFromXml(XElement messageDefinitionElement)
        {
            MessageDefinitionModel md = null;
            switch (messageDefinitionElement.Element("message_type").Value)
            {
                case "NMEA 0183":
                    var nmea = new NmeaMessageDefModel();
                    nmea.LoadXml(messageDefinitionElement);
                    md = nmea;
                    break;
                case "Fixed":
                    var fixedwidth = new FixedMessageDefModel();
                    fixedwidth.LoadXml(messageDefinitionElement);
                    md = fixedwidth;
                    break;
                case "Delimited":
                    var delimited = new DelimitedMessageDefModel();
                    delimited.LoadXml(messageDefinitionElement);
                    md = delimited;
                    break;
                case "Derived":
                    var derived = new DerivedMessageDefModel();
                    derived.LoadXml(messageDefinitionElement);
                    md = derived;
                    break;
            }
            if (md != null)
            {
                // XML does not contain load parameters, default to global ship id.
                if (md.ShipID == 0)
                {
                    md.Ship = _configuration.Ship;
                }
            }
            return md;
        }

        /// <summary>
        /// Chooses the data field class from data_field_type. Types other than the three listed
        /// return null.
        /// </summary>
        private DataFieldDefinitionModel getDataFieldDefFromXml(XElement dataFieldDefElement)
        {
            DataFieldDefinitionModel dd = null;
            switch (dataFieldDefElement.Element("data_field_type").Value)
            {
                case "Delimited":
                    var delimited = new DelimitedDataFieldDefModel();
                    delimited.LoadXml(dataFieldDefElement);
                    dd = delimited;
                    break;
                case "Fixed":
                    var fixedwidth = new FixedDataFieldDefModel();
                    fixedwidth.LoadXml(dataFieldDefElement);
                    dd = fixedwidth;
                    break;
                case "Derived":
                    var derived = new DerivedDataFieldDefModel();
                    derived.LoadXml(dataFieldDefElement);
                    dd = derived;
                    break;
            }
            if (dd != null)
            {
                // XML does not contain load parameters, default to global ship id.
                if (dd.ShipID == 0)
                {
                    dd.Ship = _configuration.Ship;
                }
            }
            return dd;
        }

        /// <summary>
        /// Only "Time Server" gets its own class. Every other device type loads as a standard
        /// device, so pd is never null here.
        /// </summary>
        private PhysicalDeviceModel getPhysicalDeviceFromXml(XElement physicalDeviceElement)
        {
            PhysicalDeviceModel pd = null;
            if (physicalDeviceElement.Element("physical_device_type").Value == "Time Server")
            {
                var timeServer = new TimeServerModel();
                timeServer.LoadXml(physicalDeviceElement);
                pd = timeServer;
            }
            else
            {
                var standard = new StandardPhysicalDeviceModel();
                standard.LoadXml(physicalDeviceElement);
                pd = standard;
            }

            if (pd != null)
            {
                // XML does not contain load parameters, default to global ship id.
                if (pd.ShipID == 0)
                {
                    pd.Ship = _configuration.Ship;
                }
            }
            return pd;
        }

        /// <summary>
        /// Images have a single model class. Like the other builders, it falls back to the
        /// configuration's ship when the element gives none.
        /// </summary>
        private DeviceImageModel getDeviceImageFromXml(XElement deviceImageElement)
        {
            var img = new DeviceImageModel();
            img.LoadXml(deviceImageElement);
            if (img != null)
            {
                // XML does not contain load parameters, default to global ship id.
                if (img.ShipID == 0)
                {
                    img.Ship = _configuration.Ship;
                }
            }
            return img;
        }
        #endregion
        #endregion
    }
}
