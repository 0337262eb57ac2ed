using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.Parsing.Observations;
using CALLAREL.Parsing;
using SimpleLogging = NLog;
using System.Timers;

namespace CALLAREL.DataManager.Client.Consumer
{
    /// <summary>
    /// Consumer side of the data hub connection: every hub request goes through one of the bounded
    /// invoke queues, and registrations are remembered locally so they can be replayed after a
    /// reconnect.
    /// </summary>
    public class DataConsumer:DataClient
	{
        private InvokeQueue<bool> _registerQueue;
        private InvokeQueue<bool> _registerSourceChangedQueue;
        private InvokeQueue<bool> _deregisterQueue;
        private InvokeQueue<Parsing.Observations.ObservationSet> _sinceQueue;
        private InvokeQueue<bool> _keepAliveQueue;
        private InvokeQueue<bool> _refSourceMessageFaultChangedQueue;
        private System.Timers.Timer _aliveSendTimer = null;
        public const int KeepAliveTimeout = 300000; // 5 minutes (in milliseconds)
        /// <summary>
        /// Source ids are added only once the register invoke completes and removed only once the
        /// deregister invoke completes; the keep-alive timer and the reconnect handler both read
        /// this set.
        /// </summary>
        private HashSet<SourceId> _registered = new HashSet<SourceId>();
        private bool _isRegForSourceChanged = false;
        private bool _isRegForKeepAliveRequests = false;
        private bool _isRegForRefSourceMessageFaultChanged = false;

        private IDisposable _onObservationMadeHandler = null;
        private IDisposable _onDataSourceChangedHandler = null;
        private IDisposable _onCatRefDataSourceChangedHandler = null;
        private IDisposable _onSourceChangedHandler = null;
        private IDisposable _onAllSourceChangedHandler = null;
        private IDisposable _onKeepAliveSentHandler = null;
        private IDisposable _onRefSourceMessageFaultedHandler = null;
        private IDisposable _onRefSourceMessageRestoredHandler = null;

        /// <summary>
        /// Creates a DataConsumer instance to be used to connect to the data service.
        /// </summary>
        /// <param name="clientName">Name of the client used for logging purposes.</param>
        /// <param name="baseUrl">The base url of the service.  By default this is https://localhost </param>
        /// <param name="hubName">The name of the hub to connection to.</param>
		public DataConsumer(string clientName, string baseUrl = "https://localhost", string hubName = "DataHub")
			: base(baseUrl, hubName, clientName)
		{
            // The timer starts in the constructor, before Connect, so it can elapse with no queues
            // set up; it returns early only while no sources are registered.
            _aliveSendTimer = new System.Timers.Timer()
            {
                Interval = KeepAliveTimeout
            };

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler copies
            // _registered under the same lock that queue callbacks take to change it.
            _aliveSendTimer.Elapsed += aliveSendTimer_Elapsed;
            _aliveSendTimer.Start();

        }
       
