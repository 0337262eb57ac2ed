/*
 * Puts the configuration items of many concrete kinds behind one object. Reads merge the results
 * of several per-kind stores into Guid-keyed dictionaries, or route a single lookup to one store
 * by a type-name string. Writes take a ConfigModel, test its runtime type, and forward it to a
 * typed Add, Edit or Delete overload, which calls exactly one store with the caller's context.
 * Each store is built from the app settings the first time its property is read; the device image,
 * standard physical device and time server stores also get the file repository. Stores therefore
 * exist only for kinds that were actually used, and Dispose releases just those. Physical device
 * lookups also consult the device type table of the shared reference model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using NLog;
using CALLAREL.FileRepository;

namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// Single entry point over one store per configuration item type. Each store is created on
    /// first use and released by Dispose. Callers pass their own callarelEntities context for
    /// writes; this class neither creates nor disposes that context.
    /// </summary>
    internal class MasterConfigModelRepository : IDisposable
    {
        /// <summary>
        /// App settings handed to every store this class creates. They are kept on the object
        /// because stores are built lazily, possibly long after construction, on the first read of
        /// each store property.
        /// </summary>
        private readonly IAppSettingsRepository _appSettings;
        /// <summary>
        /// File repository passed only to the device image, standard physical device and time
        /// server stores. All the interface, message definition and data field stores are built
        /// from the settings alone.
        /// </summary>
        private readonly ICallarelFileRepository _fileRepository;
        /// <summary>
        /// Captured from ReferenceModel.Instance when the object is created. It is read only by
        /// GetPhysicalDevice, which searches its PhysicalDeviceTypes values by name to decide which
        /// store holds a device.
        /// </summary>
        private ReferenceModel _reference = ReferenceModel.Instance;

        /// <summary>
        /// Neither argument is checked here; both are stored as given. They are first used when one
        /// of the store properties below builds its store, so no store exists straight after
        /// construction.
        /// </summary>
        public MasterConfigModelRepository(IAppSettingsRepository appSettings, ICallarelFileRepository fileRepo)
        {
            _appSettings = appSettings;
            _fileRepository = fileRepo;
        }

        /// <summary>
        /// Stays null until ComInterfaceRep is first read. Dispose tests this field rather than the
        /// property, so a store that was never used is never created just to be disposed.
        /// </summary>
        private ComInterfaceRepository _comInterfaceRepository;
        private ComInterfaceRepository ComInterfaceRep
        {
            get
            {
                // The ?? operator constructs the store only while the field is null and otherwise
                // returns the existing one. Every later read, and Dispose, therefore sees the same
                // instance, and only this property ever assigns the field.
                _comInterfaceRepository = _comInterfaceRepository ?? new ComInterfaceRepository(_appSettings);
                return _comInterfaceRepository;
            }
        }

        private PolledComInterfaceRepository _polledComInterfaceRepository;
        private PolledComInterfaceRepository PolledComInterfaceRep
        {
            get
            {
                // Same lazy pattern as the COM store: built from app settings on the first read,
                // then reused for every later call.
                _polledComInterfaceRepository = _polledComInterfaceRepository ?? new PolledComInterfaceRepository(_appSettings);
                return _polledComInterfaceRepository;
            }
        }

        private NetworkInterfaceRepository _networkInterfaceRepository;
        private NetworkInterfaceRepository NetworkInterfaceRep
        {
            get
            {
                _networkInterfaceRepository = _networkInterfaceRepository ?? new NetworkInterfaceRepository(_appSettings);
                return _networkInterfaceRepository;
            }
        }

        private ManualInterfaceRepository _manualInterfaceRepository;
        private ManualInterfaceRepository ManualInterfaceRep
        {
            get
            {
                _manualInterfaceRepository = _manualInterfaceRepository ?? new ManualInterfaceRepository(_appSettings);
                return _manualInterfaceRepository;
            }
        }

        private DerivedInterfaceRepository _derivedInterfaceRepository;
        private DerivedInterfaceRepository DerivedInterfaceRep
        {
            get
            {
                // Built on the first read; it serves only the exact name "Derived" in
                // GetSensorInterface and the DerivedInterfaceModel overloads.
                _derivedInterfaceRepository = _derivedInterfaceRepository ?? new DerivedInterfaceRepository(_appSettings);
                return _derivedInterfaceRepository;
            }
        }

        private SamosDerivedInterfaceRepository _samosDerivedInterfaceRepository;
        private SamosDerivedInterfaceRepository SamosDerivedInterfaceRep
        {
            get
            {
                _samosDerivedInterfaceRepository = _samosDerivedInterfaceRepository ?? new SamosDerivedInterfaceRepository(_appSettings);
                return _samosDerivedInterfaceRepository;
            }
        }

        private NmeaMessageDefRepository _nmeaMessageDefRepository;
        private NmeaMessageDefRepository NmeaMessageDefRep
        {
            get
            {
                _nmeaMessageDefRepository = _nmeaMessageDefRepository ?? new NmeaMessageDefRepository(_appSettings);
                return _nmeaMessageDefRepository;
            }
        }

        private DerivedMessageDefRepository _derivedMessageDefRepository;
        private DerivedMessageDefRepository DerivedMessageDefRep
        {
            get
            {
                // Serves every message type name that starts with "Derived", not only the exact
                // word, because GetMessageDefinition routes to it by prefix.
                _derivedMessageDefRepository = _derivedMessageDefRepository ?? new DerivedMessageDefRepository(_appSettings);
                return _derivedMessageDefRepository;
            }
        }

        private DelimitedMessageDefRepository _delimitedMessageDefRepository;
        private DelimitedMessageDefRepository DelimitedMessageDefRep
        {
            get
            {
                _delimitedMessageDefRepository = _delimitedMessageDefRepository ?? new DelimitedMessageDefRepository(_appSettings);
                return _delimitedMessageDefRepository;
            }
        }

        private FixedMessageDefRepository _fixedMessageDefRepository;
        private FixedMessageDefRepository FixedMessageDefRep
        {
            get
            {
                _fixedMessageDefRepository = _fixedMessageDefRepository ?? new FixedMessageDefRepository(_appSettings);
                return _fixedMessageDefRepository;
            }
        }

        private DelimitedDataFieldDefRepository _delimitedDataFieldDefRepository;
        private DelimitedDataFieldDefRepository DelimitedDataFieldDefRep
        {
            get
            {
                _delimitedDataFieldDefRepository = _delimitedDataFieldDefRepository ?? new DelimitedDataFieldDefRepository(_appSettings);
                return _delimitedDataFieldDefRepository;
            }
        }

        private FixedDataFieldDefRepository _fixedDataFieldDefRepository;
        private FixedDataFieldDefRepository FixedDataFieldDefRep
        {
            get
            {
                _fixedDataFieldDefRepository = _fixedDataFieldDefRepository ?? new FixedDataFieldDefRepository(_appSettings);
                return _fixedDataFieldDefRepository;
            }
        }

        private DerivedDataFieldDefRepository _derivedDataFieldDefRepository;
        private DerivedDataFieldDefRepository DerivedDataFieldDefRep
        {
            get
            {
                _derivedDataFieldDefRepository = _derivedDataFieldDefRepository ?? new DerivedDataFieldDefRepository(_appSettings);
                return _derivedDataFieldDefRepository;
            }
        }

        private DeviceImageRepository _deviceImageRepository;
        private DeviceImageRepository DeviceImageRep
        {
            get
            {
                // Unlike the interface and definition stores, this one also receives the file
                // repository, and its selects take two extra flags forwarded from
                // GetAllDeviceImages and GetDeviceImage.
                _deviceImageRepository = _deviceImageRepository ?? new DeviceImageRepository(_appSettings, _fileRepository);
                return _deviceImageRepository;
            }
        }

        private StandardPhysicalDeviceRepository _standardPhysicalDeviceRepository;
        private StandardPhysicalDeviceRepository StandardPhysicalDeviceRep
        {
            get
            {
                // Also built with the file repository. It is the store chosen by GetPhysicalDevice
                // for any device type whose reference entry is flagged as standard.
                _standardPhysicalDeviceRepository = _standardPhysicalDeviceRepository ?? new StandardPhysicalDeviceRepository(_appSettings, _fileRepository);
                return _standardPhysicalDeviceRepository;
            }
        }

        private TimeServerRepository _timeServerRepository;
        private TimeServerRepository TimeServerRep
        {
            get
            {
                // Also built with the file repository. GetPhysicalDevice reaches it only for the
                // exact name "Time Server", and only when that type is not flagged as standard.
                _timeServerRepository = _timeServerRepository ?? new TimeServerRepository(_appSettings, _fileRepository);
                return _timeServerRepository;
            }
        }

        /// <summary>
        /// Reads every item from all six sensor interface stores and keys each item by its ID,
        /// building any of those stores not yet created. The order is COM, Polled COM, Network,
        /// Manual, Derived, SAMOS Derived. Dictionary.Add throws ArgumentException on a repeated
        /// key, so one ID returned by two stores, or twice by one store, aborts the call and no
        /// dictionary is returned. Example: 2 COM items and 1 Network item with distinct IDs give a
        /// dictionary of 3 entries.
        /// </summary>
        public Dictionary<Guid, SensorInterfaceModel> GetAllSensorInterfaces()
        {
            // A new dictionary is built on each call, so a caller that changes the returned
            // dictionary does not affect later calls.
            Dictionary<Guid, SensorInterfaceModel> allSensorInterfaces = new Dictionary<Guid, SensorInterfaceModel>();

            foreach (ComInterfaceModel comInterface in ComInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(comInterface.ID, comInterface);
            }

            foreach (PolledComInterfaceModel polledComInterface in PolledComInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(polledComInterface.ID, polledComInterface);
            }

            foreach (NetworkInterfaceModel networkInterface in NetworkInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(networkInterface.ID, networkInterface);
            }

            foreach (ManualInterfaceModel manualInterface in ManualInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(manualInterface.ID, manualInterface);
            }

            foreach (DerivedInterfaceModel derivedInterface in DerivedInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(derivedInterface.ID, derivedInterface);
            }

            // The SAMOS Derived items are added last. If one shares an ID with an item from any
            // earlier store, this Add throws after all five earlier stores have already been read.
            foreach (SamosDerivedInterfaceModel samosDerivedInterface in SamosDerivedInterfaceRep.SelectAll())
            {
                allSensorInterfaces.Add(samosDerivedInterface.ID, samosDerivedInterface);
            }

            // When all six stores return nothing, the result is an empty dictionary, not null.
            return allSensorInterfaces;
        }

        /// <summary>
        /// Routes by an exact, case-sensitive match of the type name: "COM", "Polled COM",
        /// "Network", "Manual", "Derived" and "SAMOS Derived" each select their own store. Only the
        /// matched store's property is read, so at most one store is created per call. Any other
        /// name, including "com" or null, compares false everywhere and reaches the final return
        /// without touching a store.
        /// </summary>
        public SensorInterfaceModel GetSensorInterface(string sensorInterfaceTypeName, Guid id)
        {
            if (sensorInterfaceTypeName == "COM")
            {
                return ComInterfaceRep.SelectById(id);
            }
            if (sensorInterfaceTypeName == "Polled COM")
            {
                return PolledComInterfaceRep.SelectById(id);
            }
            if (sensorInterfaceTypeName == "Network")
            {
                return NetworkInterfaceRep.SelectById(id);
            }
            if (sensorInterfaceTypeName == "Manual")
            {
                return ManualInterfaceRep.SelectById(id);
            }
            if (sensorInterfaceTypeName == "Derived")
            {
                return DerivedInterfaceRep.SelectById(id);
            }
            if (sensorInterfaceTypeName == "SAMOS Derived")
            {
                return SamosDerivedInterfaceRep.SelectById(id);
            }

            // Null is returned for an unrecognised type name. It is also returned whenever the
            // chosen store's SelectById returns null, so the result alone does not tell a caller
            // which case occurred.
            return null;
        }

        /// <summary>
        /// Merges the four message definition stores in the order NMEA, Derived, Delimited, Fixed
        /// into one Guid-keyed dictionary. As with sensor interfaces, a repeated ID across or
        /// within stores makes Add throw and nothing is returned.
        /// </summary>
        public Dictionary<Guid, MessageDefinitionModel> GetAllMessageDefinitions()
        {
            Dictionary<Guid, MessageDefinitionModel> allMessageDefinitions = new Dictionary<Guid, MessageDefinitionModel>();
            foreach (NmeaMessageDefModel model in NmeaMessageDefRep.SelectAll())
            {
                allMessageDefinitions.Add(model.ID, model);
            }
            foreach (DerivedMessageDefModel model in DerivedMessageDefRep.SelectAll())
            {
                allMessageDefinitions.Add(model.ID, model);
            }
            foreach (DelimitedMessageDefModel model in DelimitedMessageDefRep.SelectAll())
            {
                allMessageDefinitions.Add(model.ID, model);
            }
            foreach (FixedMessageDefModel model in FixedMessageDefRep.SelectAll())
            {
                allMessageDefinitions.Add(model.ID, model);
            }

            return allMessageDefinitions;
        }

        /// <summary>
        /// "NMEA 0183", "Delimited" and "Fixed" must match exactly. The Derived store is chosen by
        /// prefix, so "Derived" and any longer name that begins with it, for example "Derived X",
        /// reach the same store. The prefix test comes last, after the exact tests have been tried.
        /// </summary>
        public MessageDefinitionModel GetMessageDefinition(string messageTypeName, Guid id)
        {
            if (messageTypeName == "NMEA 0183")
            {
                return NmeaMessageDefRep.SelectById(id);
            }
            if (messageTypeName == "Delimited")
            {
                return DelimitedMessageDefRep.SelectById(id);
            }
            if (messageTypeName == "Fixed")
            {
                return FixedMessageDefRep.SelectById(id);
            }
            // A null name passes the three equality tests as false and reaches this call, and
            // StartsWith on a null reference throws NullReferenceException. The sensor interface
            // and data field lookups return null for a null name instead.
            if (messageTypeName.StartsWith("Derived"))
            {
                return DerivedMessageDefRep.SelectById(id);
            }

            // Reached for any name that is neither one of the three exact names nor starts with
            // "Derived"; no store is created in that case.
            return null;
        }

        /// <summary>
        /// Merges the three data field definition stores in the order Delimited, Fixed, Derived. A
        /// repeated ID makes Dictionary.Add throw ArgumentException and the call returns nothing.
        /// Example: 4 delimited and 2 fixed fields with distinct IDs give 6 entries.
        /// </summary>
        public Dictionary<Guid, DataFieldDefinitionModel> GetAllDataFieldDefinitions()
        {
            Dictionary<Guid, DataFieldDefinitionModel> allDataFieldDefinitions = new Dictionary<Guid, DataFieldDefinitionModel>();
            foreach (DelimitedDataFieldDefModel model in DelimitedDataFieldDefRep.SelectAll())
            {
                allDataFieldDefinitions.Add(model.ID, model);
            }
            foreach (FixedDataFieldDefModel model in FixedDataFieldDefRep.SelectAll())
            {
                allDataFieldDefinitions.Add(model.ID, model);
            }
            foreach (DerivedDataFieldDefModel model in DerivedDataFieldDefRep.SelectAll())
            {
                allDataFieldDefinitions.Add(model.ID, model);
            }

            return allDataFieldDefinitions;
        }

        /// <summary>
        /// Every name, "Derived" included, must match exactly here; unlike GetMessageDefinition
        /// there is no prefix test. An unknown or null name returns null without creating a store.
        /// </summary>
        public DataFieldDefinitionModel GetDataFieldDefinition(string dataFieldTypeName, Guid id)
        {
            if (dataFieldTypeName == "Delimited")
            {
                return DelimitedDataFieldDefRep.SelectById(id);
            }
            if (dataFieldTypeName == "Fixed")
            {
                return FixedDataFieldDefRep.SelectById(id);
            }
            if (dataFieldTypeName == "Derived")
            {
                return DerivedDataFieldDefRep.SelectById(id);
            }

            return null;
        }

        /// <summary>
        /// Collects standard physical devices first and then time servers into one dictionary keyed
        /// by ID. A time server whose ID equals that of a standard device makes Add throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<Guid, PhysicalDeviceModel> GetAllPhysicalDevices()
        {
            Dictionary<Guid, PhysicalDeviceModel> allPhysicalDevices = new Dictionary<Guid, PhysicalDeviceModel>();
            foreach (StandardPhysicalDeviceModel standardPhysicalDevice in StandardPhysicalDeviceRep.SelectAll())
            {
                allPhysicalDevices.Add(standardPhysicalDevice.ID, standardPhysicalDevice);
            }
            foreach (TimeServerModel timeServer in TimeServerRep.SelectAll())
            {
                allPhysicalDevices.Add(timeServer.ID, timeServer);
            }

            return allPhysicalDevices;
        }

        /// <summary>
        /// The name is resolved through the reference model before any store is chosen. If the type
        /// is flagged as standard, the standard device store answers, whatever the name is.
        /// </summary>
        public PhysicalDeviceModel GetPhysicalDevice(string physicalDeviceTypeName, Guid id)
        {
            // First throws InvalidOperationException when no type in PhysicalDeviceTypes has this
            // name, so an unknown or null name raises an exception here instead of returning null.
            // If several types share the name, the first one in the dictionary's enumeration order
            // decides.
            if (_reference.PhysicalDeviceTypes.Values.First(t => t.Name == physicalDeviceTypeName).IsStandardPhysicalDevice)
            {
                return StandardPhysicalDeviceRep.SelectById(id);
            }
            // Reached only when the named type is not flagged as standard. The time server store
            // is then used only for the exact string "Time Server"; if the reference entry for
            // that name were flagged standard, the branch above would take it instead.
            if (physicalDeviceTypeName == "Time Server")
            {
                return TimeServerRep.SelectById(id);
            }

            // A type that exists in the reference table but is neither flagged standard nor named
            // "Time Server" ends here with null.
            return null;
        }

        /// <summary>
        /// Both flags are forwarded unchanged to the store's SelectAll. ToDictionary keys each
        /// image by its ID and throws ArgumentException if two returned images share an ID.
        /// </summary>
        public Dictionary<Guid, DeviceImageModel> GetAllDeviceImages(bool includeFileData, bool includeThumbnailData)
        {
            return DeviceImageRep.SelectAll(includeFileData, includeThumbnailData).ToDictionary(m => m.ID);
        }

        /// <summary>
        /// Forwards the ID and both flags unchanged to the device image store; the result is
        /// whatever that store's SelectById returns.
        /// </summary>
        public DeviceImageModel GetDeviceImage(Guid id, bool includeFileData, bool includeThumbnailData)
        {
            return DeviceImageRep.SelectById(id, includeFileData, includeThumbnailData);
        }

        /// <summary>
        /// Tests the runtime type of the model in a fixed order and forwards it to the first
        /// matching typed overload. Polled COM is tested before COM, and SAMOS Derived before
        /// Derived, so if one of these kinds extended the other, reordering the tests would send it
        /// to the wrong store. A null model, or a ConfigModel of any kind not listed, matches no
        /// test, and the call returns without writing anything or raising an error.
        /// </summary>
        public void AddConfigModel(ConfigModel model, callarelEntities context)
        {
            if (model is PolledComInterfaceModel)
            {
                // The expression model as PolledComInterfaceModel has that static type, so the
                // compiler binds this call to the typed overload rather than back to the
                // ConfigModel one and no recursion occurs. The same holds for every branch below.
                AddConfigModel(model as PolledComInterfaceModel, context);
            }
            else if (model is ComInterfaceModel)
            {
                AddConfigModel(model as ComInterfaceModel, context);
            }
            else if (model is NetworkInterfaceModel)
            {
                AddConfigModel(model as NetworkInterfaceModel, context);
            }
            else if (model is ManualInterfaceModel)
            {
                AddConfigModel(model as ManualInterfaceModel, context);
            }
            else if (model is SamosDerivedInterfaceModel)
            {
                AddConfigModel(model as SamosDerivedInterfaceModel, context);
            }
            else if (model is DerivedInterfaceModel)
            {
                AddConfigModel(model as DerivedInterfaceModel, context);
            }
            else if (model is NmeaMessageDefModel)
            {
                AddConfigModel(model as NmeaMessageDefModel, context);
            }
            else if (model is DerivedMessageDefModel)
            {
                AddConfigModel(model as DerivedMessageDefModel, context);
            }
            else if (model is DelimitedMessageDefModel)
            {
                AddConfigModel(model as DelimitedMessageDefModel, context);
            }
            else if (model is FixedMessageDefModel)
            {
                AddConfigModel(model as FixedMessageDefModel, context);
            }
            else if (model is DelimitedDataFieldDefModel)
            {
                AddConfigModel(model as DelimitedDataFieldDefModel, context);
            }
            else if (model is FixedDataFieldDefModel)
            {
                AddConfigModel(model as FixedDataFieldDefModel, context);
            }
            else if (model is DerivedDataFieldDefModel)
            {
                AddConfigModel(model as DerivedDataFieldDefModel, context);
            }
            else if (model is DeviceImageModel)
            {
                AddConfigModel(model as DeviceImageModel, context);
            }
            else if (model is StandardPhysicalDeviceModel)
            {
                AddConfigModel(model as StandardPhysicalDeviceModel, context);
            }
            else if (model is TimeServerModel)
            {
                AddConfigModel(model as TimeServerModel, context);
            }
        }

        /// <summary>
        /// Each typed Add overload writes through exactly one store, using the caller's context.
        /// The context is neither saved nor disposed here.
        /// </summary>
        public void AddConfigModel(ComInterfaceModel model, callarelEntities context)
        {
            ComInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(PolledComInterfaceModel model, callarelEntities context)
        {
            PolledComInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(NetworkInterfaceModel model, callarelEntities context)
        {
            NetworkInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(ManualInterfaceModel model, callarelEntities context)
        {
            ManualInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(DerivedInterfaceModel model, callarelEntities context)
        {
            DerivedInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(SamosDerivedInterfaceModel model, callarelEntities context)
        {
            SamosDerivedInterfaceRep.Add(model, context);
        }

        public void AddConfigModel(NmeaMessageDefModel model, callarelEntities context)
        {
            NmeaMessageDefRep.Add(model, context);
        }

        public void AddConfigModel(DerivedMessageDefModel model, callarelEntities context)
        {
            DerivedMessageDefRep.Add(model, context);
        }

        public void AddConfigModel(DelimitedMessageDefModel model, callarelEntities context)
        {
            DelimitedMessageDefRep.Add(model, context);
        }

        public void AddConfigModel(FixedMessageDefModel model, callarelEntities context)
        {
            FixedMessageDefRep.Add(model, context);
        }

        public void AddConfigModel(DelimitedDataFieldDefModel model, callarelEntities context)
        {
            DelimitedDataFieldDefRep.Add(model, context);
        }

        public void AddConfigModel(FixedDataFieldDefModel model, callarelEntities context)
        {
            FixedDataFieldDefRep.Add(model, context);
        }

        public void AddConfigModel(DerivedDataFieldDefModel model, callarelEntities context)
        {
            DerivedDataFieldDefRep.Add(model, context);
        }

        /// <summary>
        /// The device image store was built with the file repository, so adding an image goes
        /// through a store that can also reach file storage, not only the context.
        /// </summary>
        public void AddConfigModel(DeviceImageModel model, callarelEntities context)
        {
            DeviceImageRep.Add(model, context);
        }

        public void AddConfigModel(StandardPhysicalDeviceModel model, callarelEntities context)
        {
            StandardPhysicalDeviceRep.Add(model, context);
        }

        public void AddConfigModel(TimeServerModel model, callarelEntities context)
        {
            TimeServerRep.Add(model, context);
        }

        /// <summary>
        /// Mirrors the test order of AddConfigModel, so a given model reaches the same store for
        /// Edit as it did for Add. An unmatched or null model is ignored without an error, just as
        /// in Add.
        /// </summary>
        public void EditConfigModel(ConfigModel model, callarelEntities context)
        {
            if (model is PolledComInterfaceModel)
            {
                EditConfigModel(model as PolledComInterfaceModel, context);
            }
            else if (model is ComInterfaceModel)
            {
                EditConfigModel(model as ComInterfaceModel, context);
            }
            else if (model is NetworkInterfaceModel)
            {
                EditConfigModel(model as NetworkInterfaceModel, context);
            }
            else if (model is ManualInterfaceModel)
            {
                EditConfigModel(model as ManualInterfaceModel, context);
            }
            else if (model is SamosDerivedInterfaceModel)
            {
                EditConfigModel(model as SamosDerivedInterfaceModel, context);
            }
            else if (model is DerivedInterfaceModel)
            {
                EditConfigModel(model as DerivedInterfaceModel, context);
            }
            else if (model is NmeaMessageDefModel)
            {
                EditConfigModel(model as NmeaMessageDefModel, context);
            }
            else if (model is DerivedMessageDefModel)
            {
                EditConfigModel(model as DerivedMessageDefModel, context);
            }
            else if (model is DelimitedMessageDefModel)
            {
                EditConfigModel(model as DelimitedMessageDefModel, context);
            }
            else if (model is FixedMessageDefModel)
            {
                EditConfigModel(model as FixedMessageDefModel, context);
            }
            else if (model is DelimitedDataFieldDefModel)
            {
                EditConfigModel(model as DelimitedDataFieldDefModel, context);
            }
            else if (model is FixedDataFieldDefModel)
            {
                EditConfigModel(model as FixedDataFieldDefModel, context);
            }
            else if (model is DerivedDataFieldDefModel)
            {
                EditConfigModel(model as DerivedDataFieldDefModel, context);
            }
            else if (model is DeviceImageModel)
            {
                EditConfigModel(model as DeviceImageModel, context);
            }
            else if (model is StandardPhysicalDeviceModel)
            {
                EditConfigModel(model as StandardPhysicalDeviceModel, context);
            }
            else if (model is TimeServerModel)
            {
                EditConfigModel(model as TimeServerModel, context);
            }
        }

        /// <summary>
        /// Each typed Edit overload hands the model and the caller's context to one store. The
        /// context's lifetime stays with the caller.
        /// </summary>
        public void EditConfigModel(ComInterfaceModel model, callarelEntities context)
        {
            ComInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(PolledComInterfaceModel model, callarelEntities context)
        {
            PolledComInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(NetworkInterfaceModel model, callarelEntities context)
        {
            NetworkInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(ManualInterfaceModel model, callarelEntities context)
        {
            ManualInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(DerivedInterfaceModel model, callarelEntities context)
        {
            DerivedInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(SamosDerivedInterfaceModel model, callarelEntities context)
        {
            SamosDerivedInterfaceRep.Edit(model, context);
        }

        public void EditConfigModel(NmeaMessageDefModel model, callarelEntities context)
        {
            NmeaMessageDefRep.Edit(model, context);
        }

        public void EditConfigModel(DerivedMessageDefModel model, callarelEntities context)
        {
            DerivedMessageDefRep.Edit(model, context);
        }

        public void EditConfigModel(DelimitedMessageDefModel model, callarelEntities context)
        {
            DelimitedMessageDefRep.Edit(model, context);
        }

        public void EditConfigModel(FixedMessageDefModel model, callarelEntities context)
        {
            FixedMessageDefRep.Edit(model, context);
        }

        public void EditConfigModel(DelimitedDataFieldDefModel model, callarelEntities context)
        {
            DelimitedDataFieldDefRep.Edit(model, context);
        }

        public void EditConfigModel(FixedDataFieldDefModel model, callarelEntities context)
        {
            FixedDataFieldDefRep.Edit(model, context);
        }

        public void EditConfigModel(DerivedDataFieldDefModel model, callarelEntities context)
        {
            DerivedDataFieldDefRep.Edit(model, context);
        }

        public void EditConfigModel(DeviceImageModel model, callarelEntities context)
        {
            DeviceImageRep.Edit(model, context);
        }

        public void EditConfigModel(StandardPhysicalDeviceModel model, callarelEntities context)
        {
            StandardPhysicalDeviceRep.Edit(model, context);
        }

        public void EditConfigModel(TimeServerModel model, callarelEntities context)
        {
            TimeServerRep.Edit(model, context);
        }

        /// <summary>
        /// Dispatches in the same order as Add and Edit, but inside a try block. Any exception
        /// raised by a store's Delete, or while dispatching, is logged with NLog before it leaves
        /// this method; Add and Edit do no such logging. An unmatched or null model still does
        /// nothing and logs nothing.
        /// </summary>
        public void DeleteConfigModel(ConfigModel model, callarelEntities context)
        {
            try
            {
                if (model is PolledComInterfaceModel)
                {
                    DeleteConfigModel(model as PolledComInterfaceModel, context);
                }
                else if (model is ComInterfaceModel)
                {
                    DeleteConfigModel(model as ComInterfaceModel, context);
                }
                else if (model is NetworkInterfaceModel)
                {
                    DeleteConfigModel(model as NetworkInterfaceModel, context);
                }
                else if (model is ManualInterfaceModel)
                {
                    DeleteConfigModel(model as ManualInterfaceModel, context);
                }
                else if (model is SamosDerivedInterfaceModel)
                {
                    DeleteConfigModel(model as SamosDerivedInterfaceModel, context);
                }
                else if (model is DerivedInterfaceModel)
                {
                    DeleteConfigModel(model as DerivedInterfaceModel, context);
                }
                else if (model is NmeaMessageDefModel)
                {
                    DeleteConfigModel(model as NmeaMessageDefModel, context);
                }
                else if (model is DerivedMessageDefModel)
                {
                    DeleteConfigModel(model as DerivedMessageDefModel, context);
                }
                else if (model is DelimitedMessageDefModel)
                {
                    DeleteConfigModel(model as DelimitedMessageDefModel, context);
                }
                else if (model is FixedMessageDefModel)
                {
                    DeleteConfigModel(model as FixedMessageDefModel, context);
                }
                else if (model is DelimitedDataFieldDefModel)
                {
                    DeleteConfigModel(model as DelimitedDataFieldDefModel, context);
                }
                else if (model is FixedDataFieldDefModel)
                {
                    DeleteConfigModel(model as FixedDataFieldDefModel, context);
                }
                else if (model is DerivedDataFieldDefModel)
                {
                    DeleteConfigModel(model as DerivedDataFieldDefModel, context);
                }
                else if (model is DeviceImageModel)
                {
                    DeleteConfigModel(model as DeviceImageModel, context);
                }
                else if (model is StandardPhysicalDeviceModel)
                {
                    DeleteConfigModel(model as StandardPhysicalDeviceModel, context);
                }
                else if (model is TimeServerModel)
                {
                    DeleteConfigModel(model as TimeServerModel, context);
                }
            }
            catch (Exception ex)
            {
                // The logger is looked up at the moment of failure through GetCurrentClassLogger,
                // so the class holds no logger between calls.
                LogManager.GetCurrentClassLogger().Error(ex, "Error deleting config model!");
                // The exception still reaches the caller after it is logged, so a failed delete is
                // never hidden by this method.
                throw ex;
            }
        }

        /// <summary>
        /// Each typed Delete overload removes through one store using the caller's context. Calling
        /// a typed overload directly skips the logging wrapper in the ConfigModel version.
        /// </summary>
        public void DeleteConfigModel(ComInterfaceModel model, callarelEntities context)
        {
            ComInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(PolledComInterfaceModel model, callarelEntities context)
        {
            PolledComInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(NetworkInterfaceModel model, callarelEntities context)
        {
            NetworkInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(ManualInterfaceModel model, callarelEntities context)
        {
            ManualInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(DerivedInterfaceModel model, callarelEntities context)
        {
            DerivedInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(SamosDerivedInterfaceModel model, callarelEntities context)
        {
            SamosDerivedInterfaceRep.Delete(model, context);
        }

        public void DeleteConfigModel(NmeaMessageDefModel model, callarelEntities context)
        {
            NmeaMessageDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(DerivedMessageDefModel model, callarelEntities context)
        {
            DerivedMessageDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(DelimitedMessageDefModel model, callarelEntities context)
        {
            DelimitedMessageDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(FixedMessageDefModel model, callarelEntities context)
        {
            FixedMessageDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(DelimitedDataFieldDefModel model, callarelEntities context)
        {
            DelimitedDataFieldDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(FixedDataFieldDefModel model, callarelEntities context)
        {
            FixedDataFieldDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(DerivedDataFieldDefModel model, callarelEntities context)
        {
            DerivedDataFieldDefRep.Delete(model, context);
        }

        public void DeleteConfigModel(DeviceImageModel model, callarelEntities context)
        {
            DeviceImageRep.Delete(model, context);
        }

        public void DeleteConfigModel(StandardPhysicalDeviceModel model, callarelEntities context)
        {
            StandardPhysicalDeviceRep.Delete(model, context);
        }

        public void DeleteConfigModel(TimeServerModel model, callarelEntities context)
        {
            TimeServerRep.Delete(model, context);
        }

        #region IDisposable implementation

        /// <summary>
        /// When disposing is true, every store that was created is disposed, and stores whose
        /// fields are still null are skipped because they were never built. When disposing is false
        /// nothing is released, but the object is still marked disposed afterwards. Once _disposed
        /// is set, every later call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The null checks read the backing fields instead of the properties, because
                    // reading ComInterfaceRep here would build a new store only to dispose it at
                    // once.
                    if (_comInterfaceRepository != null)
                    {
                        _comInterfaceRepository.Dispose();
                    }
                    if (_polledComInterfaceRepository != null)
                    {
                        _polledComInterfaceRepository.Dispose();
                    }
                    if (_networkInterfaceRepository != null)
                    {
                        _networkInterfaceRepository.Dispose();
                    }
                    if (_manualInterfaceRepository != null)
                    {
                        _manualInterfaceRepository.Dispose();
                    }
                    if (_derivedInterfaceRepository != null)
                    {
                        _derivedInterfaceRepository.Dispose();
                    }
                    if (_samosDerivedInterfaceRepository != null)
                    {
                        _samosDerivedInterfaceRepository.Dispose();
                    }
                    if (_nmeaMessageDefRepository != null)
                    {
                        _nmeaMessageDefRepository.Dispose();
                    }
                    if (_delimitedMessageDefRepository != null)
                    {
                        _delimitedMessageDefRepository.Dispose();
                    }
                    if (_fixedMessageDefRepository != null)
                    {
                        _fixedMessageDefRepository.Dispose();
                    }
                    if (_derivedMessageDefRepository != null)
                    {
                        _derivedMessageDefRepository.Dispose();
                    }
                    if (_delimitedDataFieldDefRepository != null)
                    {
                        _delimitedDataFieldDefRepository.Dispose();
                    }
                    if (_fixedDataFieldDefRepository != null)
                    {
                        _fixedDataFieldDefRepository.Dispose();
                    }
                    if (_derivedDataFieldDefRepository != null)
                    {
                        _derivedDataFieldDefRepository.Dispose();
                    }
                    if (_deviceImageRepository != null)
                    {
                        _deviceImageRepository.Dispose();
                    }
                    if (_standardPhysicalDeviceRepository != null)
                    {
                        _standardPhysicalDeviceRepository.Dispose();
                    }
                    if (_timeServerRepository != null)
                    {
                        _timeServerRepository.Dispose();
                    }
                }
            }
            // Set outside both if blocks, so after any call, including a first call with disposing
            // false, the object counts as disposed and later calls release nothing.
            _disposed = true;
        }

        /// <summary>
        /// False until Dispose(bool) first runs. It keeps the created stores from being disposed
        /// more than once when Dispose is called repeatedly.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Public entry point, for example for a using block. It releases the created stores
        /// through Dispose(true); the caller's callarelEntities contexts are not touched.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run any finalizer for this object, since the created stores
            // have already been released by the call above.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
