using CALLAREL.ACQModel.DataSinks;
using CALLAREL.AutoDetectModel;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Unity;
using Timer = System.Timers.Timer;

namespace CALLAREL.AutoDetect
{
    public sealed class SerialPortSensorDetector : SensorDetector
    {
        #region Private Members

        // the default task delay is 3 seconds -- useful to allow messages to clear from the defined listening time
        private int _portTaskDelay = 3000;

        // this collection holds all the server's ports
        private HashSet<ServerSerialPort> _serverPorts = new HashSet<ServerSerialPort>();
        private List<Task<List<MessageInterfaceMessage>>> _activePortListeningTasks = null;
        private Dictionary<int, ServerSerialPort> _taskIdToPort = null;

        // dictionaries to track ports during auto-detection
        private ConcurrentDictionary<ServerSerialPort, SerialPortListener> _activeListeners = new ConcurrentDictionary<ServerSerialPort, SerialPortListener>();
        private ConcurrentDictionary<ServerSerialPort, SerialPortTester> _activeTesters = new ConcurrentDictionary<ServerSerialPort, SerialPortTester>();
        private Timer _expiredPortAndMsgCleanupTimer = null;
        public const Int32 ExpiredCleanupTimeout = 300000;

        #endregion Private Members

        #region Constructor

        //constructor requires that an initialized ConfigMonitor instance be passed as a parameter
        public SerialPortSensorDetector(IUnityContainer container, ConfigMonitor configMonitor, IDetectedMessageRepository detectedMessageRep)
            : base(container, configMonitor, detectedMessageRep)
        {
            _logger.Trace("Initializing SerialPortSensorDetector");

            try
            {
                // clean up old auto detect state
                _detectedMessageRep.DeleteExpiredIgnoredComPorts();
                _detectedMessageRep.DeleteExpiredIgnoredMessages();
                _detectedMessageRep.CleanupMessagesExceptIgnored();

                // in the event the port and message cleanup is not performed elsewhere, it is done on a periodic schedule
                _expiredPortAndMsgCleanupTimer = new Timer()
                {
                    Interval = ExpiredCleanupTimeout
                };
                _expiredPortAndMsgCleanupTimer.Elapsed += expiredCleanupTimer_Elapsed;
                _expiredPortAndMsgCleanupTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered initializing SerialPortSensorDetector.");
                // Using "throw ex" resets the exception's stack trace to this line; the full trace
                // is only in the error log written just above.
                throw ex;
            }

            _logger.Trace("SerialPortSensorDetector initialized");
        }

        #endregion Constructor

        #region Properties

        //property exposing all the server's serial ports (as a read-only collection)
        public override System.Collections.ObjectModel.ReadOnlyCollection<IMessageInterface> MessageInterfaces
        {
            get { return _serverPorts.Cast<IMessageInterface>().ToList().AsReadOnly(); }
        }

        #endregion Properties

        #region Public Methods

        public override void StopDetection()
        {
            _logger.Info(string.Format("StopDetection called.  Shutting down {0} active listeners and {1} active testers.", _activeListeners.Count, _activeTesters.Count));

            try
            {
                // set the detection stop flag to true and collect the names of all ports that are being tested or that are actively detecting
                var listeningPorts = _activeListeners.Keys.Select(i => i.Name).ToArray();
                var testingPorts = _activeTesters.Keys.Select(i => i.Name).ToArray();
                // The port names are copied into arrays first because StopDetectionOnInterface
                // removes entries from the same dictionaries, and enumerating them while that
                // happens would give an inconsistent set.
                var portsToStop = listeningPorts.Union(testingPorts).ToArray();

                // The flag is set before the per-port stops so the detection loops see it and stop
                // starting new testers or listeners while the existing ones are being shut down.
                _stopDetection = true;

                _logger.Trace("Stopping the sensor auto-detection process as requested.");

                // stop the detection work on the port(s)
                for (int i = 0; i < portsToStop.Length; i++)
                {
                    StopDetectionOnInterface(portsToStop[i]);
                }

                // for any remaining ports with an active auto-detect in the database (whether or not in use in an instance of auto detection or not),
                // ...start by collecting the ports with an active auto-detection status in the database
                var detectingPortStatuses = _detectedMessageRep.GetAutoDetectionStatus().Where(p => p.is_detecting);

                // iterate those statuses
                foreach (var s in detectingPortStatuses)
                {
                    _detectedMessageRep.SetPortDetectionComplete(s.port_name, DetectionCompleteReason.DetectionStopped);
                }

                // clear the active ports collections
                _activeListeners.Clear();
                _activeTesters.Clear();

                // wait until done
                while (IsDetecting)
                {
                    Task.Delay(10).Wait();
                }

                _logger.Info("Sensor auto-detection process stopped.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered when attempting to stop sensor auto-detection.");
            }
        }

