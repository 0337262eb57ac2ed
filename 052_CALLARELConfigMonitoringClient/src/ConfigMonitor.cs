/*
 * Keeps an in-memory device configuration model in step with the configuration hub. Start
 * subscribes to the connection's publish and Qaqc-saved events and loads the current model. Each
 * published release reloads the model for that release ID and then re-raises the event. The
 * connection object doubles as the lock that guards reloads and reads, and Stop drops the cached
 * model so that the next read loads it again.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.FileRepository;
using CALLAREL.DataManager.Client.Consumer;
using NLog;

namespace CALLAREL.ConfigMonitoring.Client
{
    public sealed class ConfigMonitor : IDisposable
    {


        #region Fields
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private ConfigHubConnection _configHub;
        private DeviceConfigurationModel _devCfgModel;
        private ICallarelFileRepository _fileRepository;
        #endregion

        #region Events
        public event EventHandler<PublishedConfigurationArgs> OnConfigurationPublished;
        public event EventHandler OnQaqcSaved;
        #endregion
        #region Properties
        public bool IsMonitoring { get; set; }

        /// <summary>
        /// Loads lazily: after construction or Stop the field is null, so the first read loads the
        /// current configuration.
        /// </summary>
        public DeviceConfigurationModel DevCfgModel
        {
            get
            {
                if (_devCfgModel == null)
                    loadDeviceConfiguration();

                return _devCfgModel;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// hubConn must be a ConfigHubConnection. Any other type leaves _configHub null, and Start
        /// or the locked methods then fail on it.
        /// </summary>
        public ConfigMonitor(IHubConnection hubConn, ICallarelFileRepository fileRepo)
        {
            _configHub = hubConn as ConfigHubConnection;
            _fileRepository = fileRepo;
        }

        #endregion

        #region Methods

        public void Start()
        {
            _configHub.OnConfigurationPublished += onNewConfigurationPublished;
            _configHub.OnQaqcSaved += onQaqcSaved;
            loadDeviceConfiguration();
            IsMonitoring = true;

        }
        public void Stop()
        {
            if (_configHub != null)
            {
                _configHub.OnConfigurationPublished -= onNewConfigurationPublished;
                _configHub.OnQaqcSaved -= onQaqcSaved;
            }
            IsMonitoring = false;
            _devCfgModel = null;
        }

        public IEnumerable<ConfigModel> GetSensorInterfaceModels()
        {
            // Where is deferred, so the task returns an unevaluated query over the model's values.
            // The type filter runs when the caller enumerates the result, after this lock has been
            // released.
            lock (_configHub)
            {
                //Read property within lock to ensure proper initialization, op returns empty enumerable if property is null
                if (DevCfgModel == null)
                    return Enumerable.Empty<ConfigModel>();

                var getSIMs = Task.Run(() =>
                {
                    return DevCfgModel.ConfigModels.Values.Where(curCM => curCM is SensorInterfaceModel);
                });
                getSIMs.Wait();
                return getSIMs.Result;
            }
        }
        public void LoadLatestConfiguration()
        {
            lock (_configHub)
            {
                loadDeviceConfiguration();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// With no ID the log reads "ConfigMonitor loading current device configuration.", and with
        /// one it reads "ConfigMonitor loading device configuration  Release ID:  " followed by the
        /// GUID. Repositories are built fresh on each call, and the configuration repository is
        /// disposed once the model has been read.
        /// </summary>
        private void loadDeviceConfiguration(Guid? releaseID = null)
        {
            _logger.Info("ConfigMonitor loading{0} device configuration{1}",
                releaseID.HasValue ? "" : " current",
                releaseID.HasValue ? "  Release ID:  " + releaseID.Value.ToString() : ".");
            IAppSettingsRepository appSettingsRepository = new AppSettingsRepository();
            ReferenceRepository refRepo = new ReferenceRepository(appSettingsRepository);
            using (DeviceConfigurationRepository repo = new DeviceConfigurationRepository(refRepo, appSettingsRepository, _fileRepository))
            {
					_devCfgModel = releaseID.HasValue ?
										 repo.GetDeviceConfiguration(releaseID.Value) :
										 repo.CurrentDeviceConfiguration;
			}
		}
		#endregion

		#region Event Handlers

		private void onNewConfigurationPublished(object sender, PublishedConfigurationArgs e)
        {
            if (!IsMonitoring)
                return;
            // The reload and the broadcast happen under the same lock, so subscribers already see
            // the new release through DevCfgModel. Callers of GetSensorInterfaceModels or
            // LoadLatestConfiguration wait until both steps finish.
            lock (_configHub)
            {
                //Load the new configuration to keep it fresh
                loadDeviceConfiguration(e.XmlReleaseId);
                //Broadcast the configuration published event
                OnConfigurationPublished?.Invoke(sender, e);
            }
        }
        private void onQaqcSaved(object sender, EventArgs e)
        {
            // IsMonitoring is publicly settable, so forwarding can be paused here without
            // unsubscribing.
            if (!IsMonitoring)
                return;
            OnQaqcSaved?.Invoke(sender, e);
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposing the monitor also disposes the connection it was given, so a connection shared
        /// with another monitor is closed for both.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (_configHub != null)
                _configHub.Dispose();
            _configHub = null;
        }
        #endregion
    }
}
