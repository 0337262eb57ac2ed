/*
 * Sends each QAQC call through the channel and returns the service's bool. The Async forms call
 * the synchronous methods inside Task.Run, so a fault or timeout is stored in the returned task
 * rather than thrown at the call. All calls on one instance share its single channel.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.QAQC.WCF
{
    /// <summary>
    /// Proxy of the QAQC service. The ...Async forms run the synchronous call on a pool thread
    /// (Mono's WCF client has no task-based operations).
    /// </summary>
    public class QAQCCommandClient : ClientBase<IQAQCCommand>, IQAQCCommand
    {
        public QAQCCommandClient() { }

        public QAQCCommandClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public QAQCCommandClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public bool StartLogging() => Channel.StartLogging();
        public bool StopLogging() => Channel.StopLogging();
        /// <summary>
        /// The whole observation array goes in one message. An empty array is still sent as a call.
        /// </summary>
        public bool ACQOutputUpdate(StringObservationWCF[] observations) => Channel.ACQOutputUpdate(observations);
        public bool UpdateQaqcDefinitionsSaved() => Channel.UpdateQaqcDefinitionsSaved();
        public bool UpdateConfigurationPublished() => Channel.UpdateConfigurationPublished();
        /// <summary>
        /// The exception object itself is an argument, so it is serialized into the message along
        /// with the text.
        /// </summary>
        public bool ACQErrorUpdate(string message, Exception exception) => Channel.ACQErrorUpdate(message, exception);

        public Task<bool> StartLoggingAsync() => Task.Run(() => StartLogging());
        public Task<bool> StopLoggingAsync() => Task.Run(() => StopLogging());
        public Task<bool> ACQOutputUpdateAsync(StringObservationWCF[] observations) => Task.Run(() => ACQOutputUpdate(observations));
        public Task<bool> UpdateQaqcDefinitionsSavedAsync() => Task.Run(() => UpdateQaqcDefinitionsSaved());
        public Task<bool> UpdateConfigurationPublishedAsync() => Task.Run(() => UpdateConfigurationPublished());
        public Task<bool> ACQErrorUpdateAsync(string message, Exception exception) => Task.Run(() => ACQErrorUpdate(message, exception));
    }
}
