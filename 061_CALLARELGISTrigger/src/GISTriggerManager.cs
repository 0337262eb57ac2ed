/*
 * Keeps a set of GIS trigger monitors and feeds them the position and speed-over-ground
 * observations received from the data hub. The constructor opens three hub connections (data, data
 * dissemination and event), starts the configuration monitor, builds monitors for the active
 * trigger definitions in the repository, and then blocks until all three connection attempts have
 * finished. Start and stop messages from the data dissemination hub add, replace or remove
 * monitors in _activeTriggers, which is locked for every read and write. Observations reach the
 * monitors only between StartMonitoring and StopMonitoring. Dispose unhooks the events and
 * releases each connection on its own.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.GISTriggerModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TriggerActionModel;
using CALLAREL.TriggerActions;
using CALLAREL.TriggerActionRepositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// Owns the hub connections and the trigger list, so it must be disposed to release the
    /// connections.
    /// </summary>
    public class GISTriggerManager : IDisposable
    {
        private GISDataManager _gisDataManager;
        /// <summary>
        /// Monitors that receive position and speed updates; the list is also its own lock object.
        /// </summary>
        private List<GISTriggerMonitor> _activeTriggers;
        private CALLAREL.Data.IRepository<GISTriggerDefinition, callarelEntities> _gisTriggerRepository;
        private DataDisseminationProvider _ddProvider;
        private EventProvider _eventProvider;
        private ICallarelFileRepository _fileRepository;
        private MarkCruiseLegActionRepository _markCruiseLegActionRepository;
        private IDataManager _dataManager;
        private IReferenceDataSources _refDataSources;
        private ConfigMonitor _configMonitor;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private IServiceNoAuth _serviceNoAuth;
        /// <summary>
        /// Starts false, so nothing reaches the monitors until StartMonitoring is called.
        /// </summary>
        private bool _isMonitoring = false;

        public GISTriggerManager(IUnityContainer container, Data.IRepository<GISTriggerDefinition, callarelEntities> gisTriggerRepository, ICallarelFileRepository fileRepository,
           Data.IRepository<MarkCruiseLegAction, callarelEntities> markCruiseLegActionRepository, IDataManager dataManager, IReferenceDataSources refDataSources,
           ConfigMonitor configMonitor, IServiceNoAuth serviceNoAuth)
        {
            _logger.Debug("Instantiating GISTriggerManager");
            _gisTriggerRepository = gisTriggerRepository;
            _fileRepository = fileRepository;
            // The cast requires the injected repository to be a MarkCruiseLegActionRepository; any
            // other implementation throws InvalidCastException here.
            _markCruiseLegActionRepository = (MarkCruiseLegActionRepository)markCruiseLegActionRepository;
            _dataManager = dataManager;
            _refDataSources = refDataSources;
            _configMonitor = configMonitor;

            // Connect to the data hub so we can receive gps and SOG messages
            _gisDataManager = new GISDataManager(_dataManager, _refDataSources, "GISTrigger.GISTriggerManager", ConfigurationManager.AppSettings["GISTrigger.HubBaseUrl"]);
            // The continuation handles a fault by logging it, so waiting on this task later does
            // not throw when the connection fails.
            Task connectToDataHubTask = _gisDataManager.Connect().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection for sending GeographicPointObservations to the DataHub for distribution.");
                }
                else
                {
                    _logger.Debug("Connected to SignalR hub for sending GeographicPointObservations to the DataHub for distribution.");
                }
            });

            // Until StartMonitoring sets _isMonitoring, these handlers return at once.
            _gisDataManager.GeographicPointObservationMade += onGeographicPointObservationMade;
            _gisDataManager.SogObservationMade += onSogObservationMade;

            // Connect to Data Dissemination Hub so we know when tiggers are turned on and off
            _ddProvider = new DataDisseminationProvider("GISTrigger.GISTriggerManager", ConfigurationManager.AppSettings["GISTrigger.HubBaseUrl"], "DataDisseminationHub");
            Task connectToDataDisseminationHubTask = _ddProvider.Connect().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                }
                else
                {
                    _logger.Debug("Connected to Data Dissemination Hub");
                    // The start and stop handlers are attached only after a successful connect, so
                    // after a failed connect no trigger is enabled or disabled at runtime.
                    _ddProvider.StartGISTrigger += enableTrigger;
                    _ddProvider.StopGISTrigger += disableTrigger;
                }
            });

            _eventProvider = new EventProvider("GISTrigger.GISTriggerManager", ConfigurationManager.AppSettings["GISTrigger.HubBaseUrl"], "EventHub", false);

            Task connectToEventHubTask = _eventProvider.Connect().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Event Hub.");
                }
                else
                {
                    _logger.Debug("Connected to Event Hub");
                }
            });

            // Set up the configuration monitor to get updated configs from CALLAREL Config 
            _configMonitor.Start();
            // On each published configuration, the parser resolved from the container is told the
            // configuration changed and the reference data sources are refreshed.
            _configMonitor.OnConfigurationPublished += (s, e) =>
            {
                container.Resolve<IObservationParser>().ConfigurationChanged();
                _refDataSources.UpdateAfterPublish();
            };

            _serviceNoAuth = serviceNoAuth;

            // The list has to exist before initActiveTriggers locks on it.
            _activeTriggers = new List<GISTriggerMonitor>();
            initActiveTriggers();

            // Blocks construction until all three connection attempts complete; each continuation
            // logs its own fault, so a failed connection does not stop construction.
            Task.WaitAll(connectToDataHubTask, connectToDataDisseminationHubTask, connectToEventHubTask);
        }

        /// <summary>
        /// Turns on forwarding of observations to the monitors; the result is true in every case.
        /// </summary>
        public bool StartMonitoring()
        {
            _isMonitoring = true;
            return true;
        }

        public void StopMonitoring()
        {
            _isMonitoring = false;
        }

        /// <summary>
        /// Passes each combined position to every monitor while holding the lock, so an enable or
        /// disable call cannot change the list during the loop.
        /// </summary>
        private void onGeographicPointObservationMade(object sender, ObservationEventArgs e)
        {
            if (!_isMonitoring) return;
            lock (_activeTriggers)
            {
                foreach (GISTriggerMonitor t in _activeTriggers)
                {
                    t.SetCurrentPosition((GeographicPointObservation)e.Observation);
                }
            }
        }

        /// <summary>
        /// Same pattern for speed-over-ground; the cast expects a DoubleObservation.
        /// </summary>
        private void onSogObservationMade(object sender, ObservationEventArgs e)
        {
            if (!_isMonitoring) return;
            lock (_activeTriggers)
            {
                foreach (GISTriggerMonitor t in _activeTriggers)
                {
                    t.SetCurrentSog((DoubleObservation)e.Observation);
                }
            }
        }

        /// <summary>
        /// Builds monitors only for definitions whose IsActive is set; called once from the
        /// constructor.
        /// </summary>
        private void initActiveTriggers()
        {
            lock (_activeTriggers)
            {
                foreach (GISTriggerDefinition t in _gisTriggerRepository.SelectAll().Where(t => t.IsActive))
                {
                    // Set up a monitor for the trigger
                    GISTriggerMonitor monitor = new GISTriggerMonitor(t, _ddProvider, _eventProvider, _fileRepository, _markCruiseLegActionRepository, _serviceNoAuth);
                    _activeTriggers.Add(monitor);
                }
            }
        }

        /// <summary>
        /// Handles a start message; a monitor already present for the same ID is replaced rather
        /// than duplicated, so an edited trigger picks up its reloaded definition.
        /// </summary>
        private void enableTrigger(object sender, Guid triggerID)
        {
            try
            {
                lock (_activeTriggers)
                {
                    // See if the trigger is already in the list of active triggers.  This can 
                    // happen if the trigger has been edited while active (times start/end date).
                    GISTriggerMonitor oldMonitor = _activeTriggers.FirstOrDefault(m => m.TriggerDefinition.ID == triggerID);
                    // Removes only the first match; this method adds one monitor per ID, so at
                    // most one exists.
                    if (oldMonitor != null) _activeTriggers.Remove(oldMonitor);

                    // Set up a monitor for the trigger
                    GISTriggerMonitor monitor = new GISTriggerMonitor(_gisTriggerRepository.SelectById(triggerID), _ddProvider, _eventProvider, 
                        _fileRepository, _markCruiseLegActionRepository, _serviceNoAuth);
                    _activeTriggers.Add(monitor);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error starting new or modified GIS Trigger with id: {0}", triggerID);
            }
        }

        /// <summary>
        /// Handles a stop message; an ID with no active monitor is ignored.
        /// </summary>
        private void disableTrigger(object sender, Guid triggerID)
        {
            try
            {
                lock (_activeTriggers)
                {
                    // See if the trigger  is already active and is being monitored. Stop it if it's running
                    GISTriggerMonitor activeGisTrigger = _activeTriggers.FirstOrDefault(t => t.TriggerDefinition.ID == triggerID);
                    if (activeGisTrigger != null) _activeTriggers.Remove(activeGisTrigger);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error stopping GIS Trigger with id: {0}", triggerID);
            }
        }

        /// <summary>
        /// Each resource is released inside its own try/finally, so a failure in one does not skip
        /// the others, and nulling the fields makes a repeated Dispose pass over them.
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("Disposing of GISTriggerManager");
            if (_gisDataManager != null)
            {
                try
                {
                    _gisDataManager.GeographicPointObservationMade -= onGeographicPointObservationMade;
                    _gisDataManager.SogObservationMade -= onSogObservationMade;
                    _gisDataManager.Cancel();
                    _gisDataManager.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of GISDataManager.");
                }
                finally
                {
                    _gisDataManager = null;
                }
            }
            if (_ddProvider != null)
            {
                try
                {
                    // Removing the handlers does no harm when a failed connect meant they were
                    // never added.
                    _ddProvider.StartGISTrigger -= enableTrigger;
                    _ddProvider.StopGISTrigger -= disableTrigger;
                    _ddProvider.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of DataDisseminationProvider.");
                }
                finally
                {
                    _ddProvider = null;
                }
            }
            if (_eventProvider != null)
            {
                try
                {
                    _eventProvider.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of EventProvider.");
                }
                finally
                {
                    _eventProvider = null;
                }
            }
            _logger.Info("Disposed of GISTriggerManager");
        }
    }
}
