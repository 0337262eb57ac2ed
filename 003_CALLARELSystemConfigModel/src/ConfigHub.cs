/*
 * Pushes configuration, shutdown, device-detection and FSDB sync events to every connected SignalR
 * client, and answers application-setting lookups. Each notification method writes an NLog entry
 * and makes one dynamic call on HubContext.Clients.All, whose client method has the same name.
 * Publish notifications carry release IDs as hyphenated GUID strings, plus URLs built from the
 * static BaseConfigDataUrl. Settings lookups read from a SettingsManager built once per hub
 * instance from the injected repositories. Shutdown notifies clients first and then calls
 * Terminate after the given number of seconds.
 */
using Microsoft.AspNet.SignalR;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.SystemConfigModel
{
    public class ConfigHub : CallarelHub<ConfigHub>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every hub instance builds publish URLs from the same base; for example,
        /// release X yields "/Config/Api/ConfigurationXml/X".
        /// </summary>
        private static string _baseConfigDataUrl = "/Config/Api";
        private readonly ReferenceModel _reference;
        private readonly SettingsManager _settingsManager;
        private IReferenceDataSources _dataSources;
        public static string BaseConfigDataUrl { get => _baseConfigDataUrl; private set => _baseConfigDataUrl = value; }
        /// <summary>
        /// Keeps the reference model and data sources, and wraps the repositories in a
        /// SettingsManager that ApplicationSetting queries.
        /// </summary>
        public ConfigHub(IReferenceRepository reference, AppSettingsRepositories.IAppSettingsRepository appSettings,
            DataDisseminationRepositories.IDataDisseminationRepository ddRepo, IReferenceDataSources dataSources,
            IDeviceConfigurationRepository configRepo)
        {
            _reference = reference.Reference;
            _dataSources = dataSources;
            _settingsManager = new SettingsManager(reference, appSettings, dataSources, configRepo);
        }

        /// <summary>
        /// Formats each ID with "D" (lowercase hex, hyphenated) into arrays, so clients receive
        /// plain strings. Each sequence is enumerated here, so a null argument throws before
        /// anything is sent.
        /// </summary>
        public void OnPublishedConfiguration(Guid xmlReleaseId, IEnumerable<Guid> added, IEnumerable<Guid> deleted, IEnumerable<Guid> modified, IEnumerable<Guid> breaking)
        {
            Logger.Info($"Publish message sent to clients, id: {xmlReleaseId}");
            var info = new PublishInfo
            {
                xmlReleaseId = xmlReleaseId,
                added = added.Select(x => x.ToString("D")).ToArray(),
                deleted = deleted.Select(x => x.ToString("D")).ToArray(),
                modified = modified.Select(x => x.ToString("D")).ToArray(),
                breaking = breaking.Select(x => x.ToString("D")).ToArray(),
                configurationUrl = $"{BaseConfigDataUrl}/ConfigurationXml/{xmlReleaseId}",
                deltaUrl = $"{BaseConfigDataUrl}/DeltaXml/{xmlReleaseId}"
            };
            HubContext.Clients.All.OnPublishedConfiguration(info);
        }

        /// <summary>
        /// Splits the modified models by HasAcqBreakingChange: entries without a breaking change go
        /// in the modified list and entries with one go in the breaking list, so no key appears in
        /// both.
        /// </summary>
        public void OnPublishedConfiguration(ConfigurationDeltaModel delta)
        {
            Logger.Info($"Publish message sent to clients, id: {delta.EndingReleaseID}");
            OnPublishedConfiguration(delta.EndingReleaseID, delta.AddedConfigModels, delta.DeletedConfigModels, delta.ModifiedConfigModels.Where(x => !x.Value.HasAcqBreakingChange).Select(x => x.Key), delta.ModifiedConfigModels.Where(x => x.Value.HasAcqBreakingChange).Select(x => x.Key));
        }

        public void OnShutdown(int delay)
        {
            Logger.Info($"OnShutdown message sent to clients, delay: {delay}");
            HubContext.Clients.All.OnShutdown(delay);
        }

        public void OnMessagesDetected(int newMessageCount)
        {
            HubContext.Clients.All.OnMessagesDetected(newMessageCount);
            Logger.Info($"OnMessagesDetected message sent to clients, new message count: {newMessageCount}");
        }

        public void OnDetectionComplete(string comPort, string reason)
        {
            HubContext.Clients.All.OnDetectionComplete(comPort, reason);
            Logger.Info($"OnDetectionComplete message sent to clients, Port: {comPort}, Reason: {reason}");
        }

        public void ListenOnSettingsStarted(string comPort)
        {
            HubContext.Clients.All.ListenOnSettingsStarted(comPort);
            Logger.Info($"ListenOnSettingsStarted message sent to clients, ComPort: {comPort}");
        }

        /// <summary>
        /// Returns the value of the first setting whose area and name both match exactly
        /// (case-sensitive), or null when none matches.
        /// </summary>
        public string ApplicationSetting(string areaName, string settingName)
        {
            var dataPoint = _settingsManager.Settings.FirstOrDefault(x => x.Area == areaName && x.SetttingName == settingName);
            if (dataPoint != null)
            {
                return dataPoint.Value;
            }
            return null;
        }

        /// <summary>
        /// The delay is in seconds and is multiplied by 1000 for Task.Delay; for example, 5 gives
        /// 5000 ms before Terminate. The method returns at once without awaiting. A negative delay
        /// makes Task.Delay throw, after clients were already notified.
        /// </summary>
        public void Shutdown(int delay)
        {
            OnShutdown(delay);
            Task.Delay(delay * 1000).ContinueWith(_ => Terminate());
        }

        public void OnFsdbReleasesToSync(int releasesToPush, int releasesToPull)
        {
            Logger.Info($"There are {releasesToPush} releases to push to the FSDB and {releasesToPull} releases to pull from the FSDB -- notifying clients.");
            HubContext.Clients.All.OnFsdbReleasesToSync(releasesToPush, releasesToPull);
        }
        /// <summary>
        /// Data sources are updated before the broadcast, so the update has been made by the time
        /// clients are told.
        /// </summary>
        public void OnNewWorkingConfigSet()
        {
            Logger.Info("A new Current Configuration was pulled from the FSDB and brought into the Working Configuration -- notifying clients.");
            _dataSources.UpdateAfterPublish();
            HubContext.Clients.All.OnNewWorkingConfigSet();
        }

        /// <summary>
        /// Logs the whole exception but sends clients only its message text.
        /// </summary>
        public void OnFsdbSyncException(FsdbSyncFatalException exception)
        {
            Logger.Info(exception, "There was a fatal exception during the FSDB Sync process");
            HubContext.Clients.All.OnFsdbSyncException(exception.Message);
        }

        public void SetFsdbNotSyncing(string tooltipToShow)
        {
            Logger.Info("Setting FSDB to not syncing due to:  " + tooltipToShow);
            HubContext.Clients.All.SetFsdbNotSyncing(tooltipToShow);
        }

        public void RunFsdbSynchronization()
        {
            Logger.Info("There was a call to start the FSDB Sync process");
            HubContext.Clients.All.RunFsdbSynchronization();
        }

        public void FsdbSyncRunStart()
        {
            Logger.Info("The current FSDB Sync process has started");
            HubContext.Clients.All.FsdbSyncRunStart();
        }

        public void FsdbSyncRunComplete()
        {
            Logger.Info("The current FSDB Sync process has completed");
            HubContext.Clients.All.FsdbSyncRunComplete();
        }

        public void OnQaqcSaved()
        {
            Logger.Info("There was a call to restart the QAQC service");
            HubContext.Clients.All.OnQaqcSaved();
        }
    }
}
