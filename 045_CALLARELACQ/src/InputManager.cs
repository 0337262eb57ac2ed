/*
 * Builds the runtime sensor interfaces from the configuration monitor and keeps them in step with
 * each published configuration. It also decides which messages clients currently want, using data
 * hub keep-alive events. Two pieces of state are shared. Devices holds the built interfaces by ID,
 * and _quickFinder indexes interfaces, messages and data fields by configuration ID for fast
 * lookup. Initialize does a full load while Devices is null and applies only the added, breaking
 * and deleted IDs after that. Each pass ends by rebuilding the derived CalculationManager against
 * the current set of messages. In parallel, the data hub callbacks set IsRequestedByClient and
 * LatestKeepAlive on indexed messages, and a periodic timer clears them again once they go stale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using Unity;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Exceptions;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.ACQ.DerivedCalculations;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.IO;
using CALLAREL.Parsing;

namespace CALLAREL.ACQ {
    /// <summary>
    /// Acts as the root IDataFieldFinder by delegating to each built device. Message add and remove
    /// notifications go out through the two public event fields, so outside code can track the live
    /// message set.
    /// </summary>
    public sealed class InputManager: IDisposable, ACQModel.DataFields.IDataFieldFinder {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives undefined COM data for auto-detection. It is used through a null-conditional
        /// call, so a null repository makes that step do nothing.
        /// </summary>
        private readonly IDetectedMessageRepository _detectedMsgRepo;
        private readonly IReferenceDataSources _refDataSources;
        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly ConfigMonitor _configMonitor;
        /// <summary>
        /// Keep-alive timeout in milliseconds taken from the minutes setting. It stays 0 when the
        /// setting is 0 or negative, and in that case no timer is created.
        /// </summary>
        private readonly int _serverKeepAliveTimeout;
        /// <summary>
        /// Maps configuration-model IDs to interfaces, messages and data fields. The dictionary
        /// also serves as the lock object that keeps full loads and incremental passes from running
        /// at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IConfigurable> _quickFinder = new ConcurrentDictionary<Guid, IConfigurable>();
        private DataConsumer _datahubClient;
        /// <summary>
        /// Created only when a positive keep-alive timeout is configured. Dispose sets it back to
        /// null.
        /// </summary>
        private System.Timers.Timer _aliveCheckTimer;
        /// <summary>
        /// Rebuilt on every configuration pass by setupDerivedCalculations, which first disposes
        /// the previous instance.
        /// </summary>
        private CalculationManager _derivedManager;

        /// <summary>
        /// Raised synchronously for each message taken out of service. During breaking updates, the
        /// old message object is passed before its configuration is swapped.
        /// </summary>
        public EventHandler<IMessageDefinition> Publish_MessageRemoved;
        /// <summary>
        /// Raised for each message put into service. When raised from addNewSensorInterfaces, it
        /// fires on Parallel.ForEach worker threads.
        /// </summary>
        public EventHandler<IMessageDefinition> Publish_MessageAdded;

        /// <summary>
        /// Reads the keep-alive setting and starts the timer if needed, then begins connecting to
        /// the data hub. int.Parse throws if the setting is missing or not an integer, and the
        /// constructor then fails before any connection is attempted.
        /// </summary>
        public InputManager(IDetectedMessageRepository detectedMsgRepo, IReferenceDataSources refDataSources, IAppSettingsRepository appSettingsRepo, ConfigMonitor cfgMonitor) {
            _detectedMsgRepo = detectedMsgRepo;
            _appSettingsRepo = appSettingsRepo;
            _refDataSources = refDataSources;
            _configMonitor = cfgMonitor;

            int keepAliveTimeoutMinutes = int.Parse(_appSettingsRepo.GetApplicationSetting("DataSource_KeepAlive_Timeout_Minutes"));
            if (keepAliveTimeoutMinutes > 0) {
                // Converts minutes to milliseconds. For example, a setting of 30 gives 30 * 60 *
                // 1000 = 1,800,000 ms.
                _serverKeepAliveTimeout = keepAliveTimeoutMinutes * 60 * 1000;
                // The check runs every five minutes whatever the timeout is, so a message can stay
                // marked alive for up to one interval past its deadline.
                _aliveCheckTimer = new System.Timers.Timer { Interval = 300000 };           //  5 minutes
                _aliveCheckTimer.Elapsed += aliveCheckTimer_Elapsed;
                _aliveCheckTimer.Start();
            }

            // This is an async void call, so the constructor returns as soon as the first await
            // inside it is reached, before the hub connection exists.
            openDataConsumer();
        }

        public CalculationManager CalculationManager => _derivedManager;

        /// <summary>
        /// Connects a fresh DataConsumer and subscribes to its keep-alive events. Only
        /// CALLARELHubConnectionException leads to the dispose-wait-retry path.
        /// </summary>
        private async void openDataConsumer() {
            _logger.Info("InputManager opening DataConsumer");

            // The hub address comes straight from the app.config key, not from the settings
            // repository used in the constructor.
            var hostname = System.Configuration.ConfigurationManager.AppSettings["ACQ.HubBaseUrl"];
            _datahubClient = new DataConsumer("ACQ.InputManager", hostname, "DataHub");
            // The close and error handlers are attached before Connect, so failures that happen
            // during the connection attempt are logged too.
            _datahubClient.ConnectionClosed += () => logConnectionProblem("Data hub connection unexpectedly closed");
            _datahubClient.ConnectionError += (e) => logConnectionProblem($"Data hub connection error: {e}");

            try {
                _logger.Debug("InputManager connecting to data hub via DataConsumer");
                await _datahubClient.Connect();

                _logger.Debug("InputManager connection to DataConsumer complete. " +
                    "Subscribing to data source registration and keep alive events on DataConsumer.");

                // Both registration callbacks only log. Receiving source and keep-alive events
                // depends on the event subscriptions that follow.
                _datahubClient.RegisterSourceChanged((b) => {
                    _logger.Debug("InputManager registered for updates in requested data sources with data hub. Added to the SensorUpdateClients group.");
                });
                _datahubClient.RegisterForKeepAlive((b) => {
                    _logger.Debug("InputManager registered for keep alive request updates with data hub. Added to the SensorKeepAliveProviders group.");
                });

                // These handlers run on the hub client's threads. They read and modify
                // _quickFinder entries without taking the _quickFinder lock.
                _datahubClient.SourceIDsRegistered += sourceIdRegistered;
                _datahubClient.AllSourceIDsRegistered += allSourceIdsRegistered;
                _datahubClient.KeepAliveSent += keepAliveSent;

                _logger.Debug("InputManager to DataConsumer connections and subscriptions complete.");

            }
            catch (CALLARELHubConnectionException ex) {
                // Rethrown from this async void method the exception ended the process; the data
                // hub may not be up yet, so a new consumer tries again.
                _logger.Error(ex, "InputManager could not connect to the data hub; trying again in 30 seconds.");
                // The failed consumer is disposed before a new one is created. A later success
                // replaces _datahubClient, which is the instance that Dispose unsubscribes from.
                _datahubClient.Dispose();
                await Task.Delay(TimeSpan.FromSeconds(30));
                // The retry call is not awaited. It runs until its own first await and then
                // returns, so each retry ends the current method instead of nesting inside it.
                openDataConsumer();
            }
        }

        /// <summary>
        /// Chooses between a full load and an incremental update, based only on whether Devices is
        /// null. A full load that finds no interfaces leaves Devices null, so the next call tries a
        /// full load again.
        /// </summary>
        public void Initialize(PublishedConfigurationArgs changes = null) {
            if (Devices == null)
            {
                //  full configuration load
                initializeFullConfig();

                // At service start, changes is null and interfaces stay closed for the caller to
                // open. A non-null changes value on the first load means configuration was
                // published after startup, so everything is opened immediately.
                if (changes != null)
                {
                    _logger.Info("This is an initial configuration publish after the service has been started.  Opening all interfaces.");
                    OpenAll();
                }
            }
            else
                //  only handle the added/deleted/updated configurables
                initializeConfigChanges(changes);

            // Reference data sources are refreshed after every pass, full or incremental, so
            // category reference messages follow the new configuration.
            _refDataSources.UpdateAfterPublish();
        }



        /// <summary>
        /// Null until a full load builds at least one interface. FindDataField, the message lookups
        /// and setupDerivedCalculations dereference it.
        /// </summary>
        public ConcurrentDictionary<Guid, ISensorInterface> Devices { get; private set; }

        /// <summary>
        /// Opens enabled interfaces one at a time. A failure on one interface is logged and does
        /// not stop the rest.
        /// </summary>
        public void OpenAll() {
            if (Devices == null)
                return;

            //  open all enabled sensor interfaces

            //  filter to only enabled interfaces; one already open (StopLogging leaves inputs open) is
            //  left receiving, as reopening it closed its client under a pending read
            foreach (var sInterface in Devices.Values.Where(sInterface => ((SensorInterfaceModel)sInterface.DetailedConfiguration).IsEnabled && sInterface.OpenState != BaseSensorInterface.OpenStates.Open))
                try {
                    _logger.Trace("Opening Input Interface: " + sInterface.DetailedConfiguration.Name);
                    sInterface.Open();

                    // The unknown-data handler is attached only after Open succeeds. An interface
                    // whose Open throws never reports undefined data here, and OpenAll does not
                    // attach the handler to interfaces that were already open.
                    if (sInterface is BaseSensorInterface)
                        ((BaseSensorInterface)sInterface).OnUnknownDataFound += OnUnknownDataFound;

                } catch (Exception e) {
                    _logger.Error(e, "Issue opening an input interface: " + sInterface.DetailedConfiguration.Name);
                }
        }

        /// <summary>
        /// Closes every device, enabled or not, in parallel, and detaches the unknown-data handler.
        /// Parallel.ForEach returns only after all closes have finished, and a failure in one close
        /// is logged without stopping the others.
        /// </summary>
        public void CloseAll() {
            if (Devices == null)
                return;

            Parallel.ForEach(Devices.Values, currentDevice => {
                try {
                    currentDevice.Close();

                    if (currentDevice is BaseSensorInterface)
                        ((BaseSensorInterface)currentDevice).OnUnknownDataFound -= OnUnknownDataFound;

                }
                catch (Exception e) {
                    _logger.Error(e, "Issue closing an input interface: " + currentDevice.DetailedConfiguration.Name);
                }
            });
        }

        /// <summary>
        /// The callback receives true whenever no exception was thrown. That includes the disabled
        /// case, where Open is skipped and only a warning is logged. The unknown-data handler is
        /// not attached on this path.
        /// </summary>
        public void OpenDevice(Action<bool, ISensorInterface> openedCallback, ISensorInterface deviceToOpen) {
            try {
                if (((SensorInterfaceModel)deviceToOpen.DetailedConfiguration).IsEnabled)
                    deviceToOpen.Open();
                else
                    _logger.Warn($"Unable to open interface {deviceToOpen} as requested b/c it is not enabled in the configuration!");
            }
            catch (Exception e) {
                _logger.Error(e, "Error opening input interface!");
                openedCallback?.Invoke(false, deviceToOpen);
                return;
            }

            openedCallback?.Invoke(true, deviceToOpen);
        }

        /// <summary>
        /// Mirrors OpenDevice: false with the exception logged if Close throws, otherwise true. The
        /// unknown-data handler is not detached on this path.
        /// </summary>
        public void CloseDevice(Action<bool, ISensorInterface> closedCallback, ISensorInterface deviceToClose) {
            try {
                deviceToClose.Close();
            } catch (Exception e) {
                _logger.Error(e, "Error closing input interface!");
                closedCallback?.Invoke(false, deviceToClose);
                return;
            }

            closedCallback?.Invoke(true, deviceToClose);
        }

        /// <summary>
        /// Direct index lookup first. With returnMessageIfNotFound set, an unindexed data field ID
        /// falls back to the message that owns it. For example, if field F is owned by message M
        /// and only M is indexed, FindByID(F, true) returns M. First throws if the field has no
        /// OwnedBy relationship. A configuration model of any other type gives null.
        /// </summary>
        public IConfigurable FindByID(Guid id, bool returnMessageIfNotFound = false) {
            _quickFinder.TryGetValue(id, out var foundItem);

            if (foundItem == null && returnMessageIfNotFound && (_configMonitor.DevCfgModel != null) && _configMonitor.DevCfgModel.ConfigModels.ContainsKey(id)) {
                Guid? msgID = _configMonitor.DevCfgModel.ConfigModels[id] is DataFieldDefinitionModel model
                    ? model.Relationships.First(m => m.Type == RelationshipType.OwnedBy).RelatedConfigModel.ID
                    : (Guid?)null;

                if (msgID.HasValue) {
                    _quickFinder.TryGetValue(msgID.Value, out foundItem);
                }
            }

            return foundItem;
        }

        /// <summary>
        /// Returns the first non-null match across devices, in dictionary enumeration order. Any
        /// exception is logged and null is returned. That includes Devices being null and a device
        /// that does not implement IDataFieldFinder, which makes Cast throw.
        /// </summary>
        public IDataField FindDataField(Guid id) {
            try {
                //  Sensor interfaces
                foreach (var currentDevice in Devices.Values.Cast<ACQModel.DataFields.IDataFieldFinder>()) {
                    var outValue = currentDevice.FindDataField(id);

                    if (outValue != null)
                        return outValue;
                }

            }
            catch (Exception e) {
                _logger.Error(e, $"Error trying to find data field with ID: {id}");
            }

            return null;
        } //  end FindDataField

        /// <summary>
        /// Scans every message on every device for the one whose ID matches the model's ID. It
        /// returns the first BaseMessage found, or null. It throws if Devices is null.
        /// </summary>
        public BaseMessage GetDerivedMessageDefinitionModels(MessageDefinitionModel messageDefinition) {
            return Devices.Values.SelectMany(x => x.Messages.Values)
                .Where(x => x is BaseMessage && x.ID == messageDefinition.ID).Cast<BaseMessage>().FirstOrDefault();
        }
        /// <summary>
        /// Uses the same scan as the derived lookup above. setupDerivedCalculations calls it to
        /// turn each base message definition into its runtime BaseMessage.
        /// </summary>
        public BaseMessage GetBaseMessageDefinitionModels(MessageDefinitionModel messageDefinition) {

            return Devices.Values.SelectMany(x => x.Messages.Values)
                .Where(x => x is BaseMessage && x.ID == messageDefinition.ID).Cast<BaseMessage>().FirstOrDefault();
            }

        /// <summary>
        /// Handles undefined data raised by opened interfaces. Data is forwarded only when
        /// auto-detection is running and the sender is a COM interface. All other cases are logged
        /// and dropped.
        /// </summary>
        public void OnUnknownDataFound(object sender, String unknownData) {
            if (AutoDetectServiceMonitor.IsAutoDetectServiceEnabled) {
                SensorInterfaceModel sensorInterface = ((sender as BaseSensorInterface).DetailedConfiguration as SensorInterfaceModel);
                try {
                    if (!(sensorInterface is ComInterfaceModel)) {
                        // We only support COM Port parsing right now so limit the data we send to the data store
                        _logger.Debug("Undefined data read, but can't send to the Auto Detect service because it is not a COM Interface.  Only COM Port data is currently supported.  Interface " + sensorInterface.DisplayName);
                        
                        return;
                    }

                    _logger.Debug("Undefined data read, sending it to the CFE Auto Detection service for processing");
                    // Keeps the text within the message column limit. For example, 5,000
                    // characters are cut to the first 4,000 before sending.
                    if (unknownData.Length > 4000) {
                        _logger.Warn("Undefined data was discovered from '" + sensorInterface?.DisplayName + "' but it exceeds the maximum length of the message column.  Truncating it before sending to the CFE Auto-Detection service.");
                        unknownData = unknownData.Substring(0, 4000);
                    }
                    
                    _detectedMsgRepo?.AddFromACQ(sensorInterface, unknownData);

                } catch (Exception e) {
                    _logger.Error(e, "Undefined data was discovered from '" + sensorInterface?.DisplayName + "' but an error occurred when sending it to the CFE Auto-Detection service.");
                    // The data itself is logged only at trace level, and only when sending fails.
                    _logger.Trace("Unknown Data String - " + unknownData);
                }
            } else {
                _logger.Debug("Undefined data read but the CFE Auto Detection service isn't running - ignoring unknown data...");
            }
        }



        /// <summary>
        /// Builds Devices from scratch under the _quickFinder lock. Enabled interfaces are added
        /// first, then derived calculations are built over them. A second call after a successful
        /// load throws, because Devices would no longer be null.
        /// </summary>
        private void initializeFullConfig() {
            _logger.Info("InputManager initializing full sensor configuration");
            if (Devices != null)
                throw new AcqInitilizationException(null, "Input Manager has already been initialized!");

            IEnumerable<ConfigModel> sensorInterfaceModels = _configMonitor.GetSensorInterfaceModels();
            // A null or empty model set returns before Devices is created, so Devices stays null.
            if (sensorInterfaceModels == null || sensorInterfaceModels.Count() == 0) {
                _logger.Warn("No valid sensor interfaces provided to initialize!");
                return;
            }

            lock (_quickFinder) {
                // Created inside the lock, so an incremental pass cannot see a half-built
                // dictionary.
                Devices = new ConcurrentDictionary<Guid, ISensorInterface>();
            
                addNewSensorInterfaces(sensorInterfaceModels);
                _logger.Trace("All 'real' sensor interfaces initialized, proceeding with derived");

                // Derived setup must follow the real interfaces, because it resolves base messages
                // and source data fields from Devices.
                setupDerivedCalculations(_configMonitor.DevCfgModel);
                _logger.Trace("All derived sensor interfaces initialized, full sensor initialization complete");

                // Setting it back to null means the next Initialize retries a full load instead of
                // applying changes to an empty set.
                if (Devices.Count == 0)    //  nothing to initialize
                    Devices = null;
            }
        }

        /// <summary>
        /// Applies a published change set in three phases: breaking, then added, then deleted. It
        /// finishes by rebuilding derived calculations. Any exception, including an unrecognized
        /// model type, ends the pass at that point and leaves earlier phases applied, which is why
        /// the catch asks for a restart.
        /// </summary>
        private void initializeConfigChanges(PublishedConfigurationArgs changes) {
            _logger.Info("InputManager initializing changes to sensor configuration");
            try {
                lock (_quickFinder) {
                    // Models for breaking and added IDs are read from this container-resolved
                    // ConfigMonitor. Deleted IDs are resolved through the index instead.
                    var configMonitor = ACQ.IoCContainer.Resolve<ConfigMonitor>();

                    //  pull apart changed IDs into sensor and message
                    Dictionary<string, List<ConfigModel>> categorizedModels = new Dictionary<string, List<ConfigModel>> {
                        {"Interfaces", new List<ConfigModel>() },
                        {"Messages", new List<ConfigModel>() }
                };

                    // The indexer throws KeyNotFoundException for an ID missing from the current
                    // configuration. Data field definitions are accepted without a bin, while any
                    // other unexpected type aborts the pass.
                    foreach (Guid breakingParentId in changes.Breaking) {
                        //  get model from guid of breaking object
                        var model = configMonitor.DevCfgModel.ConfigModels[breakingParentId];

                        if (model is SensorInterfaceModel)        //  SensorInterfaceModel
                            categorizedModels["Interfaces"].Add(model);
                        else if (model is MessageDefinitionModel) // MessageDefinitionModel
                            categorizedModels["Messages"].Add(model);
                        else if (!(model is DataFieldDefinitionModel))
                            throw new ConfigurationImportException("Unable to determine type of modified/breaking config model!");
                    }

                    //  find sensor interfaces that need updating
                    foreach (var breakingSInterface in categorizedModels["Interfaces"]) {
                        _logger.Trace("Handing breaking change to interface: " + breakingSInterface.Name);

                        ISensorInterface oldSensorInterface;
                        if (Devices.TryGetValue(breakingSInterface.ID, out oldSensorInterface)) {
                            // Remove the interface's messages from the event hub, then tell the interface to reset itself
                            oldSensorInterface.Messages.Values.ToList().ForEach(m => Publish_MessageRemoved?.Invoke(this, m));
                            oldSensorInterface.DetailedConfiguration = breakingSInterface;
                            // Devices and the index normally hold the same object, so this is a
                            // second assignment of the same model. It throws if the interface is
                            // not indexed.
                            FindByID(breakingSInterface.ID, false).DetailedConfiguration = breakingSInterface;

                            // IsEnabledAllOwners decides open or closed here, while full loads and
                            // additions filter on IsEnabled.
                            if (((SensorInterfaceModel)breakingSInterface).IsEnabledAllOwners)
                                oldSensorInterface.Open();
                            else
                                oldSensorInterface.Close();

                            // The continuation is not awaited. Re-registration and republishing
                            // happen on a pool thread and may finish after the lock is released
                            // and derived calculations have already been rebuilt. bm.Result
                            // rethrows if the reset task faulted.
                            oldSensorInterface.ResetInterface().ContinueWith(bm => {
                                registerWithQuickFinder(oldSensorInterface);

                                // Now send the results back to the Event Hub for clients
                                bm.Result.Messages.Values.ToList().ForEach(m => Publish_MessageAdded?.Invoke(this, m));
                            });
                        }
                        else {
                            _logger.Error($"Error finding matching device by id ({breakingSInterface.ID}) during input manager update of newly " +
                                                        $"published breaking sensor configuration!");
                        }
                    }

                    //  find messages that need to be updates in their parent interface
                    foreach (var dataFieldDefinition in categorizedModels["Messages"]) {
                        _logger.Trace("Handing breaking change to message: " + dataFieldDefinition.Name);

                        //  discover parent sensor interface of message def
                        var parentSInt = (SensorInterfaceModel)(dataFieldDefinition).Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel;

                        //quickfind the parent interface and update its model
                        var updatedConfigurable = FindByID(parentSInt.ID, false);
                        if (updatedConfigurable != null) {
                            updatedConfigurable.DetailedConfiguration = parentSInt;

                            //  update the message in the parent interface
                            ISensorInterface foundInterface;
                            if (Devices.TryGetValue(parentSInt.ID, out foundInterface)) {
                                foundInterface.DetailedConfiguration = parentSInt;

                                // Remove the message from the event hub
                                Publish_MessageRemoved?.Invoke(this, FindByID(dataFieldDefinition.ID, false) as IMessageDefinition);

                                // Update the message in the interface
                                FindByID(dataFieldDefinition.ID, false).DetailedConfiguration = dataFieldDefinition;
                                // The same indexed object is passed in after its configuration was
                                // replaced, so the interface updates from the new definition.
                                foundInterface.UpdateMessage(FindByID(dataFieldDefinition.ID, false) as IMessageDefinition);

                                // Add the message to the event hub with clients
                                Publish_MessageAdded?.Invoke(this, FindByID(dataFieldDefinition.ID, false) as IMessageDefinition);

                            }
                            else {
                                _logger.Error($"Error finding matching device by id ({dataFieldDefinition.ID}) during input manager" +
                                    $" update of newly published breaking sensor configuration!");
                            }

                        }
                        else {
                            _logger.Error($"Error finding matching device by id ({dataFieldDefinition.ID}) during input manager " +
                                $"update of newly published breaking sensor configuration!");
                        }
                    }

                    //  clear accumulators
                    categorizedModels["Interfaces"].Clear();
                    // Clearing both bins keeps breaking models from being processed again as
                    // additions.
                    categorizedModels["Messages"].Clear();
                    //  end process breaking/updated changes

                    //  process added changes
                    foreach (Guid addedId in changes.Added) {
                        //  get model from guid of added object
                        var model = configMonitor.DevCfgModel.ConfigModels[addedId];

                        //  bin by interface or messages
                        if (model is SensorInterfaceModel)        //  SensorInterfaceModel
                            categorizedModels["Interfaces"].Add(model);
                        else if (model is MessageDefinitionModel) // MessageDefinitionModel
                            categorizedModels["Messages"].Add(model);
                        else if (!(model is DataFieldDefinitionModel || model is DerivedInterfaceModel || model is DerivedDataFieldDefModel))
                            throw new ConfigurationImportException("Unable to determine type of added config model!");
                    }

                    // Builds, registers and publishes only the enabled interfaces among the added
                    // ones. Disabled ones are skipped without logging.
                    addNewSensorInterfaces(categorizedModels["Interfaces"]);

                    foreach (var messageDef in categorizedModels["Messages"]) {
                        _logger.Trace("Handling new message: {0}", messageDef.Name);

                        // A message already in the index is skipped, for example one the factory
                        // built together with a new interface in the step above, so it is not
                        // added twice.
                        if (!_quickFinder.ContainsKey(messageDef.ID)) {
                            //  discover parent sensor interface of message def
                            var parentSInt = (SensorInterfaceModel)messageDef.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel;
                            // A disabled parent interface is not built, so it is not in the quick finder.
                            var parentConfigurable = FindByID(parentSInt.ID, false);
                            if (parentConfigurable != null)
                                parentConfigurable.DetailedConfiguration = parentSInt;

                            //  update the message in the parent interface
                            ISensorInterface foundInterface;
                            if (Devices.TryGetValue(parentSInt.ID, out foundInterface)) {
                                foundInterface.DetailedConfiguration = parentSInt;

                                // Build the message and add it to the interface
                                foundInterface.AddMessage(MessageDefinitionFactory.GenerateMessageDefinition(messageDef, foundInterface));

                                // Register the interface, with its new message, in the quickFinder
                                registerWithQuickFinder(foundInterface);

                                // Add the message to the event hub with clients
                                Publish_MessageAdded?.Invoke(this, FindByID(messageDef.ID, false) as IMessageDefinition);
                            }
                            else {
                                _logger.Error($"Error finding matching device by id ({parentSInt.ID}) during input manager " +
                                    $"update of newly published sensor configuration!");
                            }
                        }
                    }   //  end haddle new messages

                    // New interfaces are opened only after their messages are attached. A disabled
                    // addition was never built, so it reaches the error branch.
                    foreach (var sInt in categorizedModels["Interfaces"]) {
                        _logger.Trace("Opening new interface: " + sInt.Name);

                        //  configure sensor interfaces that need updating
                        ISensorInterface foundInterface;
                        if (Devices.TryGetValue(sInt.ID, out foundInterface))
                            foundInterface.Open();
                        else
                            _logger.Error($"Error finding matching device by id ({sInt.ID}) during input manager " +
                                $"additions in newly published sensor configuration!");
                    }   //  end updating added sensor interfaces

                    //  clear accumulators
                    categorizedModels["Interfaces"].Clear();
                    categorizedModels["Messages"].Clear();

                    //  process deleted changes
                    foreach (Guid deletedId in changes.Deleted) {
                        //  get model from guid of deleted object
                        ConfigModel model = FindByID(deletedId, false)?.DetailedConfiguration as ConfigModel;

                        //  bin by interface or messages
                        if (model != null) {
                            if (model is SensorInterfaceModel)        //  SensorInterfaceModel
                                categorizedModels["Interfaces"].Add(model);
                            else if (model is MessageDefinitionModel) // MessageDefinitionModel
                                categorizedModels["Messages"].Add(model);
                            else if (!(model is DataFieldDefinitionModel || model is DerivedInterfaceModel || model is DerivedDataFieldDefModel))
                                throw new ConfigurationImportException("Unable to determine type of deleted config model!");
                        }
                    }   //  end enumerate deleted changes
                    
                        //  shut down deleted sensor interfaces
                        foreach (var deletedSInt in categorizedModels["Interfaces"]) {
                            _logger.Trace("Handing deletion of interface: {0}", deletedSInt.Name);

                            //  don't bother with accessing device -- keep collections consistent
                            ISensorInterface removedSensorInterface;
                            // TryRemove takes the interface out of Devices before Close. If Close
                            // throws, the interface is already gone from Devices but its index
                            // entries remain, and the pass ends.
                            if (Devices.TryRemove(deletedSInt.ID, out removedSensorInterface)) {
                                removedSensorInterface.Close();

                                // Remove the sensor interface's messages from the Event Hub
                                removedSensorInterface.Messages.Values.ToList().ForEach(m => Publish_MessageRemoved?.Invoke(this, m));

                                // Remove the messages from the quick finder
                                foreach (var message in removedSensorInterface.Messages.Values) {
                                    // Only the interface's messages and the interface itself are
                                    // removed here. Data fields registered by derived setup are
                                    // handled when derived calculations are rebuilt.
                                    _quickFinder.TryRemove(message.ID, out var foundConfigurable);
                                }

                                // Remove the sensor interface from the quick finder
                                _quickFinder.TryRemove(deletedSInt.ID, out var oldSensorInterface);

                            }
                            else {
                                _logger.Error($"Attempt to remove Devices with ID {deletedSInt.ID} failed. Device not found!");
                            }

                        } //  end handle deleted sensor interfaces

                        //  shut down deleted messages
                        foreach (var deletedMsg in categorizedModels["Messages"]) {
                            _logger.Trace("Handing deletion of message: " + deletedMsg.Name);

                            //  find the deleted messsage in the quick finder remove it...
                            if (_quickFinder.TryRemove(deletedMsg.ID, out var oldValue)) {
                                //  discover parent sensor interface of message def
                                var parentSInt = (SensorInterfaceModel)(deletedMsg).Relationships.First(m => m.Type == RelationshipType.OwnedBy).RelatedConfigModel;

                                //  ...and find the parent sInterface to remove it from
                                Devices.TryGetValue(parentSInt.ID, out var sInterface);
                                sInterface.DetailedConfiguration = parentSInt;

                                // The message is detached from its parent only after its index
                                // entry is gone.
                                sInterface.RemoveMessage(oldValue as IMessageDefinition);

                                // Remove the message to the event hub with clients
                                Publish_MessageRemoved?.Invoke(this, oldValue as IMessageDefinition);
                            }
                        }   //  end handle deleted messages

                        _logger.Trace("Input manager configuration changes handled for 'real' items, moving on to rebuild derived manager");

                        //  reinitialize derived objects
                        setupDerivedCalculations(configMonitor.DevCfgModel);

                        _logger.Info("Input manager has completed ingestion of configuration changes");
                }   //  end handle new configuration
            } catch (Exception e) {
                _logger.Error(e, "Error handling new configuration from CFE! ACQ may be in inconsistent state, please manually restart!");
            }
        } //  end initializeConfigChanges

        /// <summary>
        /// Replaces the derived CalculationManager. It removes the previous derived field IDs from
        /// the index, disposes the manager and empties every message's DataFields. A fresh manager
        /// is then built and linked to derived custom messages, base messages and the source data
        /// fields of derived base messages.
        /// </summary>
        private void setupDerivedCalculations(DeviceConfigurationModel devConfig) {
            if (_derivedManager != null) {
                try {
                    // The old derived fields are taken out of the index first, so stale entries do
                    // not survive into the new mapping.
                    _derivedManager.DerivedFieldDefinitionModels.ForEach(curDF => {
                        _quickFinder.TryRemove(curDF.ID, out var removedConfigurable);
                    });
                    _derivedManager.Dispose();

                    //  try to clear up dependency chain
                    Devices.Values.SelectMany(curDev => curDev.Messages.Values).ToList().ForEach(o => {
                        if (o.DataFields.Any()) {
                            o.DataFields.Clear();
                        }
                    });
                } catch (Exception e) {
                    _logger.Warn(e, "Error disposing of derived calculation manager!");
                } finally {
                    // Runs even if teardown fails, so a new manager is always built and a failure
                    // leaves no half-disposed instance in place.
                    _derivedManager = null;
                }
            }
            _derivedManager = new CalculationManager(devConfig);
            // Initialize runs before any references are added, and the loops below assume it has
            // already happened.
            _derivedManager.Initialize();

            //  get all derived message and map them to their references (if any)
            foreach (var derivedMessage in _quickFinder.Values.Where(curItem => curItem is DerivedCustomMessage)) {
                var math = (DerivedCustomMessage)derivedMessage;
 
                _derivedManager.AddDerivedMessageReference(math);
            }

            //  add all regular messages and map them to the correct derived custom messages
            foreach (var baseMsgDef in _derivedManager.BaseMessageDefinitionModels) {
                // Yields null when no built interface carries the message, for example when its
                // interface is disabled. In that case the reference is skipped.
                var baseMessage = GetBaseMessageDefinitionModels(baseMsgDef);

                if (baseMessage != null) {
                    _derivedManager.AddBaseMessageReference(baseMessage);
                }
            }                

            //  find all derived base message
            var derivedMsgs = Devices.Values.SelectMany(curDev => curDev.Messages.Values).Where(curMsg => curMsg is DerivedBaseMessage).Select(curMsg => curMsg as DerivedBaseMessage).ToList();

            //  attempt to create source message map for derived messages (if any)

            //  first pull out all source DF ids
            var sourceDataFields = (from cvtMsg in derivedMsgs
                                    from DFID in cvtMsg.SourceDF_IDs
                                    select DFID);
            // ...and setup IDataFields from available IDataFieldFinders
            var messages = Devices.Values.SelectMany(curDev => curDev.Messages.Values).ToList();
            // Pairs every source ID with every message. For example, 3 IDs and 20 messages make 60
            // FindDataField calls. The Cast throws if a message does not implement
            // IDataFieldFinder.
            var foundDFs = from dfInput in sourceDataFields
                            from rawMsg in messages.Cast<ACQModel.DataFields.IDataFieldFinder>()
                            select (rawMsg).FindDataField(dfInput);

            foreach (var df in foundDFs) {
                if (df != null) {
                    // Registering the found fields makes the FindByID lookups in the next loop
                    // return data fields rather than null.
                    registerWithQuickFinder(df);
                }
            }

            //  map cvt message source dfs to messages (if any)
            foreach (var cvtMsg in derivedMsgs) {
                    List<Guid> sourceIds = cvtMsg.SourceDF_IDs.ToList();
                    // A new list is created on each rebuild, so fields from an earlier
                    // configuration are not carried over.
                    cvtMsg.SourceDataFields = new List<ACQModel.DataFields.IDataField>();
                    foreach (var sourceId in sourceIds) {
                        // A source ID that resolved to nothing (its message is not built, e.g. on a
                        // disabled interface) is left out of SourceDataFields.
                        if (FindByID(sourceId, false) is ACQModel.DataFields.IDataField sourceField)
                            cvtMsg.SourceDataFields.Add(sourceField);
                    }

                foreach (var sourceItem in cvtMsg.SourceDataFields) {
                        // The owning message of each source field is also indexed, so keep-alive
                        // lookups can reach it.
                        registerWithQuickFinder(sourceItem.MessageDefinition);
                }
            }
        } //  end setupDerivedCalculations


        /// <summary>
        /// Dispatches on the runtime type, checking interface, then message, then data field. An
        /// item that matches none of these is ignored.
        /// </summary>
        private void registerWithQuickFinder(IConfigurable item) {
            if (item is ISensorInterface)
                registerWithQuickFinder(item as ISensorInterface);
            else if (item is IMessageDefinition)
                registerWithQuickFinder(item as IMessageDefinition);
            else if (item is IDataField)
                registerWithQuickFinder(item as IDataField);
        }

        /// <summary>
        /// Indexes the interface and each of its messages. AddOrUpdate replaces an existing entry
        /// with the same ID. Data fields are not indexed here.
        /// </summary>
        private void registerWithQuickFinder(ISensorInterface si) {
            //  need trace level log to hit before crash...
            _logger.Trace($"Registering ISensorInterface {si?.DetailedConfiguration?.ID} with quick finder. " +
                $"Interface has {si?.Messages?.Count} messages.");

            // Keyed by the model ID from DetailedConfiguration, so reassigning that model changes
            // the key used by the next registration.
            _quickFinder.AddOrUpdate(si.DetailedConfiguration.ID, si, (key, oldValue) => si);

            if (si.Messages != null) {
                foreach (var msg in si.Messages.Values) {
                    registerWithQuickFinder(msg);
                }
            }
        }

        private void registerWithQuickFinder(IMessageDefinition msg) {
            //  need trace level log to hit before crash...
            _logger.Trace($"Registering IMessageDefinition {msg?.DetailedConfiguration?.ID} with quick finder. " +
                $"Message has {msg?.DataFields?.Count} data fields.");

            // The message is indexed by itself. Its data fields are not added here.
            _quickFinder.AddOrUpdate(msg.DetailedConfiguration.ID, msg, (key, oldValue) => msg);
        }

        private void registerWithQuickFinder(IDataField df) {
            _logger.Trace($"Registering IDataField {df?.DetailedConfiguration?.ID} with quick finder.");
            // Used by derived setup for source data fields. The last registration for an ID wins.
            _quickFinder.AddOrUpdate(df.DetailedConfiguration.ID, df, (key, oldValue) => df);
        }

        /// <summary>
        /// Builds and registers one runtime interface per enabled model, in parallel. Each gets a
        /// data sink resolved from the container. Devices and _quickFinder are concurrent
        /// dictionaries, so the parallel adds are safe. The published events fire on worker
        /// threads.
        /// </summary>
        private void addNewSensorInterfaces(IEnumerable<ConfigModel> sensorInterfaceModels) {

            Parallel.ForEach(sensorInterfaceModels.Where(curSI => (curSI as SensorInterfaceModel).IsEnabled), curSI => {
                _logger.Trace("Adding new sensor interface: " + curSI.Name);

                ISensorInterface newInterface = SensorInterfaceFactory.GenerateSensorInterface(
                    ACQ.IoCContainer.Resolve<IInterfaceDataSink<ByteBuffer>>(), 
                    curSI
                );

                if (newInterface != null) {
                    // TryAdd leaves an existing entry in place when the ID is already present, but
                    // registration and publishing still run for the new object.
                    Devices.TryAdd(newInterface.DetailedConfiguration.ID, newInterface);
                    registerWithQuickFinder(newInterface);

                    // Add all the interfaces's messages to the event hub for the clients
                    newInterface.Messages.Values.ToList().ForEach(m => Publish_MessageAdded?.Invoke(this, m));

                }
                else
                    _logger.Error($"Could not generate an ISensorInterface for IConfigModel {curSI.ID}");
            });
            // Reports the size of Devices, not how many were added in this call. For example, 5
            // existing plus 2 new interfaces logs 7.
            _logger.Info($"{Devices.Count()} interfaces found and registered.");
        }

        /// <summary>
        /// Raised by the hub when clients register source IDs. It uses the same path as a
        /// keep-alive refresh.
        /// </summary>
        private void sourceIdRegistered(SourceId[] sourceID) {
            keepDataAliveForSource(sourceID);
        }

        /// <summary>
        /// Marks every indexed message as requested with the current time. The ToList snapshot lets
        /// the index change during the loop.
        /// </summary>
        private void allSourceIdsRegistered() {
            _logger.Info("InputManager setting keep alive true for all messages.");

            foreach (var configurable in _quickFinder.Values.Where(c => c.DetailedConfiguration is MessageDefinitionModel).ToList()) {
                _logger.Trace($"InputManager setting keep alive true for source message {configurable.DetailedConfiguration.ID}");

                configurable.IsRequestedByClient = true;
                configurable.LatestKeepAlive = DateTime.UtcNow;

            }
        }

        private void keepAliveSent(SourceId[] sourceID) {
            // Logged at Debug, while the batch overload logs the same count again at Info.
            _logger.Debug($"InputManager received keep alive event for {sourceID.Length} sources");
            keepDataAliveForSource(sourceID);
        }


        /// <summary>
        /// Resolves one source ID to its backing messages and stamps each as requested now. The
        /// aliveCheckTimer later compares against that time.
        /// </summary>
        private void keepDataAliveForSource(SourceId id) {
            _logger.Debug($"Setting keep alive for source ID: {id.Id} -- getting source messages to keep alive");
            // FindByID can return null for unbuilt messages, so null entries are dropped before
            // use.
            var sourceMessages = getSourceMessages(id).Where(m => m != null);
            if (sourceMessages.Count() == 0) {
                _logger.Warn($"No source messages found to keep alive for source ID: {id.Id}");
                return;
            }
            foreach (var sourceMessage in sourceMessages) {
                _logger.Debug($"Setting keep alive for source message: {(sourceMessage as BaseMessage)?.ID}");

                // Setting both values together keeps the timer's accounting consistent, since it
                // treats a null LatestKeepAlive as dead.
                sourceMessage.IsRequestedByClient = true;
                sourceMessage.LatestKeepAlive = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Fans a batch of source IDs out to the single-ID overload, in array order.
        /// </summary>
        private void keepDataAliveForSource(SourceId[] sourceID) {
            _logger.Info($"InputManager setting keep alive for {sourceID.Length} sources.");
            foreach (var sId in sourceID) {
                keepDataAliveForSource(sId);
            }
        }



        /// <summary>
        /// Maps a hub source ID to the messages that must stay requested. A category source or a
        /// DataFieldCategorySourceId resolves to the category's current reference message. Any
        /// other ID is treated as a field or message ID, and a derived message expands to itself
        /// plus the messages that feed it.
        /// </summary>
        private IConfigurable[] getSourceMessages(SourceId id) {

            // final product
            List<IConfigurable> retVal = new List<IConfigurable>();

            if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(id.Id, out var dfc)) {
                // this source ID is a data field category source
                // only toggle these if their corresponding message definition is requested

                var catID = dfc.ID;

                // A category with no reference message gives an empty result without a log. The
                // DataFieldCategorySourceId branch below logs a warning in the same situation.
                if (!_refDataSources.CategoryReferenceMessage.ContainsKey(catID))
                    return Array.Empty<IConfigurable>();

                // get the according message and make sure we're tracking it.
                MessageDefinitionModel msg = _refDataSources.CategoryReferenceMessage[catID];
                _logger.Debug($"Cat Ref Data Field {id.Id} for Data Field Category {catID}, " +
                                $"is currently fed from message definition {(msg != null ? msg.ID.ToString() : "null")}");
                // The dictionary can hold null for a category. Then nothing is added and the
                // caller logs that no messages were found.
                if (msg != null)
                    retVal.Add(FindByID(msg.ID, false));
            }
            else if (id is DataFieldCategorySourceId dfcSource) {

                if (!_refDataSources.CategoryReferenceMessage.ContainsKey(dfcSource.DataFieldCategoryId())) {
                    _logger.Warn("There is no Category Reference Message for Data Field Category " +
                                $"{dfcSource?.DataFieldCategoryId()}, SourceId {id.Id}.");
                    return retVal.ToArray();
                }

                var msg = _refDataSources.CategoryReferenceMessage[dfcSource.DataFieldCategoryId()];
                _logger.Debug($"Cat Ref Data Field {id.Id} for Data Field Category {dfcSource.DataFieldCategoryId()}, " +
                    $"is currently fed from message definition {(msg != null ? msg.ID.ToString() : "null")}");
                if (msg != null)
                    retVal.Add(FindByID(msg.ID, false));

            }
            else {
                // Fallback lookup is enabled here, so an unindexed data field ID resolves to its
                // owning message and takes the message branch below.
                var singleSource = FindByID(id.Id, true);
                if (singleSource == null) {
                    _logger.Error($"Unable to find a matching IConfigurable for ID: {id.Id}");
                    return retVal.ToArray();
                }
                //  check if the id is to a DataFieldDefinitionModel
                // then get its parent message def id
                if (singleSource.DetailedConfiguration is DataFieldDefinitionModel) {
                    // get the parent message definition id
                    MessageDefinitionModel parentMsgDef = getOwnerMessage(singleSource.DetailedConfiguration as DataFieldDefinitionModel);

                    // A field on a derived message expands to the derived message and all of its
                    // base messages, not just the message that owns the field.
                    if (parentMsgDef is DerivedMessageDefModel) // derived message
                        return getSourceMessagesForDerived(parentMsgDef as DerivedMessageDefModel);
                    else        // real data message
                        retVal.Add(FindByID(parentMsgDef.ID, false));
                }
                else if (singleSource.DetailedConfiguration is MessageDefinitionModel) {
                    if (singleSource.DetailedConfiguration is DerivedMessageDefModel)                     // derived message
                        return getSourceMessagesForDerived((DerivedMessageDefModel)singleSource.DetailedConfiguration);
                    else                                                                // real data message
                        retVal.Add(FindByID((singleSource.DetailedConfiguration as MessageDefinitionModel).ID, false));
                }
                else { return retVal.ToArray(); }
            }

            return retVal.ToArray();

        } //  end getSourceMessages

        /// <summary>
        /// Returns the derived message followed by the owner of each calculation parameter's base
        /// field. For example, parameters from messages A and B give [derived, A, B]. Two
        /// parameters from A give [derived, A, A], and both entries receive the same update.
        /// </summary>
        private IConfigurable[] getSourceMessagesForDerived(DerivedMessageDefModel derivedMessage) {
            // derived messages require that you first find the backing message and make sure that it's on.
            List<IConfigurable> retVal = new List<IConfigurable> {
                FindByID(derivedMessage.ID, false)
            };

            // find the message definitions for all base messages the derived message is backed on
            foreach (var calcParam in derivedMessage.CalculationParameters) {
                var parentMsg = getOwnerMessage(calcParam.ParameterBaseDataFieldDef);
                var findId = FindByID((parentMsg).ID, false);
                if (findId != null)
                    retVal.Add(findId);
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Looks the field up in the current configuration rather than trusting the object it is
        /// given. It returns null if the field is not configured or its owner is not a message
        /// definition.
        /// </summary>
        private MessageDefinitionModel getOwnerMessage(DataFieldDefinitionModel dataField) {

            // find the owning message definition
            ConfigModel ownerMessage= null;    // owning message def

            if (_configMonitor.DevCfgModel.ConfigModels.ContainsKey(dataField.ID)) {
                ownerMessage = (_configMonitor.DevCfgModel.ConfigModels[dataField.ID] as DataFieldDefinitionModel)?
                    .Relationships.First(m => m.Type == RelationshipType.OwnedBy).RelatedConfigModel;
            }

            return ownerMessage as MessageDefinitionModel;
        }

        /// <summary>
        /// Runs on a thread pool thread, because the timer has no synchronizing object. It
        /// concurrently clears requests on messages whose last keep-alive is older than the
        /// effective timeout.
        /// </summary>
        private void aliveCheckTimer_Elapsed(object sender, ElapsedEventArgs e) {
            _logger.Info($"InputManager alive check time period elapsed. Checking for timed out message sources.");

            var sourceMessages = _quickFinder.Values.Where(c => c.DetailedConfiguration is MessageDefinitionModel);
            int alive = 0; int dead = 0;

            foreach (var sourceMessage in sourceMessages) {
                // A message never kept alive, or already cleared, counts as dead and is skipped.
                if (sourceMessage.LatestKeepAlive == null) {
                    dead++;
                    continue;
                }
                else
                    alive++;

                // Enforces a 10-minute floor. A 5-minute setting gives 300,000 ms, which is below
                // 600,000, so 600,000 is used. A 30-minute setting keeps 1,800,000.
                int minDelay = 10 * 60 * 1000;
                int delay = _serverKeepAliveTimeout < minDelay ? minDelay : _serverKeepAliveTimeout;

                // For example, with a 600,000 ms delay, a keep-alive stamped 12 minutes ago is
                // expired and one stamped 8 minutes ago is not.
                if (DateTime.UtcNow.Subtract(sourceMessage.LatestKeepAlive.Value) > TimeSpan.FromMilliseconds(delay)) {
                    _logger.Info($"Configurable {sourceMessage.DetailedConfiguration.ID}:  message keep alive timeout exceeded -- " +
                        $"setting IsRequestedByClient to false and clearing LatestKeepAlive.");
                    sourceMessage.IsRequestedByClient = false;
                    sourceMessage.LatestKeepAlive = null;
                    // Moves the message from the alive count to the dead count it was added to
                    // above.
                    alive--;
                    dead++;
                }
            }

            // Count re-runs the lazy query, so the total reflects the index at logging time.
            _logger.Info($"InputManager alive source message check results:  Total Messages: {sourceMessages.Count()}, " +
                $"Alive: {alive}, Dead: {dead}");
        }

        private void logConnectionProblem(string description) {
            _logger.Error("Error from Event Hub provider: " + description);
        }



        #region IDisposable Support
        /// <summary>
        /// Disposes the derived manager, closes all interfaces, stops the timer and then detaches
        /// the hub handlers. Keep-alive events may still arrive until that final step.
        /// </summary>
        public void Dispose() {
            _derivedManager?.Dispose();
            CloseAll();

            // The finally block sets the field to null even when Stop throws, so a second Dispose
            // skips this block.
            if (_aliveCheckTimer != null) {
                try {
                    _aliveCheckTimer.Elapsed -= aliveCheckTimer_Elapsed;
                    _aliveCheckTimer.Stop();
                }
                catch (Exception e) {
                    _logger.Error(e, "Error disposing of data source alive timer.");
                }
                finally {
                    _aliveCheckTimer = null;
                }
            }
            // Only the handlers attached after a successful connect are removed here. The close
            // and error lambdas stay attached.
            if (_datahubClient != null) {
                    _datahubClient.SourceIDsRegistered -= sourceIdRegistered;
                    _datahubClient.AllSourceIDsRegistered -= allSourceIdsRegistered;
                    _datahubClient.KeepAliveSent -= keepAliveSent;
            }
        }
        #endregion
    }
}