        /// <summary>
        /// Connects the consumer to the data provider SignlR hub defined by the base url and hub name
        /// specified in the <see cref="DataConsumer(string, string, string)">constructor</see>
        /// </summary>
        public override async Task Connect()
		{
			// Queues are created before the base connection is opened and are reused on later
			// Connect calls, so requests from an earlier session keep the same queue objects.
			SetupQueues();
			await base.Connect();
			if (Hub != null)
			{
                // Each handler subscription is disposed before it is replaced, so calling Connect
                // again does not attach a second handler and raise every event twice.
                _onObservationMadeHandler?.Dispose();
                _onObservationMadeHandler = Hub.On<Parsing.Observations.Observation>("OnObservationMade",
                    obs => onObservationMadeReceived(new ObservationEventArgs { Observation = obs }));

                _onDataSourceChangedHandler?.Dispose();
                _onDataSourceChangedHandler = Hub.On<Parsing.SourceId>("OnDataSourceChanged",
					src => onDataSourceChangedReceived(new DataSourceChangedEventArgs { ChangedSource = src }));

                _onCatRefDataSourceChangedHandler?.Dispose();
                // The four type arguments must match the order and types of the arguments the hub
                // sends with OnCatRefDataSourceChanged.
                _onCatRefDataSourceChangedHandler = Hub.On<Parsing.DataFieldCategorySourceId, Parsing.DataFieldSourceId, Parsing.DataFieldSourceId, bool>("OnCatRefDataSourceChanged",
                    (catRefSource, oldOriginatingDataFieldSource, newOriginatingDataFieldSource, isFaulted) => onCatRefDataSourceChangedReceived(new CatRefDataSourceChangedEventArgs { ChangedCatRefSource = catRefSource, OldOriginatingDataFieldSource = oldOriginatingDataFieldSource, NewOriginatingDataFieldSource = newOriginatingDataFieldSource, IsFaulted = isFaulted }));

                _onSourceChangedHandler?.Dispose();
                _onSourceChangedHandler = Hub.On<Parsing.SourceId[]>("OnSourceIdsRegistered",
                    set => onSourceIdRegistered(set));

                _onAllSourceChangedHandler?.Dispose();
                _onAllSourceChangedHandler = Hub.On("OnAllSourceIdsRegistered",
                    () => onAllSourceIdsRegistered());

                _onKeepAliveSentHandler?.Dispose();
                _onKeepAliveSentHandler = Hub.On<Parsing.SourceId[]>("OnKeepAliveSent",
                    set => onKeepAliveSent(set));

                _onRefSourceMessageFaultedHandler?.Dispose();
                _onRefSourceMessageFaultedHandler = Hub.On<System.Guid>("OnRefSourceMessageFaulted",
                    id => onRefSourceMessageFaulted(id));

                _onRefSourceMessageRestoredHandler?.Dispose();
                _onRefSourceMessageRestoredHandler = Hub.On<System.Guid>("OnRefSourceMessageRestored",
                    id => onRefSourceMessageRestored(id));

                Logger.Debug($"{_clientName} DataConsumer subscribed to data hub events");
            }
		}

		/// <summary>
		/// Runs once per instance; the null check on _registerQueue stands for all six queues,
		/// since they are always created together.
		/// </summary>
		private void SetupQueues()
		{
			//if we've already set these up, we don't need to do it again
			if (_registerQueue != null) { return; }

			// Each queue accepts up to 10000 pending calls; past that, requests are logged and
			// dropped with no callback.
			_registerQueue = new InvokeQueue<bool>(this, CancellationToken, "RegisterQueue", 10000);
			_deregisterQueue = new InvokeQueue<bool>(this, CancellationToken, "DeRegisterQueue", 10000);

			_sinceQueue = new InvokeQueue<ObservationSet>(this, CancellationToken, "sinceQueue", 10000);

			_registerSourceChangedQueue = new InvokeQueue<bool>(this, CancellationToken, "RegisterSourceChangedQueue", 10000);
            _keepAliveQueue = new InvokeQueue<bool>(this, CancellationToken, "KeepAliveQueue", 10000);
            _refSourceMessageFaultChangedQueue = new InvokeQueue<bool>(this, CancellationToken, "RefSourceMessageFaultChangedQueue", 10000);

            // The base class's InvokeQueues list receives all six queues and then starts every
            // entry in it.
            InvokeQueues.AddRange(new IInvokeQueue[] { _deregisterQueue, _registerQueue, _sinceQueue, _registerSourceChangedQueue, _keepAliveQueue, _refSourceMessageFaultChangedQueue });
			InvokeQueues.ForEach(x => x.Start());

		}
		/// <summary>
		/// Registers to receive observations on the specified sensors.
		/// </summary>
		/// <param name="ids">The ids of the sensors to receive observations from.</param>
		/// <param name="callback">To be called when registration is complete.</param>
		public virtual void Register(SourceId[] ids, Action<bool> callback)
		{
			var data = new object[] { ids };
			// The ids are added to _registered only inside the completion callback, so a call that
			// is dropped or fails is not replayed on reconnect.
			_registerQueue.SendInvokeToQueue("RegisterDataClient", data, x =>
			{
				lock (_registered)
				foreach (var id in ids)
				{
					// HashSet.Add ignores duplicates, so registering the same id twice keeps a
					// single entry.
					_registered.Add(id);
				}
				callback?.Invoke(x);

            });
		}