        public override async Task DetectOnInterfaceAsync(string comPortName, bool commonSettingsOnly)
        {
            try
            {
                // stop detection if currently happening on the interface
                StopDetectionOnInterface(comPortName);

                // look for the port in the active listeners collection
                ServerSerialPort serialPort = _activeListeners.Keys.FirstOrDefault(i => i.Name == comPortName);

                // if the port is not in the active listeners, look for it in the server ports collection
                if (serialPort == null)
                {
                    serialPort = _serverPorts.FirstOrDefault(p => p.Name == comPortName);
                }

                // If no port with this name exists in either collection, serialPort is null here
                // and this line throws a NullReferenceException, which is only logged by the catch
                // below.
                if (serialPort.IsLockedByAcq)
                {
                    _logger.Error(comPortName + " is locked by ACQ.  Cannot perform sensor auto detection on the port.");
                    return;
                }

                _logger.Info("Starting detection on " + serialPort.Name + " using " + (commonSettingsOnly ? "only common" : "all possible") + " settings.");
                // delete existing messages for the interface's port
                int[] portids = { Int32.Parse(comPortName.Substring(3)) };
                _detectedMessageRep.DeleteAllMessages(portids.ToArray());

                // delete existing autodetection status for the interface's port
                _detectedMessageRep.DeleteAutoDetectionStatus(comPortName);

                // start a new asynchronous detection task on the interface
                Task.Run(() => runSinglePortDetectionAsync(serialPort, commonSettingsOnly)).ContinueWith(t =>
                {
                    _logger.Error(t.Exception.GetBaseException(), "Error encountered running single port auto-detection on " + comPortName);
                    _activeListeners.TryRemove(serialPort, out SerialPortListener rt);
                    serialPort.SetIsDetectingOff();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered running single port auto-detection on " + comPortName);
            }
        }

        // stopping can be done with a dictionary of active listeners, or can be simply performed on a string assumed to be the name of the
        // ...interface/port on a single port basis -- there is an active listener
        public override void StopDetectionOnInterface(string serialPortName, Guid? lockingTemplateID = null)
        {
            bool portTaskFound = false;

            try
            {
                // if going to template config mode, mark the port as locked by the template -- so that
                // ...any in-progress auto-detect messages are not captured.
                // see SetPortDetectionComplete() and SetPortLockedByTemplate()
                if (lockingTemplateID == null)
                {
                    _logger.Info("Requested to abort detection on " + serialPortName);
                }
                else
                {
                    _logger.Info($"Requested to stop detection on {serialPortName} and set it as locked by template {lockingTemplateID}");
                    _logger.Trace($"Setting {serialPortName} as locked by template {lockingTemplateID}");

                    // The port number again comes from the name after its first three characters,
                    // so "COM3" gives 3.
                    var port = int.Parse(serialPortName.Substring(3));
                    _detectedMessageRep.SetPortLockedByTemplate((Guid)lockingTemplateID, port);
                }

                // start by looking for the port in the active listeners dictionary
                var activeListener = _activeListeners.Keys.FirstOrDefault(i => i.Name == serialPortName);
                if (activeListener == null)
                {
                    _logger.Trace($"There is no active listener on {serialPortName}.  There are {_activeListeners.Count} active listeners.");
                }
                else
                {
                    portTaskFound = true;
                    _logger.Info("Shutting down detection on " + serialPortName + ".  Shutting down the listener.");

                    SerialPortListener listener = _activeListeners[activeListener];
                    try
                    {
                        // stop the listener and remove it from the active listeners dictionary
                        listener?.StopListener();

                        // remove the event handler if there is one
                        if (listener != null)
                        {
                            listener.ListenOnSettingsStarted -= onListenOnSettingsStarted;
                        }

                        // dispose of the listener too
                        listener?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error stopping and disposing of listener on " + activeListener?.Name + ".");
                    }
                    finally
                    {
                        listener = null;
                        _logger.Trace($"Removing stopped listener on {activeListener?.Name} from the collection of active listeners.");
                        // The entry is removed in the finally block, so a listener that throws
                        // while stopping or disposing still leaves the active-listener collection.
                        _activeListeners.TryRemove(activeListener, out SerialPortListener rt);
                    }
                }

                // look for the port in the active testers dictionary
                var activeTester = _activeTesters.Keys.FirstOrDefault(p => p.Name == serialPortName);
                if (activeTester == null)
                {
                    _logger.Trace($"There is no active port tester on {serialPortName}.  There are {_activeTesters.Count} active testers.");
                }
                else
                {
                    portTaskFound = true;
                    _logger.Info($"Shutting down active port testing on {serialPortName}.");

                    SerialPortTester tester = _activeTesters[activeTester];
                    try
                    {
                        // stop the tester and remove it from the active testers dictionary
                        tester?.StopListener();

                        // dispose of the tester too
                        tester?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error stopping active port testing on " + serialPortName + ".");
                    }
                    finally
                    {
                        _logger.Trace("Removing stopped tester on " + activeTester?.Name + " from the collection of active testers.");
                        _activeTesters.TryRemove(activeTester, out SerialPortTester rt);
                        tester = null;
                    }
                }

                // retrieve the specific port's auto-detection status and if it indicates the port is detecting, set it as not detecting
                var portStatus = _detectedMessageRep.GetAutoDetectionStatus(serialPortName);
                if (portStatus != null && portStatus.is_detecting)
                {
                    _detectedMessageRep.SetPortDetectionComplete(portStatus.port_name, DetectionCompleteReason.DetectionStopped);
                }

                // if there are no more active listeners or testers, set the IsDetecting variable appropriately
                // ...(this is done in case of stopping a single port after the whole process has been cancelled, or wasn't started)
                if (IsDetecting == true && _activeListeners.Count == 0 && _activeTesters.Count == 0)
                {
                    _logger.Info("Active listeners and active testers have both dropped to 0.  Setting IsDetecting false.");
                    IsDetecting = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered when attempting to stop auto-detection on " + serialPortName);
            }

            _logger.Trace("StopDetectionOnInterface complete for " + serialPortName);

            // only notify of detection complete if an active listener or tester was actually stopped
            if (portTaskFound)
                notifyDetectionCompleteAsync(serialPortName, DetectionCompleteReason.DetectionStopped);
        }

        #endregion Public Methods

        #region Private and Protected Methods

        //upon construction of a ServerSerialPort, the server serial port's EnabledSensorInterface is set to an enabled sensor interface if there is one
        private ServerSerialPort getInitializedServerSerialPort(string portName)
        {
            var port = getEnabledSensorInterface(portName);
            var comPort = port == null ? new ServerSerialPort(portName) : new ServerSerialPort(port);

            setBaudRatesForServerSerialPort(comPort);

            return comPort;
        }

        private void setBaudRatesForServerSerialPort(ServerSerialPort serverSerialPort)
        {
            string portName = serverSerialPort.Name;

            // Mono's serial stream holds no Win32 COMMPROP to read them from: all baud rates stay available.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            _logger.Info("SerialPortSensorDetector getting settable baud rates for ServerSerialPort on " + portName);
            SerialPort port = null;

            try
            {
                port = new SerialPort(portName);

                try
                {
                    _logger.Trace("SerialPortSensorDetector opening System.IO.Ports.SerialPort on " + portName + " quickly to get the settable baud rates for the port.");
                    port.Open();
                }
                catch (Exception ioe)
                {
                    _logger.Warn(ioe, "SerialPortSensorDetector can't open System.IO.Ports.SerialPort on " + portName + " to get the settable baud rates for the port.  All baud rates will be included in the ServerSerialPort.  This is expected when the port is open by ACQ.");
                    // When the port cannot be opened, the ServerSerialPort keeps whatever baud
                    // rates it already had, and the finally block still disposes the SerialPort
                    // instance.
                    return;
                }

                _logger.Trace("SerialPortSensorDetector getting settable baud rates for port " + portName);
                //this use of reflection gets the settable baud rates on the port instance (based on hardware and serial driver supported baud rates)
                var commProp = port.BaseStream.GetType().GetField("commProp", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(port.BaseStream);
                // The settable-baud value is read from a private field of the port's internal
                // stream through reflection, so it depends on the framework's private layout; a
                // renamed field makes GetField return null and this line throws, which is not
                // caught here, so it escapes to the caller after the finally block closes the
                // port.
                Int32 settableBaud = (Int32)commProp.GetType().GetField("dwSettableBaud", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(commProp);
                _logger.Trace($"SerialPortSensorDetector setting the baud rates on {portName} dwSettableBaud:  {settableBaud:X}");
                serverSerialPort.SetAvailBaudRates(settableBaud);
                _logger.Trace("SerialPortSensorDetector setting the baud rates on " + portName + " is completed.");
            }
            finally
            {
                // close the port promptly
                if (port != null)
                {
                    try
                    {
                        try
                        {
                            // Disposing is run on a separate task and waited on for at most three
                            // seconds, so a driver that hangs on close cannot block construction
                            // or a config change; if the wait times out, the task keeps running in
                            // the background and only a warning is logged.
                            Task t = new Task(() =>
                            {
                                try
                                {
                                    port.Dispose();
                                }
                                catch (Exception exa)
                                {
                                    _logger.Error(exa, "Error in task closing System.IO.Ports.SerialPort on " + portName + " used to get the settable baud rates for the port!");
                                    // Rethrowing here only faults the closing task; when the wait
                                    // completes in time, Wait surfaces it as an
                                    // AggregateException, which the outer catch logs.
                                    throw exa;
                                }
                            });
                            t.Start();
                            int timeoutInSec = 3;
                            var taskQuit = t.Wait(TimeSpan.FromSeconds(timeoutInSec));
                            if (taskQuit)
                                _logger.Trace(string.Format("SerialPortSensorDetector System.IO.Ports.SerialPort on {0} closed and disposed within the close wait time of {1} s after getting settable baud rates on the port.", portName, timeoutInSec));
                            else
                                _logger.Warn(string.Format("SerialPortSensorDetector System.IO.Ports.SerialPort on {0} did not close and dispose within the close wait time of {1} s after getting settable baud rates on the port!",
                                    portName, timeoutInSec));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error closing System.IO.Ports.SerialPort on " + portName + " used to get the settable baud rates for the port!");
                        }
                    }
                    finally
                    {
                        port = null;
                    }
                }
            }
        }

        //gets a SensorInterface that is both enabled and is the sensor interface on the port
        private ComInterfaceModel getEnabledSensorInterface(string port)
        {
            if (string.IsNullOrEmpty(port))
                return null;

            // The name must carry a number after its first three characters, so "COM12" gives 12;
            // any other form makes int.Parse throw.
            var portNo = int.Parse(port.Substring(3));

            //NOTE:  enabled per owner is not checked at this point -- this check is performed later
            var serialPort = _configMonitor.DevCfgModel?.ConfigModels?.Values.FirstOrDefault
                (m => m is ComInterfaceModel && m.IsEnabledAllOwners && (m as ComInterfaceModel).ComPort == portNo);

            return serialPort as ComInterfaceModel;
        }

        //event handler processes new config messages and updates its collections before anything else
        protected override void OnNewSensorConfigurationPublished(object sender, PublishedConfigurationArgs e)
        {
            try
            {
                _logger.Info("Sensor auto-detect has been notified of a new sensor configuration and is initializing changes.");

                StopDetection();

                initializeConfigModels(e);

                _logger.Info("New sensor configuration has finished being incorporated into the SerialPortSensorDetector.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error was encountered handling configuration publish in the SerialPortSensorDetector.");
            }
        }

        //overridden to search the config monitor's device config model for COM interfaces
        protected override void initializeFullConfig()
        {
            // This method may run only once per ConfigModels instance; calling it again after
            // initialization throws.
            if (ConfigModels != null)
                throw new InvalidOperationException("ConfigModels collection has already been initialized.");

            // The base constructor calls this before the constructor body runs, so the ports are read here.
            // initialize this instance with the server's ports (and their associated enabled sensor interface if they have one)
            string[] portNames = SerialPort.GetPortNames().Select(ServerSerialPort.GetComName).ToArray();
            foreach (string p in portNames)
            {
                _logger.Trace("SerialPortSensorDetector loading ServerSerialPort for " + p);
                ServerSerialPort newPort = getInitializedServerSerialPort(p);
                _serverPorts.Add(newPort);
            }

            // get the com interfaces from the device config model and sort them by dependencies
            var comInterfaces = _configMonitor.GetSensorInterfaceModels().Where(m => m is ComInterfaceModel).Cast<ComInterfaceModel>();

            // comInterfaces is a lazy query, so Count() runs it again each time; it is never null
            // here.
            if (comInterfaces == null || comInterfaces.Count() == 0)
            {
                _logger.Warn("SerialPortSensorDetector initializing full sensor configuration but no valid COM interfaces found in the configuration.");
            }
            else
            {
                _logger.Info($"SerialPortSensorDetector initializing full sensor configuration (ConfigModels collection) with {comInterfaces.Count()} COM Interfaces.");

                //here add the com interfaces and message definitions to the detector's ConfigModels collection -- this will be relied on in subsequent init steps
                lock (_locker)
                {
                    //here potentially the _sensorInterfaces have been cleared as a result of the config monitor being reconnected
                    ConfigModels = new System.Collections.Concurrent.ConcurrentDictionary<Guid, ConfigModel>();

                    // add or update each com interface in the Interfaces collection
                    System.Threading.Tasks.Parallel.ForEach(comInterfaces, curSI =>
                    {
                        _logger.Trace($"Adding new COM Interface {curSI.Name} ({curSI.ID}) to the detector's ConfigModels collection and updating server port configuration information.");
                        addOrUpdateComInterface(curSI);
                    });
                }

                _logger.Info(ConfigModels.Count() + " COM Interfaces and Message Definitions found and registered.");
            }
        }

        //processes changes handed back by central config for the SerialPortSensorDetector
        protected override void processConfigChanges(PublishedConfigurationArgs changes)
        {
            _logger.Info("SerialPortSensorDetector Processing changes to sensor configuration.");

            try
            {
                lock (_locker)
                {
                    var collections = new Dictionary<string, List<ConfigModel>>();
                    collections.Add("Interfaces", new List<ConfigModel>());
                    collections.Add("Messages", new List<ConfigModel>());

                    foreach (Guid g in changes.Breaking)
                    {
                        ConfigModel model = _configMonitor.DevCfgModel.ConfigModels[g];

                        if (model is ComInterfaceModel)
                            collections["Interfaces"].Add(model);
                        else if (model is MessageDefinitionModel && model.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel is ComInterfaceModel)
                            collections["Messages"].Add(model);
                        else if (!(model is DataFieldDefinitionModel) && !(model is SensorInterfaceModel) && !(model is MessageDefinitionModel))
                            throw new ConfigurationImportException("Unable to determine type of modified/breaking config model!");
                    }

                    foreach (ConfigModel model in collections["Interfaces"])
                    {
                        _logger.Trace($"Handling breaking change to interface: {model.Name} ({model.ID})");

                        ConfigModel existing;

                        // A breaking change to an interface that this detector does not know yet
                        // is only logged and is not added.
                        if (ConfigModels.TryGetValue(model.ID, out existing))
                        {
                            addOrUpdateComInterface((model as ComInterfaceModel));

                            // get the message definition models from the modified/breaking COM interface and remove them from the Messages collection
                            foreach (MessageDefinitionModel msg in (model as SensorInterfaceModel).MessageDefinitions)
                            {
                                collections["Messages"].Remove(msg);
                            }
                        }
                        else
                            _logger.Error($"Error finding matching COM Interface by id ({model.ID}) during sensor detector update of newly published breaking sensor configuration!");
                    }

                    foreach (var model in collections["Messages"])
                    {
                        _logger.Trace("Handling breaking change to message: " + model.Name);

                        var existingSerialPort = model.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel as ComInterfaceModel;
                        ConfigModel existing;

                        if (ConfigModels.TryGetValue(existingSerialPort.ID, out existing))
                        {
                            addOrUpdateComInterface(existingSerialPort);
                        }
                        else
                            _logger.Error($"Error finding matching COM Interface by id ({model.ID}) during sensor detector update of newly published breaking sensor configuration!");
                    }

                    collections["Interfaces"].Clear();
                    collections["Messages"].Clear();

                    foreach (Guid g in changes.Added)
                    {
                        ConfigModel model = _configMonitor.DevCfgModel.ConfigModels[g];

                        if (model is ComInterfaceModel)
                            collections["Interfaces"].Add(model);
                        else if (model is MessageDefinitionModel && model.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel is ComInterfaceModel)
                            collections["Messages"].Add(model);
                        else if (!(model is DataFieldDefinitionModel) && !(model is SensorInterfaceModel) && !(model is MessageDefinitionModel) && !(model is PhysicalDeviceModel))
                            throw new ConfigurationImportException("Unable to determine type of added config model!");
                    }

                    foreach (ConfigModel model in collections["Interfaces"])
                    {
                        _logger.Trace("Adding new COM Interface: " + model.Name);
                        addOrUpdateComInterface(model as ComInterfaceModel);

                        // get the message definition models from the new COM interface and remove them from the Messages collection
                        foreach (MessageDefinitionModel msg in (model as SensorInterfaceModel).MessageDefinitions)
                        {
                            collections["Messages"].Remove(msg);
                        }
                    }

                    foreach (var model in collections["Messages"])
                    {
                        _logger.Trace("Handling new message: " + model.Name);

                        var existingSerialPort = model.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel as SensorInterfaceModel;
                        ConfigModel existing;

                        if (ConfigModels.TryGetValue(existingSerialPort.ID, out existing))
                        {
                            addOrUpdateComInterface(existingSerialPort as ComInterfaceModel);
                        }
                        else
                            _logger.Error($"Error finding matching COM Interface by id ({model.ID}) during sensor detector update of newly published sensor configuration!");
                    }

                    collections["Interfaces"].Clear();
                    collections["Messages"].Clear();

                    foreach (Guid g in changes.Deleted)
                    {
                        ConfigModel model;

                        // Deleted IDs are looked up in this detector's own ConfigModels, because
                        // the device model may no longer contain the removed items.
                        if (ConfigModels.TryGetValue(g, out model))
                        {
                            if (model is ComInterfaceModel)
                                collections["Interfaces"].Add(model);
                            else if (model is MessageDefinitionModel && model.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel is ComInterfaceModel)
                                collections["Messages"].Add(model);
                            else if (!(model is DataFieldDefinitionModel) && !(model is SensorInterfaceModel) && !(model is MessageDefinitionModel) && !(model is PhysicalDeviceModel))
                                throw new ConfigurationImportException("Unable to determine type of deleted config model!");
                        }
                    }

                    foreach (ConfigModel model in collections["Interfaces"])
                    {
                        _logger.Trace("Handling deletion of interface: " + model.Name);

                        deleteComInterface(model as ComInterfaceModel);

                        // get the message definition models from the deleted COM interface and delete them from the Messages collection
                        foreach (MessageDefinitionModel msg in (model as SensorInterfaceModel).MessageDefinitions)
                        {
                            collections["Messages"].Remove(msg);
                        }
                    }

                    foreach (var delMsg in collections["Messages"])
                    {
                        _logger.Trace("Handling deletion of message: " + delMsg.Name);
                        /* right now, piece by piece ConfigModel children are not stored in the Client.ConfigModels hash.
                         * Until that happens, we need to be conscious of how we delete ConfigModel objects
                         */
                        deleteChildMD(delMsg as MessageDefinitionModel);

                        var delParent = delMsg.Relationships.First(rm => rm.Type == RelationshipType.OwnedBy).RelatedConfigModel as SensorInterfaceModel;
                        // If the parent has no matching IsChildOf relationship, First throws and
                        // the remaining deletions in this batch are skipped.
                        var delParentChildRelationship = delParent.Relationships.Where(r => r.Type == RelationshipType.Owner).Where(r => r.RelatedConfigModel.ID == delMsg.ID).First();
                        //remove relationship from owner
                        delParent.Relationships.Remove(delParentChildRelationship);
                    }

                    _logger.Info("SerialPortSensorDetector has completed ingestion of configuration changes.");
                }
            }
            catch (Exception ex)
            {
                // Any failure ends processing partway through, so changes made before the failure
                // stay in place and later ones are not applied.
                _logger.Error(ex, "Error handling new configuration from CFE.");
                return;
            }
        }

        //processes the newly added/modified COM Interface and its contained Message Definitions by adding/updating the detector's Interfaces and ConfigModels properties
        private void addOrUpdateComInterface(ComInterfaceModel newComInterface)
        {
            // we first determine if the port was assigned a different COM interface or was assigned the same one during the update
            // get the ServerSerialPort representing the port that newComInterface is now (or still) supposed to be assigned to
            var assignedPort = _serverPorts.FirstOrDefault(p => p.Name == ("COM" + newComInterface.ComPort.ToString()));

            // get the existing port (if there is one) whose enabled sensor interface possibly no longer matches the newComInterface (or possibly still does)
            var previousPort = _serverPorts.FirstOrDefault(p => p.EnabledSensorInterface != null && p.EnabledSensorInterface.ID == newComInterface.ID);

            if (assignedPort != null)
            {
                // if the interface was previously assigned to a different port, we assign it to nothing on the port
                if (previousPort != null && !previousPort.Equals(assignedPort))
                {
                    _logger.Info($"Added or modified COM Interface {newComInterface.ID} has changed ports from {previousPort.Name} to {assignedPort.Name}.  Dropping from the previous port.");
                    setEnabledSensorInterface(previousPort, null);
                }

                // update the server port W/ the new COM interface
                _logger.Info($"Updating COM Interface {newComInterface.ID} on {assignedPort.Name}.");

                // use this method to determine if the interface is enabled and if so it sets it as the port's EnabledSensorInterface
                setEnabledSensorInterface(assignedPort, newComInterface);
            }
            else
            {
                if (previousPort == null)
                {
                    _logger.Warn("New or modified COM Interface {0} is assigned to a port ({1}) that does not exist on the server.", newComInterface.ID, ("COM" + newComInterface.ComPort.ToString()));
                }
                else
                {
                    _logger.Warn("Modified COM Interface {0} was assigned to {1} but has been changed to a port ({2}) that does not exist on the server.  Removing the interface from {3}.",
                        newComInterface.ID, previousPort.Name, ("COM" + newComInterface.ComPort.ToString()), previousPort.Name);

                    // remove the enabled sensor interface from the port
                    setEnabledSensorInterface(previousPort, null);
                }
            }

            addOrUpdateChildMD(newComInterface);

            _logger.Trace("Adding or updating COM Interface {0} ({1}) in detector's ConfigModels collection.", newComInterface.Name, newComInterface.ID);
            // The interface is written to ConfigModels even when its port does not exist on this
            // machine.
            ConfigModels.AddOrUpdate(newComInterface.ID, newComInterface, (key, oldValue) => newComInterface);
        }

        //for each message that the COM Interface has, add or update the message in the detector's ConfigModels
        private void addOrUpdateChildMD(ComInterfaceModel newComInterface)
        {
            if (newComInterface.MessageDefinitions != null)
            {
                foreach (MessageDefinitionModel md in newComInterface.MessageDefinitions)
                {
                   _logger.Trace("For COM Interface {0} ({1}) -- adding or updating Message Definition {2} ({3}) in detector's ConfigModels collection.", newComInterface.Name, newComInterface.ID, md.Name, md.ID);
                   ConfigModels.AddOrUpdate(md.ID, md, (key, oldValue) => md);
                }
            }
        }

        //processes a deleted COM Interface and its contained Message Definitions by removing their references in the detector's collections
        private void deleteComInterface(ComInterfaceModel comInterface)
        {
            var oldEnabledPort = _serverPorts.FirstOrDefault(p => p.EnabledSensorInterface != null && p.EnabledSensorInterface.ID == comInterface.ID);

            // if there is a server port that has the interface is its EnabledSensorInterface property, remove it
            if (oldEnabledPort != null)
            {
                _logger.Info("Deleting COM Interface {0}, dropping from {1}.", comInterface.ID, oldEnabledPort.Name);

                setEnabledSensorInterface(oldEnabledPort, null);
            }

            deleteChildMD(comInterface);

            _logger.Trace("Deleting COM Interface {0} ({1}) from detector's ConfigModels collection.", comInterface.Name, comInterface.ID);
            ConfigModel delVal;
            bool removed = ConfigModels.TryRemove(comInterface.ID, out delVal);
            if (!removed)
            {
                _logger.Error("Attempt to remove COM Interface with ID {0} failed.  Interface not found!", comInterface.ID);
            }
        }

        //deletes the comInterface's message definitions from the detector's ConfigModels
        private void deleteChildMD(ComInterfaceModel comInterface)
        {
            if (comInterface.MessageDefinitions != null)
            {
                foreach (MessageDefinitionModel md in comInterface.MessageDefinitions)
                {
                    deleteChildMD(md);
                }
            }
        }

        // for a child message definition, delete it from the ConfigModels collection and
        // ...log an error if it is not found
        private void deleteChildMD(MessageDefinitionModel messageDef)
        {
            _logger.Trace("Deleting Message Definition {0} ({1}) from detector's ConfigModels collection.", messageDef.Name, messageDef.ID);
            ConfigModel delVal;
            bool removed = ConfigModels.TryRemove(messageDef.ID, out delVal);
            if (!removed)
            {
                _logger.Error("Attempt to remove Message Definition with ID {0} failed.  Message Definition not found!", messageDef.ID);
            }
        }

        //used to set a valid enabled COM Interface on a server serial port, or to assign the port to no com interface when comInterface == null
        private void setEnabledSensorInterface(ServerSerialPort port, ComInterfaceModel comInterface)
        {
            if (comInterface == null)
            {
                makeChanges(port, null);
            }
            else
            {
                //ensure that the interface is assigned to the correct port
                if (port.Name != ("COM" + comInterface.ComPort.ToString()))
                {
                    var message = $"The COM Interface's port does not match the port to which it is to be assigned. COM Interface: {comInterface.Name} ({comInterface.ID})";
                    throw new ArgumentException(message);
                }

                // only set the EnabledSensorInterface property on the port when either 1) the comInterface is enabled, or
                // 2) the COM interface is disabled and no other com interface is enabled on the port

                // don't set anything if this is the case -- although it is odd that at this point the port contains an enabled interface where this comInterface is not enabled
                if (comInterface.IsEnabled == false && port.EnabledSensorInterface != null && !port.EnabledSensorInterface.ID.Equals(comInterface.ID))
                {
                    _logger.Trace($"The COM Interface {comInterface.ID} on {port.Name} is not enabled and there is an enabled interface on the port.  The EnabledSensorInterface property will not be changed on the port.");
                }
                else
                {
                    ComInterfaceModel newEnabledInterface = null;

                    // if the interface is enabled, set it -- otherwise set null for the port's enabled interface
                    if (comInterface.IsEnabled == true)
                    {
                        newEnabledInterface = comInterface;
                    }
                    else
                    {
                        _logger.Trace($"The COM Interface {comInterface.ID} on {port.Name} is not enabled, so the EnabledSensorInterface property on {port.Name} will be set to null.");
                        newEnabledInterface = null;
                    }

                    makeChanges(port, newEnabledInterface);
                }
            }
        }

        /// <summary>
        /// Setting an interface stops detection on the port, which also sends an aborted
        /// notification if anything was running. Clearing it keeps a running listener going but
        /// removes the interface from it.
        /// </summary>
        private void makeChanges(ServerSerialPort port, ComInterfaceModel comInterface)
        {
            _logger.Info(comInterface == null ? "Setting " + port.Name + "'s EnabledSensorInterface to null as requested." : "Setting " + port.Name + "'s EnabledSensorInterface to COM Interface " + comInterface.ID + " as requested.");

            if (comInterface == null)
            {
                //be sure to reset ServerSerialPort baud rates if ACQ has left them stale
                if (port.IsLockedByAcq)
                {
                    setBaudRatesForServerSerialPort(port);
                }

                port.EnabledSensorInterface = null;
            }
            else
            {
                port.EnabledSensorInterface = comInterface;
            }

            // there is some asymetry on this next bit because StopDetectionOnInterface() triggers the notifyDetectionCompleteAsync() event
            if (comInterface != null)
            {
                StopDetectionOnInterface(port.Name);
            }
            else
            {
                if (_activeListeners.ContainsKey(port))
                {
                    SerialPortListener activeListener = _activeListeners[port];
                    activeListener?.SetEnabledSensorInterface(comInterface);
                }
            }
        }

        //asynchronously performs auto-detect on a port -- used in single port auto-detection
        private async Task runSinglePortDetectionAsync(ServerSerialPort comPort, bool commonSettingsOnly)
        {
            if (comPort.IsLockedByAcq)
            {
                _logger.Error(comPort.Name + " is locked by ACQ for data acquisition.  Auto-detection listener task cannot be started on the port.");
                return;
            }

            // set the port as detecting so that it doesn't get tested on other listeners
            comPort.SetIsDetectingOn();

            //start the listen task;
            var listenResults = await listenTaskAsync(comPort, commonSettingsOnly);

            // record found messages
            _logger.Trace($"Single port detection on {comPort.Name} found {listenResults.Count} messages.  Handling found messages");

            // handle found messages when done so that their IDs can be sent back through the configHub
            await handleMessageInterfaceMessagesAsync(listenResults);

            // remove port from active listeners & set detecting to false to allow listening on other settings
            _activeListeners.TryRemove(comPort, out SerialPortListener rt);
            comPort.SetIsDetectingOff();

            // notify consumers detection is complete
            DetectionCompleteReason reason = DetectionCompleteReason.MessagesFound;

            // An empty result is reported with a different reason depending on whether only the
            // common settings were tried or all of them.
            if (listenResults.Count == 0)
                reason = commonSettingsOnly ? DetectionCompleteReason.CommonSettingsExhausted : DetectionCompleteReason.AllSettingsExhausted;

                await notifyDetectionCompleteAsync(comPort.Name, reason);
        }

        //performs the substantial work of finding active port and listening on them
        protected override async Task runDetectionAsync(bool commonSettingsOnly)
        {
            try
            {
                IsDetecting = true;
                _stopDetection = false;

                //first determine what ports have activity on them
                _logger.Info("Starting sensor auto-detection process on the server's available serial ports.");
                var activePorts = await getActivePortsAsync();

                //if we are supposed to stop we should exit
                if (_stopDetection)
                {
                    _logger.Info("In sensor auto-detection process, requested to stop detection.");
                    return;
                }

                _logger.Info($"In sensor auto-detection process, {activePorts.Count} ports found with active data.");

                if (activePorts.Count > 0)
                {
                    //listen on the active serial ports for new messages
                    await listenOnActivePortsAsync(activePorts, commonSettingsOnly);
                }

                _logger.Info($"Sensor auto-detection process on {activePorts.Count} ports has completed.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error was encountered while auto-detecting sensors on the server's serial ports.");
            }
            finally
            {
                _stopDetection = false;
                IsDetecting = false;
            }

            return;
        }

        //finds the ports that have data flowing on them -- since there doesn't seem to be a way
        //...to get a stream from the OS, each port is opened and a listening task is started for X seconds (currently 3 seconds exclusively
        //...for active data detection).
        //...If nothing is received in X seconds, the tast is removed and the port is closed.  This repeats for all available ports and is parallelized.
        private async Task<HashSet<ServerSerialPort>> getActivePortsAsync()
        {
            HashSet<ServerSerialPort> activePorts = new HashSet<ServerSerialPort>();

            try
            {
                var testTaskIdToPort = new Dictionary<int, ServerSerialPort>();
                List<ServerSerialPort> serverPortsList = _serverPorts.ToList();
                List<Task> tasks = new List<Task>();

                _logger.Info($"Checking for serial ports with active data among {serverPortsList.Count} ports");

                for (int i = 0; i < serverPortsList.Count; i++)
                {
                    var port = serverPortsList[i];

                    // get the ignored ports for this round of testing for active ports
                    var ignoredPorts = _detectedMessageRep.GetIgnoredComPorts();

                    // if the port is ignored, move along.  If the port has an active listener, which would have been started prior
                    // to the port being ignored, shut down the listener
                    if (ignoredPorts.Select(ip => ip.ComPort).Contains(port.ComPortNo))
                    {
                        if (_activeListeners.ContainsKey(port))
                        {
                            _logger.Trace("In getActivePorts port " + port.Name + " found to be detecting but is listed as being ignored.  Shutting down listener on the port.");
                            StopDetectionOnInterface(port.Name);
                        }

                        continue;
                    }

                    // if the port is already detecting or is locked by in use by ACQ, don't test it (move along)
                    if (port.IsDetecting == true || port.IsLockedByAcq == true || _activeTesters.ContainsKey(port))
                    {
                        _logger.Trace($"No testing will be performed on port {port.Name}:  IsDetecting {port.IsDetecting}, IsLockedByAcq {port.IsLockedByAcq}, Active Testing Underway {_activeTesters.ContainsKey(port)}");
                        continue;
                    }

                    //before we create a new task to test the port, see if we need to exit
                    if (exitActivePortDetection())
                        return activePorts;

                    _logger.Info("Testing port {0} for data.", port.Name);

                    var task = Task.Run(async () =>
                    {
                        IInterfaceDataSink<ByteBuffer> dataSink = IoCContainer.Resolve<IInterfaceDataSink<ByteBuffer>>();
                        using (SerialPortTester tester = new SerialPortTester(port, dataSink))
                        {
                            _logger.Trace("Adding SerialPortTester on " + port.Name + " to the collection of active testers.");
                            // If a tester for this port is already registered, TryAdd fails and
                            // this task ends without testing and without sending a notification.
                            if (_activeTesters.TryAdd(port, tester))
                            {
                                try
                                {
                                    tester.ListenOnSettingsStarted += onListenOnSettingsStarted;

                                    _logger.Debug("Starting SerialPortTester testing for data on " + port.Name);
                                    var result = await tester.TestForData();
                                    _logger.Debug($"SerialPortTester testing for data complete on {port.Name}.  Results:  {result}");

                                    if (result == PortTestResult.DataFound)
                                    {
                                        //if tester returns data, add to the active ports collection and let it continue to do its thing
                                        _logger.Info(port.Name + " found to have active data.  Adding to the list of active ports for listening.");
                                        lock (activePorts) activePorts.Add(port);
                                    }
                                    else
                                    {
                                        //if tester returns no data, add the port status to the database and let it finish -- no listening needed
                                        await notifyDetectionCompleteAsync(port.Name, DetectionCompleteReason.TestFoundNoData);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "SerialPortTester testing for data on " + port.Name + " experienced an error.");
                                }
                                finally
                                {
                                    if (tester != null)
                                        tester.ListenOnSettingsStarted -= onListenOnSettingsStarted;

                                }

                                _logger.Trace("Removing SerialPortTester on " + port.Name + " from the collection of active testers.");
                                _activeTesters.TryRemove(port, out SerialPortTester t);
                            }
                        }
                    });

                    _logger.Debug($"Test task id {task.Id} started on {port.Name}.  Adding to the task collection.");
                    tasks.Add(task);
                    testTaskIdToPort.Add(task.Id, port);

                    // start a new task for each port and run 3 second listening sessions per port.  This has to be
                    // done because the OS/device doesn't seem to ever do a full handoff of open of port to another app.
                    await Task.Delay(_portTaskDelay);
                }

                //if we are supposed to stop we should exit
                if (exitActivePortDetection())
                    return activePorts;

                // this 'await' is necessary to ensure that the delayed testing task time is done for each port
                await Task.WhenAll(tasks);
                _logger.Trace("Active serial port testing cycle complete.");
            }
            catch (OperationCanceledException cex)
            {
                _logger.Info(cex, "Testing for active ports canceled.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error was encountered while testing for active serial ports.");
            }

            return activePorts;
        }

        //determines if the detector should stop the active port detection process
        private bool exitActivePortDetection()
        {
            if (_stopDetection == true)
            {
                _logger.Info("Active port detection process requested to stop.");
                return true;
            }
            else
                return false;
        }

        //this method listens for messages on all active ports
        private async Task listenOnActivePortsAsync(HashSet<ServerSerialPort> activePorts, bool commonSettingsOnly)
        {
            _logger.Info("Active serial port listening cycle started.");

            _activePortListeningTasks = new List<Task<List<MessageInterfaceMessage>>>();
            _taskIdToPort = new Dictionary<int, ServerSerialPort>();

            // for each port found to be active
            foreach (ServerSerialPort port in activePorts)
            {
                // start an asynchronous listener task, resulting in a group of listeners on each port
                startNewListenerTaskAsync(port, commonSettingsOnly);

                // force the listeners start at least this many miliseconds apart
                await Task.Delay(_portTaskDelay);
            }

            // perform parallel looping on listeners until all are done or an exit is requested
            while (_stopDetection == false && _activePortListeningTasks.Count > 0)
            {
                Task<List<MessageInterfaceMessage>> completedTask = null;
                try
                {
                    // take the first task to complete and grab the port for which it completed
                    completedTask = await Task.WhenAny(_activePortListeningTasks);
                    // The port is found by task ID, because Task.WhenAny returns only the task
                    // itself.
                    ServerSerialPort taskPort = _taskIdToPort[completedTask.Id];

                    // grab the results of the task out
                    List<MessageInterfaceMessage> foundMessages = await completedTask;

                    // if we have reason to stop, exit here
                    if (_stopDetection == true || _activePortListeningTasks.Count == 0)
                    {
                        if (_activePortListeningTasks.Count == 0)
                            _logger.Info("Active listening task count has dropped to 0.");

                        break;
                    }

                    if (completedTask.Status != TaskStatus.RanToCompletion)
                    {
                        _logger.Error("Auto-detection task {0} on {1} did not run to completion.  Task status: {2}", completedTask.Id, taskPort, completedTask.Status);
                    }

                    // handle found messages
                    await handleMessageInterfaceMessagesAsync(foundMessages);

                    // remove active listener
                    _logger.Info("{0} messages found on {1}.  Removing {2} from active listeners.", foundMessages.Count, taskPort.Name, taskPort.Name);
                    lock (_locker)
                    {
                        _activePortListeningTasks.Remove(completedTask);
                        _taskIdToPort.Remove(completedTask.Id);

                        bool success = _activeListeners.TryRemove(taskPort, out SerialPortListener rt);
                        if (!success)
                            _logger.Error("Unable to remove " + taskPort.Name + " from the collection of active listeners!");
                    }

                    // do a bit of local cleanup
                    _logger.Trace("{0} task completed, Status:  {1}", taskPort.Name, completedTask.Status);
                    taskPort.SetIsDetectingOff();

                    // send messages to clients
                    DetectionCompleteReason reason = DetectionCompleteReason.MessagesFound;

                    if (foundMessages.Count == 0)
                        reason = commonSettingsOnly ? DetectionCompleteReason.CommonSettingsExhausted : DetectionCompleteReason.AllSettingsExhausted;

                        await notifyDetectionCompleteAsync(taskPort.Name, reason);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error encountered during serial port sensor auto-detection.");
                    if (completedTask != null)
                    {
                        lock (_locker)
                        {
                            _activePortListeningTasks.Remove(completedTask);
                            _taskIdToPort.Remove(completedTask.Id);
                        }
                    }
                }
            }

            _logger.Info("Active serial port listening cycle complete.");
        }

        //called to start a new listener asynchronous task and send notifications
        private void startNewListenerTaskAsync(ServerSerialPort port, bool commonSettingsOnly)
        {
            lock (_locker)
            {
                // An ACQ-locked port gets no task, so it never appears in _taskIdToPort and is
                // never marked as detecting.
                if (port.IsLockedByAcq == true)
                {
                    _logger.Error(port.Name + " is locked by ACQ for data acquisition.  Auto-detection listener task cannot be started on the port.");
                    return;
                }
            }

            // set the port as detecting so that it doesn't get tested on other listeners
            port.SetIsDetectingOn();

            _logger.Info("Starting and registering a new listening task on " + port.Name + ".");
            Task<List<MessageInterfaceMessage>> t = Task.Run(async () =>
            {
                return await listenTaskAsync(port, commonSettingsOnly);
            });

            _activePortListeningTasks.Add(t);
            _taskIdToPort.Add(t.Id, port);
        }

        // listener task sends back a collection of messages found on the port after the settings have been executed
        // "commonSettingsOnly" means that only 1200, 2400, 3600, 7200, and 9600 BPS will be tested.
        private async Task<List<MessageInterfaceMessage>> listenTaskAsync(ServerSerialPort port, bool commonSettingsOnly)
        {
            List<MessageInterfaceMessage> messages = new List<MessageInterfaceMessage>();
            IInterfaceDataSink<ByteBuffer> dataSink = IoCContainer.Resolve<IInterfaceDataSink<ByteBuffer>>();
            using (SerialPortListener listener = new SerialPortListener(port, dataSink))
            {
                // check if there is already an active listener on the port or if the port same port has already been added to the collection of active listeners
                if ((_activeListeners.ContainsKey(port)))
                {
                    _logger.Info("Can't add {0} to active listeners because there is already an active listener on the port.", port.Name);
                    return messages;
                }

                // if the port is locked by ACQ, skip the port
                if (port.IsLockedByAcq)
                {
                    _logger.Info("Can't add {0} to active listeners because the port is locked by ACQ", port.Name);
                    return messages;
                }

                // try to add the listener to the collection -- return if the port has been locked
                try
                {
                    // The listener still runs when TryAdd fails; only the log records the result.
                    bool added = _activeListeners.TryAdd(port, listener);

                    _logger.Info($"Added {port.Name} to active listeners.  TryAdd result {added}.  CommonSettingsOnly {commonSettingsOnly}.  There are now {_activeListeners.Count} active listeners.");

                    listener.ListenOnSettingsStarted += onListenOnSettingsStarted;
                    await listener.ListenAsync(commonSettingsOnly);
                    messages = listener.DetectedMessages;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error encountered listening on " + port.Name);
                }
                finally
                {
                    if (listener != null)
                        listener.ListenOnSettingsStarted -= onListenOnSettingsStarted;
                }
            }

            _logger.Info($"SerialPortSensorDetector listenTaskAsync complete on {port.Name} (commonSettingsOnly: {commonSettingsOnly}).  {messages.Count} messages detected.");

            return messages;
        }

        // create collection of DetectedMessage objects from the MessageInterfaceMessages and add/update them in the database
        // this conversion is hard-wired to the assumption that SerialPortListener and ServerSerialPort are being used.
        protected override async Task handleMessageInterfaceMessagesAsync(List<MessageInterfaceMessage> messages)
        {
            List<DetectedMessage> dms = new List<DetectedMessage>();

            foreach (MessageInterfaceMessage mim in messages)
            {
                var detectedMessg = new DetectedMessage(mim.Message.Message);
                var serialPortSettings = (SerialPortSettings)mim.InterfaceSettings;
                var referenceModel = ReferenceModel.Instance;

                //IMPORTANT -- DetectedMessage contains a Message class (CALLAREL.AutoDetectModel.Message) that is separate from Message
                detectedMessg.SentenceLabel = mim.Message.SentenceLabel;
                detectedMessg.InsertTimestamp = DateTime.UtcNow;
                detectedMessg.ComPort = Int32.Parse(mim.MessageInterface.Name.Substring(3));
                detectedMessg.BaudRate = serialPortSettings.BaudRate;
                detectedMessg.Parity = referenceModel.Parities[GetDatabaseParityIdFromEnum(serialPortSettings.ParityValue)];
                detectedMessg.DataBits = (int)serialPortSettings.DataBits;
                detectedMessg.StopBits = referenceModel.StopBits[GetDatabaseStopBitsIdFromEnum(serialPortSettings.StopBitsValue)];
                detectedMessg.FlowControl = referenceModel.FlowControls[GetDatabaseFlowControlIdFromEnum(serialPortSettings.FlowControl)];
                detectedMessg.ComInterface = mim.MessageInterface.EnabledSensorInterface as ComInterfaceModel;

                dms.Add(detectedMessg);
            }

            await addMessagesAndNotifyAsync(dms);
        }

        // receives notification from consumer methods and sends notification to config on OnListenOnSettingsStarted
        private void onListenOnSettingsStarted(object sender, ListenEventArgs e)
        {
            _detectedMessageRep.AddUpdateAutoDetectionStatus(e);

            _logger.Trace($"Invoking ListenOnSettingsStarted for {e?.ComPort} settings index {e?.ComPortSettings?.ExecutionIndex}");
            ((DataClient)base._configProvider).Connect().ContinueWith(async task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), $"There was an error Invoking ListenOnSettingsStarted for {e?.ComPort} settings index {e?.ComPortSettings?.ExecutionIndex}");
                    return;
                }
                _logger.Trace("Connected to Config Hub and calling ListenOnSettingsStarted");
                await base._configProvider.InvokeListenOnSettingsStarted(e);
            });
        }

        // receives notification from consumer methods and sends notification to config on OnDetectionComplete
        private async Task notifyDetectionCompleteAsync(string comPort, DetectionCompleteReason reason)
        {
            _detectedMessageRep.SetPortDetectionComplete(comPort, reason);

            _logger.Trace("Invoking OnDetectionComplete for " + comPort);
            // This awaits only the ContinueWith wrapper, so the hub call itself can finish after
            // this method returns, and errors from the hub call are not observed here.
            await ((DataClient)_configProvider).Connect().ContinueWith(async task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error Invoking OnDetectionComplete for " + comPort);
                    return;
                }
                _logger.Trace("Connected to Config Hub and calling OnDetectionComplete");
                await base._configProvider.InvokeOnDetectionComplete(comPort, reason);
            });
        }

