/*
 * Sends news of a new working device configuration to several services in a fixed order: the Data
 * Hub, the template repository, the Config Hub, then ACQ and QAQC over WCF. If the configuration
 * has no delta, one is built first, and the same delta is passed to every receiver. Hub connection
 * failures are logged and skipped. WCF failures are logged and rethrown, so they stop the steps
 * after them.
 */
using NLog;
using CALLAREL.ACQ.WCF;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.QAQC.WCF;
using CALLAREL.TemplateRepositories;
using CALLAREL.WCF.Helpers;

namespace CALLAREL.NewConfiguration
{
    public class NotifyNewConfiguration
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IWorkingConfigurationRepository _configRepository;
        private IEditableTemplateRepository _templateRepository;
        private ConfigProvider _configProvider;
        private DataProvider _dataProvider;

        public NotifyNewConfiguration(
            IWorkingConfigurationRepository configRepository,
            IEditableTemplateRepository template,
            ConfigProvider configProvider,
            DataProvider dataProvider)
        {
            _configRepository = configRepository;
            _templateRepository = template;
            _configProvider = configProvider;
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Publish and FSDB pull run the same steps; the flag only changes the wording of log
        /// messages.
        /// </summary>
        public async Task NotifyPublish()
        {
            await notify(true);
        }

        public async Task NotifyFsdbPull()
        {
            await notify(false);
        }

        private async Task notify(bool isPublish)
        {
            var currentConfiguration = _configRepository.CurrentDeviceConfiguration;
            var callingProcess = isPublish ? "published" : "pulled from the FSDB";
            var delta = currentConfiguration.ConfigurationDelta;

            // With no recorded delta, every config model in the current configuration is reported
            // as added, ending at its XML release ID.
            if (delta == null)
            {
                delta = new ConfigurationDeltaModel()
                {
                    EndingReleaseID = currentConfiguration.XmlReleaseID.Value,
                    AddedConfigModels = new HashSet<Guid>(currentConfiguration.ConfigModels.Select(m => m.Key)),
                };

                // Stored back on the configuration so that later steps reading
                // currentConfiguration.ConfigurationDelta see this same object.
                currentConfiguration.ConfigurationDelta = delta;
            }

            await _dataProvider.Connect().ContinueWith(async (task) =>
            {
                // A failed Data Hub connection is only logged, so the template update and later
                // notifications still run.
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Hub to send notification to refresh reference data sources.");
                    return;
                }
                _logger.Info($"Connected to Data Hub and sending notification that reference data sources should be refreshed after a new configuration {callingProcess}.");
                await _dataProvider.UpdateSourcesOnPublish(currentConfiguration);
            });

            // Templates are updated from the delta whether or not the Data Hub step succeeded.
            _templateRepository.UpdateTemplatesOnPublish(currentConfiguration.ConfigurationDelta);

            await _configProvider.Connect().ContinueWith(async (task) =>
            {
                // As with the Data Hub, a Config Hub connection failure is logged and the method
                // continues to the WCF notifications.
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), $"There was an error setting up the SignalR connection to the Config Hub to send notification after a new configuration {callingProcess}.");
                    return;
                }
                _logger.Info($"Connected to Config Hub and sending notification of new configuration {callingProcess}.");
                await _configProvider.InvokeOnPublishedConfiguration(currentConfiguration.ConfigurationDelta);
            });

            try
            {
                _logger.Info($"Notifying ACQ via its WCF endpoint of new configuration {callingProcess}.");
                // Builds the WCF arguments from the local delta, which is the same object stored
                // on the configuration at this point.
                var args = WcfClientUtils.GetArgsFromDelta(delta);
                var client = new ACQCommandClient();
                client.NewSensorConfigurationPublished(args);
                client.Close();
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so a failure here means QAQC is never notified.
                _logger.Error(ex, $"Error notifying ACQ of new configuration {callingProcess}.");
                throw ex;
            }

            try
            {
                _logger.Info($"Notifying QAQC via its WCF endpoint of new configuration {callingProcess}.");
                var client = new QAQCCommandClient();
                // A false result from QAQC is only logged and does not raise an exception.
                if (!client.UpdateConfigurationPublished())
                {
                    _logger.Error("Error within QAQC Service reinitializing using updated configuration.");
                }
                client.Close();
            }
            catch (Exception ex)
            {
                // Rethrown so the caller learns that the final notification failed.
                _logger.Error(ex, $"Error notifying QAQC of new configuration {callingProcess}.");
                throw ex;
            }
        }
    }
}