		/// <summary>
		/// Registers to receive SourceChanged events for any sensorIds
		/// that have been registered by this client.
		/// </summary>
		/// <param name="callback">To be called when registration is complete.</param>
		public virtual void RegisterSourceChanged(Action<bool> callback)
		{
            var data = new object[] { };
            // The flag is set before the request is queued, so a reconnect replays this
            // registration even if the first request never completed.
            _isRegForSourceChanged = true;

            Logger.Debug($"{_clientName} DataConsumer adding RegisterSourceChangedClient to the InvokeQueue");
            _registerSourceChangedQueue.SendInvokeToQueue("RegisterSourceChangedClient", data, b => { callback?.Invoke(b); });
    
        }

        /// <summary>
        /// Registers to receive KeepAlive events for any sensorIds
        /// that have been registered by this client.
        /// </summary>
        /// <param name="callback">To be called when registration is complete.</param>
        public virtual void RegisterForKeepAlive(Action<bool>callback)
		{
            var data = new object[] { };
            // The flag is set before queuing so a reconnect replays it; the registration goes on
            // the same queue as the keep-alive calls, so the two run in the order they were
            // queued.
            _isRegForKeepAliveRequests = true;

            Logger.Debug($"{_clientName} DataConsumer adding RegisterForKeepAliveRequests to the InvokeQueue");
            _keepAliveQueue.SendInvokeToQueue("RegisterForKeepAliveRequests", data, b => { callback?.Invoke(b); });
        }

		/// <summary>
		/// Deregisters observation registrations for the specified sensors.
		/// </summary>
		/// <param name="ids">The ids of the sensors to receive observations from.</param>
		public virtual void Deregister(SourceId[] ids)
		{
			var data = new object[] { ids };
			// Ids stay in _registered until the hub confirms the deregistration, so a keep-alive
			// sent in the meantime can still include them.
			_deregisterQueue.SendInvokeToQueue("DeregisterDataClient", data, x =>
			{
				lock (_registered)
				foreach (var id in ids)
				{
					_registered.Remove(id);
				}
			});
		}

		/// <summary>
		/// Gets the observation history for the specified sensor between the time specified and the
		/// current time.  Only history that the service has in its current cache is returned and only
		/// if the client time period may go back further than the cache config setting would
		/// allow.
		/// </summary>
		/// <param name="sensor">The id of the sensor to return observations for.</param>
		/// <param name="lastReceived">The time to retrieve observations since.  This time is exclusive.</param>
		public void ObservationsSince(SourceId sensor, DateTime lastReceived, Action<ObservationSet> callback)
		{
            // The hub method name comes from nameof, so renaming this method also changes the hub
            // method it calls.
            _sinceQueue.SendInvokeToQueue(nameof(ObservationsSince), new object[] {sensor, lastReceived }, callback);
        }

        /// <summary>
        /// calls the Service's KeepAlive method to let the DataHub know that the client is still alive and present.  
        /// </summary>
        private void keepAlive(SourceId[] ids)
		{
			var data = new object[] { ids };
			_keepAliveQueue.SendInvokeToQueue("KeepAlive", data, x =>
			{
                DataClient.Logger.Trace($"{_clientName} DataConsumer KeepAlive invoked for {ids.Length} sensor data sources");
            });
		}

        /// <summary>
        /// Copies the registered source ids while holding the lock on the set.
        /// </summary>
        private SourceId[] snapshotRegistered()
        {
            lock (_registered)
            {
                return _registered.ToArray();
            }
        }

