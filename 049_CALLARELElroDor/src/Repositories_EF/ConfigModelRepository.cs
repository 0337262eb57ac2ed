/*
 * Maps between the entity rows for sensor interfaces, COM interfaces, message definitions, data
 * field definitions and physical devices and their configuration models, as a base that subclasses
 * complete with the actual loading. Reads go through SelectAll, which stores the subclass-built
 * list in _aggregateCollection, and SelectById, which searches that list when it is non-empty and
 * otherwise asks the subclass to build a single model. The populate helpers copy entity columns
 * into models, turning lookup ids into objects from the shared ReferenceModel singleton. The
 * transfer helpers copy models back into entities of a caller-supplied context and diff child
 * collections such as delimiters, calibrations and tests. Writes must go through the
 * context-taking Add, Edit and Delete overloads, because the context-free ones always throw.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Helpers;
using CALLAREL.Data;
using CALLAREL.FileRepository;


namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// T is limited to ConfigModel so the shared ID, ShipID, Description, Comment and Keywords
    /// fields can be set by the common helpers. The abstract write overloads take a TContext, while
    /// the transfer helpers take the concrete callarelEntities context.
    /// </summary>
    abstract class ConfigModelRepository<T, TContext> : IRepository<T, TContext>, IDisposable
        where TContext : DbContext
        where T : ConfigModel
    {
        #region Fields

        /// <summary>
        /// Message thrown by the three context-free write methods below.
        /// </summary>
        private string invalidGenericRepoCall = "For ConfigModels must call the overload with the context argument.  The UoW is dictated by the DeviceConfigurationRepository.";

        /// <summary>
        /// Shared lookup tables indexed by integer id, used by every populate helper to turn stored
        /// ids into reference objects.
        /// </summary>
        protected readonly ReferenceModel _reference = ReferenceModel.Instance;
        protected readonly IAppSettingsRepository _appSettings;
        /// <summary>
        /// Starts empty. While it is empty, SelectById builds models from entities; once SelectAll
        /// has returned at least one model, SelectById searches only this list.
        /// </summary>
        protected List<T> _aggregateCollection = new List<T>();

        private readonly Type _modelType;
        protected bool _disposed;
        #endregion  Fields


        #region Properties
        public Type ModelType { get { return _modelType; } }
        #endregion  Properties


        #region Constructor - Initialization - Overrides
        protected ConfigModelRepository(IAppSettingsRepository appSettingsRepository) 
        {
            _modelType = typeof(T);
            _appSettings = appSettingsRepository;
        }
        #endregion Constructor - Initialization - Overrides


        #region Public Interface Methods
        /// <summary>
        /// Context-free writes are refused on every call, so a caller cannot add, edit or delete
        /// without passing the context the write belongs to.
        /// </summary>
        public void Add(T item)
        {
            throw new InvalidOperationException(invalidGenericRepoCall);
        }

        public void Edit(T item)
        {
            throw new InvalidOperationException(invalidGenericRepoCall);
        }

        public void Delete(T item)
        {
            throw new InvalidOperationException(invalidGenericRepoCall);
        }

        /// <summary>
        /// Each call replaces the stored list with a fresh one from GetAggregateCollection and
        /// returns that same list instance, which is also what SelectById later searches.
        /// </summary>
        public virtual IEnumerable<T> SelectAll()
        {
            _aggregateCollection = GetAggregateCollection();
            return _aggregateCollection;
        }

        /// <summary>
        /// Both branches unbox id with (Guid)id, so id must be a boxed Guid; any other type throws
        /// InvalidCastException. With a filled list, an id that is not in it returns null, because
        /// List.Find returns the default for a reference type. A model created after the last
        /// SelectAll is therefore not found until SelectAll runs again. If SelectAll returned an
        /// empty list, every call still goes to GetModelFromEntities.
        /// </summary>
        public virtual T SelectById(object id)
        {
            if(!_aggregateCollection.Any())
            {
                return GetModelFromEntities((Guid)id);
            }
            else
            {
                return _aggregateCollection.Find(m => m.ID == (Guid)id);
            }
        }
        #endregion Public Interface Methods


        #region Protected Shared Methods
        /// <summary>
        /// Subclasses supply the full list for SelectAll and the single-model build for
        /// SelectById's uncached path.
        /// </summary>
        protected abstract List<T> GetAggregateCollection();
        protected abstract T GetModelFromEntities(System.Guid id);

        /// <summary>
        /// The four overloads copy the same five common columns from whichever entity backs the
        /// model. The compiler picks the overload from the entity's static type, and the entity's
        /// own id column becomes the model ID.
        /// </summary>
        protected void populateConfigModelProperties(ConfigModel cm, sensor_interface si)
        {
            cm.ID = si.sensor_interface_id;
            cm.ShipID = si.ship_id;
            cm.Description = si.description;
            cm.Comment = si.comment;
            cm.Keywords = si.keywords;
        }

        protected void populateConfigModelProperties(ConfigModel cm, message_definition md)
        {
            cm.ID = md.message_definition_id;
            cm.ShipID = md.ship_id;
            cm.Description = md.description;
            cm.Comment = md.comment;
            cm.Keywords = md.keywords;
        }

        protected void populateConfigModelProperties(ConfigModel cm, data_field_definition dd)
        {
            cm.ID = dd.data_field_def_id;
            cm.ShipID = dd.ship_id;
            cm.Description = dd.description;
            cm.Comment = dd.comment;
            cm.Keywords = dd.keywords;
        }

        protected void populateConfigModelProperties(ConfigModel cm, physical_device pd)
        {
            cm.ID = pd.physical_device_id;
            cm.ShipID = pd.ship_id;
            cm.Description = pd.description;
            cm.Comment = pd.comment;
            cm.Keywords = pd.keywords;
        }

        /// <summary>
        /// Copies only the columns specific to sensor interfaces; the common fields come from the
        /// matching populateConfigModelProperties overload.
        /// </summary>
        protected void populateSensorInterfaceModelProperties(SensorInterfaceModel sim, sensor_interface si)
        {
            sim.DisplayOrder = si.display_order;
            sim.IsEnabled = si.is_enabled;
            sim.DisplayName = si.display_name;
        }

        /// <summary>
        /// Parity, stop bits and flow control are stored as ids and resolved through the reference
        /// tables. Each result is cast to RefModel, so those tables must hold RefModel instances.
        /// </summary>
        protected void populateComInterfaceModelProperties(ComInterfaceModel cim, com_interface ci)
        {
            cim.ComPort = ci.com_port;
            cim.Parity = (RefModel)_reference.Parities[ci.parity_id];
            cim.StopBits = (RefModel)_reference.StopBits[ci.stop_bits_id];
            cim.BaudRate = ci.baud_rate;
            cim.DataBits = ci.data_bits;
            cim.FlowControl = (RefModel)_reference.FlowControls[ci.flow_control_id];
        }

        protected void populateMessageDefinitionModelProperties(MessageDefinitionModel mdm, message_definition md)
        {
            mdm.DisplayName = md.display_name;
            // Delimiters are read from the ascii_character1 navigation collection, and each id is
            // mapped to its shared reference character. An empty collection gives an empty list.
            // transferMessageDefModelToMessageDefEntity diffs against this same collection.
            mdm.Delimiters = md.ascii_character1.Select(d => _reference.AsciiCharacters[d.ascii_character_id]).ToList();
            mdm.LogFolderPath = md.log_folder_path;
            mdm.IsEnabled = md.is_enabled;
            mdm.IsLogged = md.is_logged;
            // The termination character id is not nullable here, so every message definition
            // resolves to one reference character.
            mdm.TerminationCharacter = _reference.AsciiCharacters[md.termination_character_id];
            mdm.IsRelayViaUdpBroadcast = md.is_relay_via_udp_broadcast;
            mdm.UdpBroadcastPortNo = md.udp_broadcast_port_no;
            mdm.PolledCommandPrompt = md.polled_command_prompt;
            mdm.PolledQueueOrder = md.polled_queue_order;
            mdm.DisplayOrder = md.display_order;
        }

        protected void populateDataFieldDefModelProperties(DataFieldDefinitionModel ddm, data_field_definition dd)
        {
            // Category and units are pairs of a reference choice and free text: the looked-up id
            // goes into SelectedRefModel and the text into UserEnteredValue. The Category and
            // Units objects must already exist on the model.
            ddm.Category.SelectedRefModel = (UERefModel)_reference.DataFieldCategories[dd.data_field_cat_id];
            ddm.Category.UserEnteredValue = dd.other_data_field_category;
            ddm.DisplayName = dd.display_name;
            ddm.NameSuffix = dd.name_suffix;
            ddm.Units.SelectedRefModel = (UERefModel) _reference.Units[dd.units_id];
            ddm.Units.UserEnteredValue = dd.other_units;
            ddm.IsEligibleBaseDataField = dd.is_eligible_base_data_field;
            ddm.IsIncludedAsRefDataSourceForCat = dd.is_included_as_ref_data_source_for_cat;
            ddm.ReferenceOrderInCat = dd.reference_order_in_cat;
            ddm.IsExcludedFromSAMOS = dd.is_excluded_from_samos;
            ddm.NumericPrecision = dd.numeric_precision;
            ddm.DisplayOrder = dd.display_order;
            // Each optional format id gives null when the column is null and otherwise its
            // reference entry. transferDataFieldDefModelToDataFieldDefEntity writes these back as
            // nullable ids in the same way.
            ddm.LatitudeFormat = dd.latitude_format_id == null ? null : _reference.LatitudeFormats[dd.latitude_format_id.Value];
            ddm.LongitudeFormat = dd.longitude_format_id == null ? null : _reference.LongitudeFormats[dd.longitude_format_id.Value];
            ddm.DatetimeFormat = dd.datetime_value_format_id == null ? null : _reference.DatetimeValueFormats[dd.datetime_value_format_id.Value];
            ddm.TimeFormat = dd.time_value_format_id == null ? null : _reference.TimeValueFormats[dd.time_value_format_id.Value];
            ddm.WindDirConvention = dd.wind_dir_convention_id == null ? null : _reference.WindDirectionConventions[dd.wind_dir_convention_id.Value];
            ddm.PressAdjustedToSeaLevel = dd.press_adjusted_to_sea_level_id == null ? null : _reference.PressAdjustedToSeaLevels[dd.press_adjusted_to_sea_level_id.Value];
            ddm.RadiometerDirection = dd.radiometer_direction_id == null ? null : _reference.RadiometerDirections[dd.radiometer_direction_id.Value];
            ddm.AnemometerZeroLineRefDeg = dd.anemometer_zero_line_ref_deg;
            // Fills DerivedBaseReferences with one entry per referenced message definition id,
            // holding that definition's display name. The key check keeps the first parameter met
            // for each id. For example, parameters pointing at definitions A, A and B give two
            // entries, A and B.
            foreach(var cp in dd.calculation_parameter)
            {
                if(!ddm.DerivedBaseReferences.ContainsKey(cp.message_definition_id))
                {
                    // Reads through two navigations, derived_message_def and then
                    // message_definition, so both must be loadable for every calculation
                    // parameter.
                    string display_name = cp.derived_message_def.message_definition.display_name;
                    ddm.DerivedBaseReferences.Add(cp.message_definition_id, display_name);
                }
            }
        }

        protected void populatePhysicalDeviceModelProperties(PhysicalDeviceModel pdm, physical_device pd, ICallarelFileRepository fileRepository)
        {
            pdm.DisplayName = pd.display_name;
            pdm.Type.SelectedRefModel = (UERefModel) _reference.PhysicalDeviceTypes[pd.physical_device_type_id];
            pdm.Type.UserEnteredValue = pd.other_physical_device_type;
            pdm.Manufacturer.SelectedRefModel = _reference.Manufacturers[pd.manufacturer_id]; 
            pdm.Manufacturer.UserEnteredValue = pd.other_manufacturer;
            pdm.ModelNo.SelectedRefModel = (UERefModel)_reference.ModelNos[pd.model_id];
            pdm.ModelNo.UserEnteredValue = pd.other_model;
            pdm.SerialNo = pd.serial_no;
            // Location and measurement reference system are read through navigation properties
            // rather than id columns, so a null navigation gives a null model value.
            pdm.Location = pd.location == null ? null : _reference.Locations[pd.location.location_id];
            pdm.DisplayOrder = pd.display_order;
            pdm.IsNoCalibration = pd.is_no_calibration;
            pdm.MeasRefSystem = pd.meas_ref_system == null ? null : _reference.MeasRefSystems[pd.meas_ref_system.meas_ref_system_id];
            pdm.XLocation = pd.x_location;
            pdm.YLocation = pd.y_location;
            pdm.ZLocation = pd.z_location;
            pdm.CDNumber = pd.cd_number;
            pdm.IsExternal = pd.is_external;
            pdm.TimeSourceDeviceID = pd.time_source_device_id;
            // Calibrations and tests are converted one at a time. Each calibration whose
            // callarel_file navigation is set causes one GetFromConfigStore call on the file
            // repository.
            pdm.PhysicalDeviceCalibrations = pd.physical_device_calibration.Select(c => getCalibrationModelFromEntity(c, fileRepository)).ToList();
            pdm.PhysicalDeviceTests = pd.physical_device_test.Select(getTestModelFromEntity).ToList();
        }

        protected PhysicalDeviceCalibrationModel getCalibrationModelFromEntity(physical_device_calibration entity, ICallarelFileRepository fileRepository)
        {
            // CalibrationFile is fetched from the file repository by the linked file's id only
            // when the callarel_file navigation is set; otherwise it stays null.
            return new PhysicalDeviceCalibrationModel()
            {
                DeviceCalibrationID = entity.device_calibration_id,
                CalibrationDate = entity.calibration_date,
                CalibrationFile = entity.callarel_file == null ? null : fileRepository.GetFromConfigStore(entity.callarel_file.callarel_file_id, false, false),
                Notes = entity.notes
            };
        }

        protected PhysicalDeviceTestModel getTestModelFromEntity(physical_device_test entity)
        {
            return new PhysicalDeviceTestModel()
                {
                    PhysicalDeviceTestID = entity.physical_device_test_id,
                    TestDate = entity.test_date,
                    TestResults = entity.test_results,
                    Tester = entity.tester
                };
        }

        protected void transferSensorIntModelToSensorIntEntity(SensorInterfaceModel sim, sensor_interface si, callarelEntities context)
        {
            // The Guid is copied from the model, so the row keeps the model's identity instead of
            // getting a new key.
            si.sensor_interface_id = sim.ID;
            si.ship_id = sim.ShipID;
            si.description = sim.Description;
            si.comment = sim.Comment;
            si.keywords = sim.Keywords;
            // The type row is looked up by the DbTypeName registered for the model's
            // ConfigModelType. If no row has that name, FirstOrDefault leaves
            // sensor_interface_type null.
            string type = _reference.ConcreteTypeMetadata[sim.ConfigModelType].DbTypeName;
            si.sensor_interface_type = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == type);
            // A null or empty DisplayName falls back to Name, so the stored display name is filled
            // whenever Name is. The other transfer helpers apply the same rule.
            si.display_name = string.IsNullOrEmpty(sim.DisplayName) ? sim.Name : sim.DisplayName;
            si.is_enabled = sim.IsEnabled;
            si.display_order = sim.DisplayOrder;
        }

        protected void transferComIntModelToComIntEntity(ComInterfaceModel cim, com_interface ci, callarelEntities context)
        {
            // Shared sensor-interface columns are written through the linked sensor_interface
            // entity, so ci.sensor_interface must already be set before this call.
            transferSensorIntModelToSensorIntEntity(cim, ci.sensor_interface, context);
            ci.com_port = cim.ComPort;
            // Parity, stop bits and flow control must be non-null on the model, because only their
            // ids are read and stored.
            ci.parity_id = cim.Parity.ID;
            ci.stop_bits_id = cim.StopBits.ID;
            ci.baud_rate = cim.BaudRate;
            ci.data_bits = (byte)cim.DataBits;
            ci.flow_control_id = cim.FlowControl.ID;
        }

        protected void transferMessageDefModelToMessageDefEntity(MessageDefinitionModel mdm, message_definition md, callarelEntities context)
        {
            md.message_definition_id = mdm.ID;
            md.ship_id = mdm.ShipID;
            md.description = mdm.Description;
            md.comment = mdm.Comment;
            md.keywords = mdm.Keywords;

            // The owning sensor interface is the first OwnedBy relationship whose related model is
            // a SensorInterfaceModel. If there is none, sensor_interface_id keeps whatever value
            // the entity already had.
            var sensorIntRelationship = mdm.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel is SensorInterfaceModel);
            if (sensorIntRelationship != null)
            {
                md.sensor_interface_id = sensorIntRelationship.RelatedConfigModel.ID;
            }
            string type = _reference.ConcreteTypeMetadata[mdm.ConfigModelType].DbTypeName;
            // Resolved by type name in the same way as the sensor interface type; an unknown name
            // leaves message_type null.
            md.message_type = context.message_type.FirstOrDefault(t => t.message_type_name == type);
            md.display_name = string.IsNullOrEmpty(mdm.DisplayName) ? mdm.Name : mdm.DisplayName;
            md.log_folder_path = mdm.LogFolderPath;
            md.is_enabled = mdm.IsEnabled;
            md.is_logged = mdm.IsLogged;
            md.termination_character_id = mdm.TerminationCharacter.ID;
            md.is_relay_via_udp_broadcast = mdm.IsRelayViaUdpBroadcast;
            md.udp_broadcast_port_no = mdm.UdpBroadcastPortNo;
            md.polled_command_prompt = mdm.PolledCommandPrompt;
            md.polled_queue_order = mdm.PolledQueueOrder;
            md.display_order = mdm.DisplayOrder;

            // Delimiters are synchronised as a set difference on ascii character ids instead of
            // being cleared and re-added, so unchanged links stay as they are. For example,
            // existing {1,2} and model {2,3} give add {3} and delete {1}. A null Delimiters list
            // counts as empty and removes every existing delimiter.
            var existingDelimIds = md.ascii_character1.Select(a => a.ascii_character_id).ToList();
            var newDelimIds = new List<int>(); 
            if(mdm.Delimiters != null)
            {
                newDelimIds = mdm.Delimiters.Select(d => d.ID).ToList();
            }
            var delimsToBeAdded = newDelimIds.Except(existingDelimIds).ToList();
            var delimsToBeDeleted = existingDelimIds.Except(newDelimIds).ToList();

            foreach(var charId in delimsToBeAdded)
            {
                // Find goes through the context, so the link refers to an existing ascii_character
                // row and does not create a new character.
                md.ascii_character1.Add(context.ascii_character.Find(charId));
            }
            foreach(var charId in delimsToBeDeleted)
            {
                md.ascii_character1.Remove(context.ascii_character.Find(charId));
            }
        }

        protected void transferDataFieldDefModelToDataFieldDefEntity(DataFieldDefinitionModel ddm, data_field_definition dd, callarelEntities context)
        {
            dd.data_field_def_id = ddm.ID;
            dd.ship_id = ddm.ShipID;
            dd.description = ddm.Description;
            dd.comment = ddm.Comment;
            dd.keywords = ddm.Keywords;
            string type = _reference.ConcreteTypeMetadata[ddm.ConfigModelType].DbTypeName;
            // Resolved by type name like the other types; an unknown name leaves data_field_type
            // null.
            dd.data_field_type = context.data_field_type.FirstOrDefault(t => t.data_field_type_name == type);
            // Category and units are required (critical in validation) and their columns NOT NULL,
            // so a field without them is refused by name rather than failing on a null reference.
            if (ddm.Category.SelectedRefModel == null || ddm.Units.SelectedRefModel == null)
                throw new CALLAREL.Exceptions.WorkingConfigurationException($"Data field {ddm.DisplayName} needs a category and units before it can be saved.");
            // Only the id of the selected category is stored, together with any free text in
            // other_data_field_category; units are handled the same way a few lines below.
            dd.data_field_cat_id = ddm.Category.SelectedRefModel.ID;
            dd.other_data_field_category = ddm.Category.UserEnteredValue;
            dd.display_name = string.IsNullOrEmpty(ddm.DisplayName) ? ddm.Name : ddm.DisplayName;
            dd.name_suffix = ddm.NameSuffix;
            dd.units_id = ddm.Units.SelectedRefModel.ID;
            dd.other_units = ddm.Units.UserEnteredValue;
            dd.is_eligible_base_data_field = ddm.IsEligibleBaseDataField;
            dd.is_included_as_ref_data_source_for_cat = ddm.IsIncludedAsRefDataSourceForCat;
            dd.reference_order_in_cat = ddm.ReferenceOrderInCat;
            dd.is_excluded_from_samos = ddm.IsExcludedFromSAMOS;
            dd.numeric_precision = ddm.NumericPrecision;
            dd.display_order = ddm.DisplayOrder;
            // Each optional format stores its id, or null when the model holds no format.
            dd.latitude_format_id = ddm.LatitudeFormat == null ? null : (int?)ddm.LatitudeFormat.ID;
            dd.longitude_format_id = ddm.LongitudeFormat == null ? null : (int?)ddm.LongitudeFormat.ID; 
            dd.datetime_value_format_id = ddm.DatetimeFormat == null ? null : (int?)ddm.DatetimeFormat.ID; 
            dd.time_value_format_id = ddm.TimeFormat == null ? null : (int?)ddm.TimeFormat.ID;
            dd.wind_dir_convention_id = ddm.WindDirConvention == null ? null : (int?)ddm.WindDirConvention.ID;
            dd.press_adjusted_to_sea_level_id = ddm.PressAdjustedToSeaLevel == null ? null : (int?)ddm.PressAdjustedToSeaLevel.ID;
            dd.radiometer_direction_id = ddm.RadiometerDirection == null ? null : (int?)ddm.RadiometerDirection.ID;
            dd.anemometer_zero_line_ref_deg = ddm.AnemometerZeroLineRefDeg;
        }

        protected void transferPhysicalDeviceModelToPhysicalDeviceEntity(PhysicalDeviceModel pdm, physical_device pd, callarelEntities context, ICallarelFileRepository fileRepository)
        {
            pd.physical_device_id = pdm.ID;
            pd.ship_id = pdm.ShipID;
            pd.description = pdm.Description;
            pd.comment = pdm.Comment;
            pd.keywords = pdm.Keywords;

            // The parent device is the first OwnedBy relationship to another PhysicalDeviceModel.
            // Unlike the message definition link, the parent id is set to null when there is no
            // such relationship.
            var parentDefRelationship = pdm.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel is PhysicalDeviceModel);
            if (parentDefRelationship != null)
            {
                pd.parent_physical_device_id = parentDefRelationship.RelatedConfigModel.ID;
            }
            else
            {
                pd.parent_physical_device_id = null;
            }

            pd.display_name = string.IsNullOrEmpty(pdm.DisplayName) ? pdm.Name : pdm.DisplayName;
            // Type, manufacturer and model number are required here, because the code reads
            // SelectedRefModel.ID from each.
            pd.physical_device_type_id = pdm.Type.SelectedRefModel.ID;
            pd.other_physical_device_type = pdm.Type.UserEnteredValue;
            pd.manufacturer_id = pdm.Manufacturer.SelectedRefModel.ID;
            pd.other_manufacturer = pdm.Manufacturer.UserEnteredValue;
            pd.model_id = pdm.ModelNo.SelectedRefModel.ID;
            pd.other_model = pdm.ModelNo.UserEnteredValue;
            pd.serial_no = pdm.SerialNo;
            // Location and measurement reference system are written as nullable id columns, even
            // though they are read back through navigation properties.
            pd.location_id = pdm.Location == null ? null : (int?) pdm.Location.ID;
            pd.display_order = pdm.DisplayOrder;
            pd.is_no_calibration = pdm.IsNoCalibration;
            pd.meas_ref_system_id = pdm.MeasRefSystem == null ? null : (int?)pdm.MeasRefSystem.ID;
            pd.x_location = pdm.XLocation;
            pd.y_location = pdm.YLocation;
            pd.z_location = pdm.ZLocation;
            pd.cd_number = pdm.CDNumber;
            pd.is_external = pdm.IsExternal;
            pd.time_source_device_id = pdm.TimeSourceDeviceID;

            //create dictionaries for O(1) access on both the exiting and new calibrations
            var existingCals = pd.physical_device_calibration.Select(c => getCalibrationModelFromEntity(c, fileRepository)).ToDictionary(m => m.DeviceCalibrationID);
            // Both dictionaries are keyed by DeviceCalibrationID, so duplicate ids in the model's
            // list make ToDictionary throw ArgumentException. The existing side is rebuilt as
            // models through getCalibrationModelFromEntity, which fetches each linked file from
            // the repository so the two sides can be compared.
            var newCals = pdm.PhysicalDeviceCalibrations.ToDictionary(c => c.DeviceCalibrationID);

            // list for added cals
            var calsToAdd = newCals.Values.Where(c => !existingCals.ContainsKey(c.DeviceCalibrationID)).ToList();

            // list fro deleted cals
            var calsToDelete = existingCals.Values.Where(c => !newCals.ContainsKey(c.DeviceCalibrationID)).ToList();

            // list for entities that existed before and will after the update
            var calsToUpdate = newCals.Values.Intersect(existingCals.Values, new PhysicalDeviceCalibrationModelEqualityComparer()).ToList();
            
            // list for those existing cals that had changes
            var calsWithChanges = newCals.Values.Except(calsToUpdate, new PhysicalDeviceCalibrationModelEqualityComparer()).Except(calsToAdd, new PhysicalDeviceCalibrationModelEqualityComparer()).ToList();

            // calsToUpdate holds the new models that the comparer finds equal to an existing one.
            // calsWithChanges is what remains after those and the additions are removed. For
            // example, existing {A,B} and a model list {A unchanged, B that the comparer sees as
            // different, C} give add {C}, delete none and changed {B}.
            foreach (var cal in calsToAdd)
            {
                var entity = new physical_device_calibration();
                entity.device_calibration_id = cal.DeviceCalibrationID;
                entity.physical_device_id = pdm.ID;
                entity.calibration_date = cal.CalibrationDate;
                // A file whose bytes are not loaded has them loaded before it is handed to
                // addCalibrationFile.
                if(cal.CalibrationFile != null)
                {
                    if (cal.CalibrationFile.FileData == null)
                    {
                        fileRepository.LoadCallarelFileData(cal.CalibrationFile, true, true);
                    }
                    // The calibration gets both the callarel_file navigation and the foreign key to the
                    // file.
                    addCalibrationFile(cal.CalibrationFile, entity, context, fileRepository);
                    entity.calibration_file_id = cal.CalibrationFile.CallarelFileID;
                }
                entity.notes = cal.Notes;


                // The new row is attached by adding it to the device's calibration collection, not
                // by setting an entry state.
                pd.physical_device_calibration.Add(entity);
            }

            foreach (var cal in calsToDelete)
            {
                // The row must still be in the device's loaded collection, because First throws if
                // no calibration has this id.
                var entity = pd.physical_device_calibration.First(c => c.device_calibration_id == cal.DeviceCalibrationID);
                // The linked file is removed through the file repository before the calibration
                // row itself is marked Deleted.
                if(entity.calibration_file_id.HasValue)
                {
                    deleteCalibrationFile(entity.calibration_file_id.Value, entity, context, fileRepository);
                }
                context.Entry(entity).State = EntityState.Deleted;
            }

            // The file link of an edited calibration is reconciled in four cases. If the model has
            // no file but the row does, the file is deleted; if the model has a file but the row
            // has none, it is added. If both have files with different ids, the old one is deleted
            // and the new one added; if the ids match, the file is left alone.
            foreach (var cal in calsWithChanges)
            {
                var entity = pd.physical_device_calibration.First(c => c.device_calibration_id == cal.DeviceCalibrationID);
                entity.calibration_date = cal.CalibrationDate;
                if (cal.CalibrationFile == null)
                {
                    if(entity.calibration_file_id != null)
                    {
                        deleteCalibrationFile(entity.calibration_file_id.Value, entity, context, fileRepository);
                    }
                }
                else
                {
                    // Bytes are loaded only when the model's file differs from the one already
                    // linked, because an unchanged link needs no file data.
                    if (cal.CalibrationFile.FileData == null && entity.calibration_file_id != cal.CalibrationFile.CallarelFileID)
                    {
                        fileRepository.LoadCallarelFileData(cal.CalibrationFile, true, true);
                    }
                    if(entity.calibration_file_id == null)
                    {
                        addCalibrationFile(cal.CalibrationFile, entity, context, fileRepository); 
                    }
                    else if(entity.calibration_file_id != cal.CalibrationFile.CallarelFileID)
                    {
                        deleteCalibrationFile(entity.calibration_file_id.Value, entity, context, fileRepository);
                        addCalibrationFile(cal.CalibrationFile, entity, context, fileRepository);
                    }
                }
                
                entity.notes = cal.Notes;

                // Setting the state to Modified marks every column as changed, so the whole row is
                // written even if only the notes differ.
                context.Entry(entity).State = EntityState.Modified;
            }

            //create dictionaries for O(1) access on both the exiting and new tests
            var existingTests = pd.physical_device_test.Select(getTestModelFromEntity).ToDictionary(m => m.PhysicalDeviceTestID);
            // Tests follow the same add, delete and changed classification as calibrations, keyed
            // by PhysicalDeviceTestID. Duplicate ids throw in ToDictionary. Tests have no files,
            // so each step only copies columns or sets a row state.
            var newTests = pdm.PhysicalDeviceTests.ToDictionary(t => t.PhysicalDeviceTestID);

            // list for added tests
            var testsToAdd = newTests.Values.Where(t => !existingTests.ContainsKey(t.PhysicalDeviceTestID)).ToList();

            // list fro deleted tests
            var testsToDelete = existingTests.Values.Where(t => !newTests.ContainsKey(t.PhysicalDeviceTestID)).ToList();

            // list for entities that existed before and will after the update
            var testsToUpdate = newTests.Values.Intersect(existingTests.Values, new PhysicalDeviceTestModelEqualityComparer()).ToList();

            // list for those existing tests that had changes
            var testsWithChanges = newTests.Values.Except(testsToUpdate, new PhysicalDeviceTestModelEqualityComparer()).Except(testsToAdd, new PhysicalDeviceTestModelEqualityComparer()).ToList();

            // New tests are attached through the device's collection, as new calibrations are.
            foreach (var test in testsToAdd)
            {
                var entity = new physical_device_test
                {
                    physical_device_test_id = test.PhysicalDeviceTestID,
                    physical_device_id = pdm.ID,
                    test_date = test.TestDate,
                    test_results = test.TestResults,
                    tester = test.Tester
                };

                pd.physical_device_test.Add(entity);
            }

            // Deleted tests have no child records to clean up first, so the row is only marked
            // Deleted.
            foreach (var test in testsToDelete)
            {
                var entity = pd.physical_device_test.First(t => t.physical_device_test_id == test.PhysicalDeviceTestID);
               
                context.Entry(entity).State = EntityState.Deleted;
            }

            foreach (var test in testsWithChanges)
            {
                var entity = pd.physical_device_test.First(t => t.physical_device_test_id == test.PhysicalDeviceTestID);
                entity.test_date = test.TestDate;
                entity.test_results = test.TestResults;
                entity.tester = test.Tester;

                context.Entry(entity).State = EntityState.Modified;
            }
        }

        /// <summary>
        /// Links the calibration to the callarel_file row that AddOrGet hands back and returns
        /// AddOrGet's result.
        /// </summary>
        protected AddOrGetResult addCalibrationFile(CallarelFileModel calFile, physical_device_calibration calibrationEntity, callarelEntities context, ICallarelFileRepository fileRepository)
        {
            // The file repository fills callarelFileEntity through the out parameter, using the
            // same context. The callers in this file ignore the returned result.
            callarel_file callarelFileEntity;
            var result =  fileRepository.AddOrGet(calFile, out callarelFileEntity, context);
            calibrationEntity.callarel_file = callarelFileEntity;
            return result;
        }

        /// <summary>
        /// Clears the calibration's foreign key before asking the file repository to delete the
        /// file row in the same context, so the calibration no longer refers to that file by id.
        /// </summary>
        protected void deleteCalibrationFile(Guid fileID, physical_device_calibration calibrationEntity, callarelEntities context, ICallarelFileRepository fileRepository)
        {
            var callarelFileEntity = context.callarel_file.Find(fileID);
            calibrationEntity.calibration_file_id = null;
            fileRepository.Delete(fileID, context);
        }
        #endregion Protected Methods


        #region Protected Abstract and Virtual
        /// <summary>
        /// These are the only write path: subclasses implement them with the context that the
        /// throwing overloads above do not receive.
        /// </summary>
        public abstract void Add(T item, TContext context);
        public abstract void Edit(T item, TContext context);
        public abstract void Delete(T item, TContext context);

        #region IDisposable Members
        /// <summary>
        /// Marks the instance disposed. The base class holds nothing to release; subclasses can
        /// override this to release their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
 
            }
 
            _disposed = true;
        }
 
        /// <summary>
        /// Runs Dispose(true) and then suppresses finalization, following the standard dispose
        /// pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        } 
        #endregion IDisposable Members

        #endregion Protected Abstract and Virtual
    }
}