        // called when the cleanup timer elapses in order to delete expired messages and delete expired ignored ports
        // see SerialPortSensorDetector.ExpiredCleanupTimeout
        private void expiredCleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("Expired ignored cleanup timer elapsed -- deleting expired ignored COM Ports and Messages");

            _detectedMessageRep.DeleteExpiredIgnoredComPorts();
            _detectedMessageRep.DeleteExpiredIgnoredMessages();
        }

        #region Static Methods for Conversion
        //Note:  There is confusion with stop bits because database has "1.0" value but code refers to "One"
        //       Also, code has value "None" which may not be allowed in the database (answered:  no it's not)
        internal static System.IO.Ports.StopBits GetStopBitsFromDatabaseValue(string stopBitsName)
        {
            switch (stopBitsName)
            {
                // The database stores stop bits as "1", "2" or "1.5"; anything else is logged and
                // mapped to One.
                case "1":
                    return System.IO.Ports.StopBits.One;
                case "2":
                    return System.IO.Ports.StopBits.Two;
                case "1.5":
                    return System.IO.Ports.StopBits.OnePointFive;
                default:
                    _logger.Error(new System.ArgumentOutOfRangeException("The value " + stopBitsName + " is not valid as a StopBits value.  Using 'One' instead."));
                    return System.IO.Ports.StopBits.One;
            }
        }

        internal static System.IO.Ports.Parity GetParityFromDatabaseValue(string parityName)
        {
            // Enum.Parse is case-sensitive here and throws on any name that is not a Parity
            // member; there is no fallback like the other converters have.
            return (Parity)(Enum.Parse(typeof(Parity), parityName));
        }

        internal static System.IO.Ports.Handshake GetFlowControlFromDatabaseValue(string flowControlName)
        {
            switch (flowControlName)
            {
                case "None":
                    return System.IO.Ports.Handshake.None;
                case "Request-to-Send (RTS)":
                    return System.IO.Ports.Handshake.RequestToSend;
                case "XON/XOFF":
                    return System.IO.Ports.Handshake.XOnXOff;
                case "RTS and XON/XOFF":
                    return System.IO.Ports.Handshake.RequestToSendXOnXOff;
                default:
                    _logger.Error(new System.ArgumentOutOfRangeException("The value " + flowControlName + " is not valid as a Flow Control (Handshake) value.  Using 'None' instead."));
                    return System.IO.Ports.Handshake.None;
            }
        }

        /// <summary>
        /// Database stop-bit IDs: One gives 1, Two gives 2, OnePointFive gives 3; None and unknown
        /// values are logged and mapped to 1.
        /// </summary>
        internal static byte GetDatabaseStopBitsIdFromEnum(System.IO.Ports.StopBits value)
        {
            switch (value)
            {
                case System.IO.Ports.StopBits.One:
                    return 1;
                case System.IO.Ports.StopBits.Two:
                    return 2;
                case System.IO.Ports.StopBits.OnePointFive:
                    return 3;
                default:
                    _logger.Error(new System.ArgumentOutOfRangeException("The value " + value.ToString() + " is not valid as a StopBits value.  Using 'One' instead."));
                    return 1;
            }
        }

        /// <summary>
        /// Database parity IDs do not follow the enum order: Odd gives 1, Even 2, None 3, Mark 4,
        /// Space 5.
        /// </summary>
        internal static int GetDatabaseParityIdFromEnum(System.IO.Ports.Parity value)
        {
            switch (value)
            {
                case System.IO.Ports.Parity.None:
                    return 3;
                case System.IO.Ports.Parity.Even:
                    return 2;
                case System.IO.Ports.Parity.Odd:
                    return 1;
                case System.IO.Ports.Parity.Mark:
                    return 4;
                case System.IO.Ports.Parity.Space:
                    return 5;
                default:
                    _logger.Error(new System.ArgumentOutOfRangeException("The value " + value.ToString() + " is not valid as a Parity value.  Using 'None' instead."));
                    return 3;
            }
        }

        internal static int GetDatabaseFlowControlIdFromEnum(System.IO.Ports.Handshake value)
        {
            switch (value)
            {
                case System.IO.Ports.Handshake.None:
                    return 1;
                case System.IO.Ports.Handshake.RequestToSend:
                    return 2;
                case System.IO.Ports.Handshake.XOnXOff:
                    return 3;
                case System.IO.Ports.Handshake.RequestToSendXOnXOff:
                    return 4;
                default:
                    _logger.Error(new System.ArgumentOutOfRangeException("The value " + value.ToString() + " is not valid as a Flow Control (Handshake) value.  Using 'None' instead."));
                    return 1;
            }
        }
        #endregion Static Methods for Conversion

        public override void Dispose()
        {
            // Listeners are disposed but not stopped first, and testers are not handled here; the
            // timer is stopped but not disposed.
            foreach (var listener in _activeListeners.Values)
            {
                listener.Dispose();
            }

            if (_expiredPortAndMsgCleanupTimer != null)
            {
                try
                {
                    _expiredPortAndMsgCleanupTimer.Elapsed -= expiredCleanupTimer_Elapsed;
                    _expiredPortAndMsgCleanupTimer.Stop();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of expired ignored cleanup timer.");
                }
                finally
                {
                    _expiredPortAndMsgCleanupTimer = null;
                }
            }

            base.Dispose();
        }

        #endregion Private and Protected Methods
    }

}
