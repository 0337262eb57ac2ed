using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using RENVARIA.Common.Extensions;

namespace CALLAREL.ACQModel.Outputs
{
    /// <summary>
    /// This is the SignalR output provider.  The Post Office observable subscribes to this provider to store observations
    /// into our cache database and also send them to clients as observations come into CALLAREL.
    /// </summary>
    public class SignalROutput : IOutput
    {
        #region Variables

        private Logger _logger = LogManager.GetCurrentClassLogger();
        private DataProvider _provider = null;
        private readonly IDataManager _dataManager;
        private readonly IReferenceDataSources _refDataSources;
        private ConcurrentDictionary<Guid, DateTime> _lastSentTimes = new ConcurrentDictionary<Guid, DateTime>();

        #endregion Variables

        public SignalROutput(IDataManager dataManager, IReferenceDataSources refDataSources)
        {
            IsOpen = false;
            _dataManager = dataManager;
            _refDataSources = refDataSources;
        }

        #region IOutput Members

        public bool IsOpen { get; private set; }
        public bool IsLoggingOutput => false;

        public void Open()
        {
            //open a connection to our signalR consumer, the database
            string hubBaseUri = ConfigurationManager.AppSettings["ACQ.HubBaseUrl"];
            if(_provider != null)
            {
                //dispose of any existing connection to the data hub before setting up a new one
                try
                {
                    _provider.Dispose();
                }
                catch(Exception e)
                {
                    _logger.Error(e, "Error encountered Disposing of DataProvider.");
                }
            }
            _provider = new DataProvider(_dataManager, _refDataSources, "ACQ.SignalROutput", hubBaseUri, "DataHub");
            _provider.ConnectionClosed += () => LogConnectionProblem("Connection unexpectedly closed");
            _provider.ConnectionError += (e) => LogConnectionProblem("Connection error: " + e.ToString());
            _provider.FailedQueuedCall += LogFailedQueueCall;
            // Open returns before the connection exists. IsOpen becomes true only once Connect
            // succeeds, and until then Write sends nothing. The rethrown exception stays in the
            // unobserved task.
            Task.Run(async () =>
            {
                try
                {
                    await _provider.Connect();
                    IsOpen = true;
                }
                catch (CALLARELHubConnectionException e)
                {
                    _logger.Error(e);
                    throw;
                }
            });
        }

        public void SetFaultedReferenceDataSource(List<Guid> messageDefinitionsIds)
        {
            foreach (var messageDefinitionsId in messageDefinitionsIds)
            {
                _provider.SetMessageFaulted(messageDefinitionsId);
            }
        }

        public void RestoreFaultedReferenceDataSource(List<Guid> messageDefinitionsIds)
        {
            foreach (var messageDefinitionsId in messageDefinitionsIds)
            {
                _provider.RestoreFaultedMessage(messageDefinitionsId);
            }
        }

        public void Close()
        {
            //stop our signalR connection
            IsOpen = false;
            // Close and Dispose assume Open has created a provider; before that they throw on
            // null.
            _provider.Cancel();//agressively cancel the connection
        }

        public void Dispose()
        {
            //no connection open, so no need to close.  Just make sure provider is disposed
            _provider.Dispose();
        }

        public void Write(StringObservation message, IConfigurable cfg)
        {
            //we don't need to check the message here, the provider will handle that
            if (IsOpen && cfg.IsRequestedByClient)
            {
                if(message.Source.SourceType == SourceType.Calculation)//no hub route yet, so we'll make it a message observation
                {
                    message = new MessageObservation(message);
                }

                DateTime lastSent;
                if(_lastSentTimes.TryGetValue(cfg.DetailedConfiguration.ID, out lastSent))
                {
                    // Throttles each definition to roughly one message per second. The stored time
                    // is truncated to the whole second, so a message at 10:00:00.900 followed by
                    // one at 10:00:01.850 (950 ms after the stored 10:00:00.000) is sent. The 950
                    // leaves slack for timing jitter. An older timestamp gives a negative gap and
                    // is dropped.
                    if ((message.Timestamp - lastSent).TotalMilliseconds >= 950) _lastSentTimes.TryUpdate(cfg.DetailedConfiguration.ID, message.Timestamp.Truncate(TimeSpan.TicksPerSecond), lastSent);
                    else return;
                }
                else
                {
                    _lastSentTimes.TryAdd(cfg.DetailedConfiguration.ID, message.Timestamp.Truncate(TimeSpan.TicksPerSecond));
                }

                _provider.InvokeObservationQueued(message);
            }
        }

        /// <summary>
        /// Configuration changes are handled by the data manager rather than by this output.
        /// </summary>
        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
            //SignalR Output publishett hub will send this through the config messages
            _dataManager.HandleConfigurationPublish();
        }

        public void StopLogging()
        {
            // IsLoggingOutput is false, so StopLogging never closes the hub connection.
            if(IsLoggingOutput) Close();
        }
        #endregion IOutput Members

        #region Private Helpers
        private void LogConnectionProblem(string description)
        {
            //don't need to send it to the hub, the hub presumably is the problem
            _logger.Error("Error from Data Hub provider: {0}", description);
        }

        private void LogFailedQueueCall(FailedQueuedCallEventArgs args)
        {
            _logger.Error(args.Exception, "Unable to send observation to data hub via {0} with arguments {1} due to {2}",
                args.Method, string.Join(",", args.Arguments), args.Message);
        }
        #endregion Private Helpers
    }
}