        /// <summary>
        /// Registers to receive Reference Source Message Fault StateChanged events,
        /// including status and fault messages, for any referenceSource Message IDs
        /// that have been registered by this client.
        /// </summary>
        /// <param name="callback">To be called when registration is complete.</param>
        public virtual void RegisterForSourceMessageFaultChanged(Action<bool> callback)
        {
            var data = new object[] { };
            // The flag is set before queuing, as with the other subscriptions, so a reconnect
            // resends this registration.
            _isRegForRefSourceMessageFaultChanged = true;

            Logger.Debug($"{_clientName} DataConsumer adding RegisterForSourceMessageFaultChanged to the InvokeQueue");
            // nameof ties the hub method name to this method's name.
            _refSourceMessageFaultChangedQueue.SendInvokeToQueue(nameof(RegisterForSourceMessageFaultChanged), data, b => { callback?.Invoke(b); });

        }

        /// <summary>
        /// This event is triggered whenever the data hub recognizes a new observation that the client
        /// has registered for.  In the WPF MVVM pattern, it could make sense to handle this event
        /// in the ViewModel and pass the observations to the view for presenation, if the observations
        /// impact what is displayed in the user interface.
        /// </summary>
        public event EventHandler<ObservationEventArgs> ObservationMade;
		/// <summary>
		/// This event is triggered on the the data choherence hub updates a non-real time data field source
		/// that the client has expressed interest in receiving updates for.  In the WPF MVVM pattern, it
		/// could make sense to handle this event in the ViewModel and pass the observations to the view for
		/// presenation, if the observations impact what is displayed in the user interface.
		/// </summary>
		public event EventHandler<DataSourceChangedEventArgs> SourceChanged;

        /// <summary>
        /// This event is triggered on the the data choherence hub updates any cat ref non-real time data source
        /// that the client has expressed interest in receiving updates for.  In the WPF MVVM pattern, it
        /// could make sense to handle this event in the ViewModel and pass the observations to the view for
        /// presenation, if the observations impact what is displayed in the user interface.
        /// </summary>
        public event EventHandler<CatRefDataSourceChangedEventArgs> CatRefSourceChanged;

        /// <summary>
        /// Helper to raise the SensorObserved event.
        /// </summary>
        /// <param name="e">The event arguments for this event, which include the observations.</param>
        protected virtual void onObservationMadeReceived(ObservationEventArgs e)
		{
			ObservationMade?.Invoke(this, e);
		}

		/// <summary>
		/// Helper to raise the SourceChanged event.
		/// </summary>
		/// <param name="e">The event arguments for this event, which include the only the id of the source reporting
		/// the observation.  It is up to the consumer to make any additional calls to get the observations that will be reported.
		/// </param>
		private void onDataSourceChangedReceived(DataSourceChangedEventArgs e)
		{
            SourceChanged?.Invoke(this, e);
		}

        /// <summary>
        /// Helper to raise the CatRefDataSourceChanged event.
        /// </summary>
        /// <param name="e">The event arguments for this event, which include the only the id of the cat ref
        /// data field data source reporting the observation.  It is up to the consumer to make any additional calls to get the observations that will be reported.
        /// </param>
        private void onCatRefDataSourceChangedReceived(CatRefDataSourceChangedEventArgs e)
        {
            CatRefSourceChanged?.Invoke(this, e);
        }

