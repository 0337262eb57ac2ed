/*
 * Builds and tears down the data dissemination service by wiring together the repositories, the
 * configuration and template monitors, two SignalR hub clients, and the SAMOS, TSG, NCEI and
 * custom message managers. The monitors, hubs and repositories are exposed as static properties,
 * so other classes such as AcqUdpDataReporter reach them through this type. The constructor
 * assigns them in a fixed order because later steps read values that earlier steps set. Inbound
 * hub events are routed to the managers, UDP broadcast changes flow from the reporter out through
 * the dissemination hub, and a timer and a config-file watcher drive email retries and settings
 * reloads. Dispose undoes this, with each step isolated so that one failure does not stop the
 * rest.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminator.CustomMessages;
using System.Timers;
using CALLAREL.DataDisseminator.NCEI;
using CALLAREL.DataDisseminator.SAMOS;
using CALLAREL.DataDisseminator.TSG;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManagerModel;
using NLog;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Parsing;
using CALLAREL.LORRAZO;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateRepositories;

namespace CALLAREL.DataDisseminator
{
    public class Disseminator
    {
        /// <summary>
        /// These static properties are shared across the whole process and are overwritten by each
        /// constructor call. A second Disseminator therefore replaces the hubs and monitors that
        /// the first one, and anything reading them through this type, uses.
        /// </summary>
        public static ConfigMonitor CfgMonitor { get; private set; }
        public static TemplateMonitor TplMonitor { get; private set; }
        public static SensorDataManager SensorDataHub { get; private set; }
        public static DataDisseminationProvider DisseminationHub { get; private set; }
        public static IDataDisseminationRepository DisseminationRepo { get; private set; }
        public static IDetectedMessageRepository DetectedMessageRepo { get; private set; }

        private AcqUdpDataReporter _acqUdpReporter;
        private CustomMessageManager _customMessageManager;
        private SAMOSManager _samosManager;
        private TSGManager _tsgManager;
        private NCEIManager _nceiManager;
        private IObservationParser _parser;

        private System.Timers.Timer _emailRetryTimer;

        /// <summary>
        /// Static like the properties above, so only the most recently created watcher is
        /// referenced here.
        /// </summary>
        private static FileSystemWatcher _fileSystemWatcher;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IAppSettingsRepository _appSettings;
        private readonly IReferenceDataSources _refDataSources;
        private readonly IEditableTemplateRepository _templateRepository;
        
        /// <summary>
        /// The order of the steps below matters. DisseminationRepo is set before anything reads it.
        /// The custom message manager and the three injected managers are assigned before
        /// setupSignalR subscribes their methods to hub events. Both monitors and the hubs exist
        /// before setupAcqUDPMonitor, whose reporter reads the repository, subscribes to CfgMonitor
        /// and forwards to DisseminationHub. An exception here, including the hub check below,
        /// leaves the constructor after earlier steps have already started the watcher and
        /// monitors.
        /// </summary>
        public Disseminator(IDataDisseminationRepository ddRepo, ConfigMonitor cfgMonitor, TemplateMonitor tplMonitor, IAppSettingsRepository appSettings,
            NCEIManager nceiManager, TSGManager tsgManager, SAMOSManager samosManager, IObservationParser parser, 
            IReferenceDataSources refDataSources, IDetectedMessageRepository detectedMessageRepository, IEditableTemplateRepository templateRepository)
        {
            _logger.Info("Creating data dissemination construct.");
            DisseminationRepo = ddRepo;
            _appSettings = appSettings;
            //  Setup file system watcher
            setupFileWatcher();

            //  Setup the template monitor
            TplMonitor = tplMonitor;
            TplMonitor.Start();
            // Each template-added notification triggers a full reload of the custom messages, not
            // just the one template.
            TplMonitor.OnTemplateAdded += onTemplateAdded;

            //  Setup custom message manager
            _customMessageManager = new CustomMessageManager();

            _samosManager = samosManager;
            _tsgManager = tsgManager;
            _nceiManager = nceiManager;
            _parser = parser;
            _refDataSources = refDataSources;
            _templateRepository = templateRepository;
            DetectedMessageRepo = detectedMessageRepository;

            //  Setup the configuration monitor
            CfgMonitor = cfgMonitor;
            CfgMonitor.Start();
            //  Make sure to register parser to receive publish notifications so it can stay up to date.
            CfgMonitor.OnConfigurationPublished += (s, e) =>
            {
                //  Let the parser know that we've received and published new configuration.
                _parser.ConfigurationChanged();
                // Runs on every configuration publish, next to the reporter's own publish handler.
                // The parser is told first, then the reference data sources are refreshed.
                _refDataSources.UpdateAfterPublish();
            };

            //  Setup SignalR channels
            setupSignalR();
            // setupSignalR waits for both connection attempts, and a failed attempt sets its hub
            // property to null. A null hub here therefore means that hub could not connect, and
            // the service refuses to start without both.
            if (DisseminationHub == null || SensorDataHub == null)
                throw new NullReferenceException("Error setting up SignalR client for the CALLAREL Data Disseminator service!");

            //  Setup the ACQ UDP Monitor
            setupAcqUDPMonitor();                     

            //  Load custom messages
            loadCustomMessages();
            
            // setup email resend timer
            setupEmailTimer();
            
            _logger.Debug("Data Dissemination constructor completed");
        }

        private void setupAcqUDPMonitor()
        {
            // The reporter's constructor reads the current broadcast list from DisseminationRepo
            // and subscribes to CfgMonitor, so both must already be set. Its events are forwarded
            // to DisseminationHub by the three handlers attached here.
            _acqUdpReporter = new AcqUdpDataReporter();
            _acqUdpReporter.UdpBroadcastAdded += OnUdpBroadcastAdded;
            _acqUdpReporter.UdpBroadcastChanged += OnUdpBroadcastChanged;
            _acqUdpReporter.UdpBroadcastRemoved += OnUdpBroadcastRemoved;
        }

        private void setupEmailTimer()
        {  
            // The setting is read in whole minutes and converted to milliseconds, so "5" gives
            // 300000. A missing setting converts to 0, which the timer rejects with an
            // ArgumentException, and non-numeric text throws a FormatException.
            _emailRetryTimer = new System.Timers.Timer()
            {
                Interval = TimeSpan.FromMinutes(Convert.ToInt32(ConfigurationManager.AppSettings["Disseminator.EmailRetryInterval_minutes"])).TotalMilliseconds
            };
            // AutoReset keeps its default of true, so Elapsed fires on a thread-pool thread at
            // every interval and asks the repository to retry unsent emails each time.
            _emailRetryTimer.Elapsed += _emailTimer_Elapsed;
            _emailRetryTimer.Start();
        }

        private void setupFileWatcher()
        {
            // Watches the application's base directory for last-write changes to any *.config
            // file.
            string activeDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            _fileSystemWatcher = new FileSystemWatcher
            {
                Path = activeDir,
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = "*.config"
            };
            _fileSystemWatcher.Changed += onConfigFileChanged;
            _fileSystemWatcher.EnableRaisingEvents = true;            
        }

        private void _emailTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DisseminationRepo.ProcessUnsentEmailsAsync();
        }

        private void onConfigFileChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                // Events are switched off while reloading, so writes that land during the reload
                // do not re-enter this handler. The finally block turns them back on even if a
                // manager's LoadConfig throws, and that exception still leaves this handler.
                _fileSystemWatcher.EnableRaisingEvents = false;
                //  Reload app settings
                //  May or may not actually reload the new application settings - 
                //  Cache invalidation in web.config just doesn't seem to work at all, and quite
                //  often doesn't work in app.config.
                try
                {
                    ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception ee)
                {
                    _logger.Error(ee, "Error refreshing configuration settings");
                }

                //  Force refresh of all the managers
                if (_samosManager != null)
                    _samosManager.LoadConfig();
                if (_tsgManager != null)
                    _tsgManager.LoadConfig();
                if (_nceiManager != null)
                    _nceiManager.LoadConfig();

                _logger.Info("Configuration file change detected, new application settings have been loaded");
            }
            finally
            {
                _fileSystemWatcher.EnableRaisingEvents = true;
            }
        }

        private void setupSignalR()
        {
            // Creates, wires and connects both hub clients, then blocks until both connection
            // attempts have finished, so the constructor's null check sees their outcome.
            _logger.Debug("Setting up SignalR connections");

            //  Cleanup before setup if needed
            if (DisseminationHub != null)
            {
                // A hub left over from an earlier setup is cancelled and disposed before being
                // replaced, because the property is static.
                DisseminationHub.Cancel();
                DisseminationHub.Dispose();
            }
            
            //  Setup connection to dissemination hub
            DisseminationHub = new DataDisseminationProvider("DataDisseminator.Disseminator",
                ConfigurationManager.AppSettings["Disseminator.HubBaseUrl"],
                "DataDisseminationHub");
            // listen for start/stop custom message events
            DisseminationHub.StartCustomMessage += _customMessageManager.StartCustomMessage;
            DisseminationHub.StopCustomMessage += _customMessageManager.StopCustomMessage;
            // listen for demo message event
            DisseminationHub.GenerateDemoMessage += _customMessageManager.GenerateDemoMessage;
            //  Listen for request to send notifications of templates that are flagged as IsDirty(ie: Need to be refreshed before their value is sent)
            DisseminationHub.RequestDirtyTemplateList += _customMessageManager.NotifyOfAllDirtyTemplates;
            // listen for requests for state of custom messages
            DisseminationHub.RequestCurrentCustomMessageStates += _customMessageManager.SendInitValues;
            // listen for SAMOS to be enabled/disabled
            DisseminationHub.EnableSAMOS += _samosManager.Enable;
            // listen for TSG to be enabled/disabled
            DisseminationHub.EnableTSG += _tsgManager.Enable;
            // listen for NCEI to be enabled/disabled
            DisseminationHub.EnableNCEI += _nceiManager.Enable;
            // listen for NCEI Submission Requested
            DisseminationHub.SubmitDayToNCEI += onSubmitDayToNCEI;
            DisseminationHub.CancelActiveSubmission += onCancelActiveSubmission;
            // listen for email sending
            DisseminationHub.SendEmailRequested += onSendEmailRequested;
            DisseminationHub.SendEmailToShipRequested += onSendEmailToShipRequested;
            // The continuation runs whether Connect succeeded or failed. On failure it logs the
            // base exception and clears DisseminationHub, which the constructor then treats as a
            // fatal setup error.
            var disseminationHubConnectTask = DisseminationHub.Connect()
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection for custom messages.");
                        DisseminationHub = null;
                    }
                    else _logger.Debug("Connected to SignalR hub (custom messages)");

                });

            //  Cleanup before setup if needed
            if (SensorDataHub != null)
            {
                SensorDataHub.Cancel();
                SensorDataHub.Dispose();
            }

            //  Setup connection to data hub for sensor data
            SensorDataHub = new SensorDataManager("DataDisseminator.Disseminator",
                ConfigurationManager.AppSettings["Disseminator.HubBaseUrl"],
                "DataHub");
            
            // Unlike on the dissemination hub, the handlers here are attached only after a
            // successful connect. On failure SensorDataHub is cleared and nothing is registered.
            var sensorDataHubConnectTask = SensorDataHub.Connect()
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection for sensory data.");
                        SensorDataHub = null;
                    }
                    else
                    {
                        _logger.Debug("Connected to SignalR hub (sensor data)");

                        //  Register for reference source faulted/restored messages
                        SensorDataHub.RegisterForSourceMessageFaultChanged(b =>
                            _logger.Debug("Disseminator registered for reference source mesage fault updates with data hub.  Added to the RefSourceMsgFaultedStateChangedClients group."));
                        // Each faulted or restored reference-source ID received from the hub is
                        // passed straight to the reference data sources.
                        SensorDataHub.RefSourceMessageFaulted += faultedId =>
                        {
                            _refDataSources.SetFaulted(faultedId);
                        };
                        SensorDataHub.RefSourceMessageRestored += faultedId =>
                        {
                            _refDataSources.RestoreFaulted(faultedId);
                        };                        
                    }
                });

            // These wait on the continuation tasks, not the Connect tasks, and each continuation
            // handles the fault itself. A connection failure therefore surfaces only as a null
            // hub, while an exception thrown inside a continuation is still rethrown here as an
            // AggregateException.
            disseminationHubConnectTask.Wait();
            sensorDataHubConnectTask.Wait();
        }

        private void loadCustomMessages()
        {
            _logger.Debug("Loading custom messages");
            // The full template list from the repository is handed over each time, both at startup
            // and after every template-added notification.
            _customMessageManager.LoadCustomMessages(
                DisseminationRepo.GetCustomMessageTemplates().ToList(),
                _appSettings,
                _templateRepository);
        }

        /// <summary>
        /// These three handlers forward reporter events to the dissemination hub. They run on the
        /// configuration publish path, while the reporter holds the lock on its dictionary.
        /// </summary>
        public void OnUdpBroadcastAdded(object sender, ACQUDPBroadcastModel args)
        {
            DisseminationHub.SendACQUDPBroadcastModelAdded(args);
        }

        public void OnUdpBroadcastChanged(object sender, ACQUDPBroadcastModel args)
        {
            DisseminationHub.SendACQUDPBroadcastModelChanged(args);
        }

        public void OnUdpBroadcastRemoved(object sender, Guid args)
        {
            DisseminationHub.SendACQUDPBroadcastModelRemoved(args);
        }

        private void onSendEmailRequested(object sender, CALLARELEmailModel e)
        {
            DisseminationRepo.SendEmail(e, true);
        }

        private void onSendEmailToShipRequested(object sender, CALLARELEmailModel e)
        {
			DisseminationRepo.SendEmailToShip(e);
        }

        private void onSubmitDayToNCEI(object sender, DateTime? e)
        {
            // A null date is ignored; otherwise the day is passed to the NCEI manager.
            if(e != null)
                _nceiManager.SendDayToNCEI((DateTime)e);
        }

        private void onCancelActiveSubmission(object sender, DateTime? e)
        {
            // Uses the same null guard as the submission handler.
            if (e != null)
                _nceiManager.CancelActiveSubmission((DateTime)e);
        }

        private void onTemplateAdded(object sender, Guid id)
        {
            // The template ID is not used; any added template reloads all custom message
            // templates.
            loadCustomMessages();
        }

        /// <summary>
        /// Tears down in a fixed order. The watcher and timer go first so that no reload or email
        /// retry starts. Then come the UDP reporter, the monitors, the hub event wiring, the
        /// managers, and finally both hub connections. Each block catches and logs its own
        /// exception, so later blocks still run. Blocks that release an object null its field in
        /// finally, so calling Dispose again skips what is already gone.
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("Disposing of Disseminator");
            if (_fileSystemWatcher != null)
            {
                try
                {
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    _fileSystemWatcher.Changed -= onConfigFileChanged;
                    _fileSystemWatcher.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of file system watcher!");
                }
                finally
                {
                    _fileSystemWatcher = null;
                }
            }
            if (_emailRetryTimer != null)
            {
                try
                {
                   _emailRetryTimer.Elapsed -= _emailTimer_Elapsed;
                    _emailRetryTimer.Stop();                           
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of email retry timer!");
                }
                finally
                {
                    _emailRetryTimer = null;
                }
            }

            if (_acqUdpReporter != null)
            {
                try
                {
                    _acqUdpReporter.UdpBroadcastAdded -= OnUdpBroadcastAdded;
                    _acqUdpReporter.UdpBroadcastChanged -= OnUdpBroadcastChanged;
                    _acqUdpReporter.UdpBroadcastRemoved -= OnUdpBroadcastRemoved;
                    // The handlers are removed before Dispose, which then takes the reporter off
                    // CfgMonitor's publish event, so nothing raised during teardown reaches the
                    // hub.
                    _acqUdpReporter.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of ACQ UDP Reporter!");
                }
                finally
                {
                    _acqUdpReporter = null;
                }
            }

            if (CfgMonitor != null)
            {
                try
                {
                    // CfgMonitor is disposed only after the reporter has unsubscribed from it
                    // above.
                    CfgMonitor.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of Configuration Monitor!");
                }
                finally
                {
                    CfgMonitor = null;
                }
            }

            if (TplMonitor != null)
            {
                try
                {
                    TplMonitor.OnTemplateAdded -= onTemplateAdded;
                    TplMonitor.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of Template Monitor!");
                }
                finally
                {
                    TplMonitor = null;
                }
            }

            if (DisseminationHub != null)
            {
                try
                {
                    // This block only unhooks handlers while the managers still exist. The
                    // connection itself is cancelled and disposed near the end, after the
                    // managers.
                    DisseminationHub.StartCustomMessage -= _customMessageManager.StartCustomMessage;
                    DisseminationHub.StopCustomMessage -= _customMessageManager.StopCustomMessage;
                    DisseminationHub.GenerateDemoMessage -= _customMessageManager.GenerateDemoMessage;
                    DisseminationHub.RequestDirtyTemplateList -= _customMessageManager.NotifyOfAllDirtyTemplates;
                    DisseminationHub.RequestCurrentCustomMessageStates -= _customMessageManager.SendInitValues;
                    DisseminationHub.EnableSAMOS -= _samosManager.Enable;
                    DisseminationHub.EnableTSG -= _tsgManager.Enable;
                    DisseminationHub.EnableNCEI -= _nceiManager.Enable;
                    DisseminationHub.SubmitDayToNCEI -= onSubmitDayToNCEI;
                    DisseminationHub.CancelActiveSubmission -= onCancelActiveSubmission;
                    DisseminationHub.SendEmailRequested -= onSendEmailRequested;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error cleaning event listeners inside Dissemination hub provider!");
                }
            }

            if (_customMessageManager != null)
            {
                try
                {
                    _customMessageManager.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of Custom Message Manager!");
                }
                finally
                {
                    _customMessageManager = null;
                }
            }
            if (_samosManager != null)
            {
                try
                {
                    _samosManager.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of SAMOS Manager!");
                }
                finally
                {
                    _samosManager = null;
                }
            }

            if (_tsgManager != null)
            {
                try
                {
                    _tsgManager.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of TSG Manager!");
                }
                finally
                {
                    _tsgManager = null;
                }
            }

            if (_nceiManager != null)
            {
                try
                {
                    _nceiManager.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of NCEI Manager!");
                }
                finally
                {
                    _nceiManager = null;
                }
            }

            if (SensorDataHub != null)
            {
                try
                {
                    // Cancel is called before Dispose, the same sequence setupSignalR uses when
                    // replacing an existing hub.
                    SensorDataHub.Cancel();
                    SensorDataHub.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of Sensor Data Manager!");
                }
                finally
                {
                    SensorDataHub = null;
                }
            }

            if (DisseminationHub != null)
            {
                try
                {
                    DisseminationHub.Cancel();
                    DisseminationHub.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of Dissemination hub provider!");
                }
                finally
                {
                    DisseminationHub = null;
                }
            }

            _logger.Info("Disposed of data dissemination construct.");
        }
    }
}
