/*
 * Calls the acquisition service through a WCF channel. Each synchronous method forwards to the
 * same operation on ClientBase's Channel. Six of them also have a Task form that runs the
 * synchronous call on the thread pool. The constructors choose the endpoint: the parameterless one
 * uses the endpoint configured for the contract, the second a named endpoint from configuration,
 * and the third a binding and address given in code.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace CALLAREL.ACQ.WCF
{
    /// <summary>
    /// Proxy of the acquisition service. The ...Async forms run the call on a pool thread (Mono's
    /// WCF client has no task-based operations).
    /// </summary>
    public class ACQCommandClient : ClientBase<IACQCommand>, IACQCommand
    {
        public ACQCommandClient() { }

        public ACQCommandClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public ACQCommandClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Five of these eleven operations have no Task form and always block the caller:
        /// GetAutoTerminatedMessages, RefreshSensorConfiguration, ResetDataMetrics,
        /// NewSensorConfigurationPublished and OnQAQCOperationChange.
        /// </summary>
        public Guid[] GetAutoTerminatedMessages() => Channel.GetAutoTerminatedMessages();
        public bool RefreshSensorConfiguration() => Channel.RefreshSensorConfiguration();
        public bool ResetDataMetrics() => Channel.ResetDataMetrics();
        public bool StartLogging() => Channel.StartLogging();
        public bool StopLogging() => Channel.StopLogging();
        public string GetCurrentStateOfLogging() => Channel.GetCurrentStateOfLogging();
        public bool UpdateManualMessage(Guid msgID, string data, DateTime timestamp) => Channel.UpdateManualMessage(msgID, data, timestamp);
        public bool NewSensorConfigurationPublished(DataManager.Client.Consumer.PublishedConfigurationArgs e) => Channel.NewSensorConfigurationPublished(e);
        public bool FaultReferenceDataSources(Guid[] messageDefinitionsIds) => Channel.FaultReferenceDataSources(messageDefinitionsIds);
        public bool RestoreReferenceDataSources(Guid[] messageDefinitionsIds) => Channel.RestoreReferenceDataSources(messageDefinitionsIds);
        public bool OnQAQCOperationChange(int operation) => Channel.OnQAQCOperationChange(operation);

        /// <summary>
        /// The Task forms use the same proxy as the synchronous ones. A fault from the call
        /// surfaces when the task is awaited, not when it is created.
        /// </summary>
        public Task<bool> StartLoggingAsync() => Task.Run(() => StartLogging());
        public Task<bool> StopLoggingAsync() => Task.Run(() => StopLogging());
        public Task<string> GetCurrentStateOfLoggingAsync() => Task.Run(() => GetCurrentStateOfLogging());
        public Task<bool> UpdateManualMessageAsync(Guid msgID, string data, DateTime timestamp) => Task.Run(() => UpdateManualMessage(msgID, data, timestamp));
        public Task<bool> FaultReferenceDataSourcesAsync(Guid[] messageDefinitionsIds) => Task.Run(() => FaultReferenceDataSources(messageDefinitionsIds));
        public Task<bool> RestoreReferenceDataSourcesAsync(Guid[] messageDefinitionsIds) => Task.Run(() => RestoreReferenceDataSources(messageDefinitionsIds));
    }
}