        /// <summary>
        /// This method implements the virtual Conn_Reconnected method of the DataClient base class so
        /// that the client can be restored to all of its pre-disconnect client registrations per the
        /// callback contracts of the data hub services.
        /// </summary>
        protected override void Conn_Reconnected()
        {
            // The base reconnect handling runs first, and only then are the saved registrations
            // resent over the new connection.
            base.Conn_Reconnected();
            string logstring = $"{_clientName} DataConsumer Re-registering to data hub after disconnect and reconnect.  ConnectionId: {Conn.ConnectionId}  " + (_registered.Count() == 0 ? "No data sources to register." : $"Registering {_registered.Count()} previously registered data sources.");
            logstring += _isRegForSourceChanged ? $"  Registering for source changed updates." : "  Not registered for source changed updates.";
            logstring += _isRegForKeepAliveRequests ? $"  Registering for keep alive updates." : "  Not registered for keep alive updates.";
            logstring += _isRegForRefSourceMessageFaultChanged ? $"  Registering for reference source message fault state changed updates." : "  Not registered for reference source message fault state changed updates.";

            Logger.Info(logstring);
            // Passing a null callback is allowed because the callback is invoked with ?.;
            // re-adding the ids already in the set has no effect on it.
            if (_registered.Count() > 0)
                Register(snapshotRegistered(), null);

            if (_isRegForSourceChanged)
            {
                RegisterSourceChanged(b => { Logger.Debug(_clientName + " DataConsumer re-registered for source changed updates in requested data sources with data hub.  Re-added to the SensorUpdateClients group."); });
            }

            if(_isRegForKeepAliveRequests)
            {
                RegisterForKeepAlive(b => { Logger.Debug(_clientName + " DataConsumer re-registered for client keep alive updates with data hub.  Re-added to the SensorKeepAliveProviders group."); });
            }

            if (_isRegForRefSourceMessageFaultChanged)
            {
                RegisterForSourceMessageFaultChanged(b => { Logger.Debug(_clientName + " DataConsumer re-registered for reference source message fault state changed updates with data hub.  Re-added to the RefSourceMsgFaultedStateChangedClients group."); });
            }
        }

        /// <summary>
        /// This event is triggered whenever the data hub recognizes registration of a specific SourceId
        /// on behalf of the client.  
        /// </summary>
        public event Action<SourceId[]> SourceIDsRegistered;
 
        /// <summary>
        /// Helper to raise the SourceIDsRegistered event.
        /// </summary>
        /// <param name="sourceIDs">The collection of sourceIDs that were registered on the data service.</param>
        private void onSourceIdRegistered(SourceId[] sourceIDs)
        {
            Logger.Debug($"{_clientName} DataConsumer received OnSourceIdsRegistered for {sourceIDs.Count()} data sources from the data hub.  Triggering SourceIDsRegistered event.");
            SourceIDsRegistered?.Invoke(sourceIDs);
        }

        /// <summary>
        /// This event is triggered whenever the data hub recognizes that all sourceIds have been registered
        /// on the client's behalf 
        /// </summary>
        public event Action AllSourceIDsRegistered;

        /// <summary>
        /// Helper to raise the allSourceIDsRegistered event.
        /// </summary>
        private void onAllSourceIdsRegistered()
        {
            Logger.Debug($"{_clientName} DataConsumer received OnAllSourceIdsRegistered from the data hub.  Triggering AllSourceIDsRegistered event.");
            AllSourceIDsRegistered?.Invoke();
        }

        /// <summary>
        /// This event is triggered whenever the data hub recognizes sensor IDs that were sent
        /// keep alives for a client.
        /// </summary>
        public event Action<SourceId[]> KeepAliveSent;

        /// <summary>
        /// Helper to raise the OnKeepAliveSent method
        /// </summary>
        /// <param name="sourceIDs">The collection of sourceIDs that were sent keep alives for.</param>
        private void onKeepAliveSent(SourceId[] sourceIDs)
        {
            Logger.Debug($"{_clientName} DataConsumer received OnKeepAliveSent for {sourceIDs.Count()} data sources from the data hub.  Triggering KeepAliveSent event.");
            KeepAliveSent?.Invoke(sourceIDs);
        }

        /// <summary>
        /// Sends one keep-alive every 300000 ms (5 minutes), covering every registered source in a
        /// single call.
        /// </summary>
        private void aliveSendTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Info($"{_clientName} DataConsumer keep alive send timer elapsed -- sending keep alive for {_registered.Count} registered data sources");

            // When nothing is registered, no keep-alive request is sent.
            if (_registered.Count() == 0)
                return;

            try
            {
                // ToArray takes a snapshot, so the queued call is not affected by later changes to
                // _registered.
                keepAlive(snapshotRegistered());
            }
            catch(Exception ex)
            {
                // Errors from queuing, such as a disconnected hub, are caught and logged, so the
                // timer thread does not fail.
                Logger.Error($"{_clientName} DataConsumer error was encountered sending keep alive for {_registered.Count} registered data sources:  {ex.Message}");
            }
        }

        /// <summary>
        /// This event is triggered whenever the data hub recognizes that a reference source
        /// has faulted for a specific message ID.
        /// </summary>
        public event Action<Guid> RefSourceMessageFaulted;


        /// <summary>
        /// Triggered whenever the data hub recognizes that a reference source is restored to
        /// working status for a specific message ID.
        /// </summary>
        public event Action<Guid> RefSourceMessageRestored;


        /// <summary>
        /// Fires the RefSourceMessageFaulted event method
        /// </summary>
        /// <param name="messageDefinitionID"></param>
        protected virtual void onRefSourceMessageFaulted(Guid messageDefinitionID)
        {
            Logger.Debug($"{_clientName} DataConsumer received OnRefSourceMessageFaulted for Message Definition {messageDefinitionID} from the data hub.  Triggering RefSourceMessageFaulted event.");
            RefSourceMessageFaulted?.Invoke(messageDefinitionID);
        }


        /// <summary>
        /// Fires the RefSourceMessageRestored event method
        /// </summary>
        /// <param name="messageDefinitionID"></param>
        protected virtual void onRefSourceMessageRestored(Guid messageDefinitionID)
        {
            Logger.Debug($"{_clientName} DataConsumer received OnRefSourceMessageRestored for Message Definition {messageDefinitionID} from the data hub.  Triggering RefSourceMessageRestored event.");
            RefSourceMessageRestored?.Invoke(messageDefinitionID);
        }


        /// <summary>
        /// The timer is detached before it is stopped, so no keep-alive can be queued once
        /// base.Dispose has torn down the connection.
        /// </summary>
        public override void Dispose()
        {
            // Ensure we avoid a duplicate with a null check.
            if (_aliveSendTimer != null)
            {
                // A failure while stopping the timer is logged, and the finally block still clears
                // the field, so a second Dispose skips this block.
                try
                {
                    // Remove any pointers to the elapsed event so we don't break something.
                    _aliveSendTimer.Elapsed -= aliveSendTimer_Elapsed;
                    // Stop the time. We want nothing to do with this object's lifetime, especially since it's about to be destroyed. 
                    _aliveSendTimer.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"{_clientName} DataConsumer:  Error disposing of data source alive send timer.");
                }
                finally
                {
                    _aliveSendTimer = null;
                }
            }
            base.Dispose();
        }
    }

    /// <summary>
    /// Event arguments for the SourceChanged notification.
    /// </summary>
    public class DataSourceChangedEventArgs : EventArgs
	{
		public SourceId ChangedSource { get; set; }
	}

    /// <summary>
    /// Event arguments for the SensingSystemConfiguragionPublished notification.
    /// </summary>
    public class PublishedConfigurationArgs
    {
        /// <summary>
        /// The release id of the configuration that has been published.
        /// </summary>
        public Guid XmlReleaseId { get; set; }
        /// <summary>
        /// The observations that are added in this new release that were not included in the prior release.
        /// </summary>
        public IEnumerable<Guid> Added { get; set; }
        /// <summary>
        /// The observations that are deleted in this new release that were included in the prior release.
        /// </summary>
        public IEnumerable<Guid> Deleted { get; set; }
        /// <summary>
        /// The observations that were modified in this new release, that were also included in the prior release.
        /// </summary>
        public IEnumerable<Guid> Modified { get; set; }
        /// <summary>
        /// The observations that were deemed breaking (from a client's perspective) in this new release.
        /// </summary>
        public IEnumerable<Guid> Breaking { get; set; }
        /// <summary>
        /// The full SensingSystemConfiguration.xml file URL for the published release.
        /// </summary>
        public string ConfigurationXmlUrl { get; set; }
        /// <summary>
        /// The full ProcessXmlReleaseDelta.xml comparison/delta file URL for the published release.
        /// </summary>
        public string DeltaXmlUrl { get; set; }
    }

    /// <summary>
    /// Event arguments for the ObservationMade notification.
    /// </summary>
    public class ObservationEventArgs : EventArgs
	{
		public Observation Observation { get; set; }
	}
}
