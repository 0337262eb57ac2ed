using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManagerModel;
using CALLAREL.NotificationModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.Spatial;
using CALLAREL.Units;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace CALLAREL.DataManager.Client.Provider
{
    /// <summary>
    /// Sends field-device readings and source fault changes to the data hub. Readings go through a
    /// pending collection drained by one background thread, then into an invoke queue created on
    /// Connect.
    /// </summary>
    public class DataProvider : DataClient
    {
        #region Fields

        private InvokeQueue<bool> _observationQueue;
        // Max number of invokes allowed to queue, before being cleared
        private const int _maxInvokesPendingSize = 10000;
        private System.Timers.Timer _maintenanceTimer;
        /// <summary>
        /// Unbounded on purpose: InvokeObservationQueued never blocks the caller, and the
        /// maintenance timer empties it once it holds _maxInvokesPendingSize or more items.
        /// </summary>
        private readonly BlockingCollection<Observation> _invokesPendingParsing = new BlockingCollection<Observation>();
        private Thread _queuedObsProcessor = null;
        private CALLAREL.DataManagerModel.IDataManager _dataManager;
        private IReferenceDataSources _refDataSources;

        #endregion

        /// <summary>
        /// An instance of the data provider client.
        /// </summary>
        /// <param name="dataManager"></param>
        /// <param name="refDataSources"></param>
        /// <param name="clientName"></param>
        /// <param name="baseUrl"></param>
        /// <param name="hubName"></param>
        public DataProvider(CALLAREL.DataManagerModel.IDataManager dataManager, IReferenceDataSources refDataSources, string clientName, string baseUrl = "https://localhost", string hubName = "DataHub")
            : base(baseUrl, hubName, clientName)
        {
            _dataManager = dataManager;
            _refDataSources = refDataSources;

            // Runs on the dedicated thread below and blocks on the collection until the client's
            // cancellation token is cancelled, which ends the loop through
            // OperationCanceledException.
            Action processQueue = () =>
            {
                try
                {
                    // Readings are taken one at a time in arrival order, so parsing and queueing
                    // keep the same order in which callers added them. While the connection is
                    // down (and connects again) the hub refuses calls, so those readings are dropped.
                    foreach (Observation observation in _invokesPendingParsing.GetConsumingEnumerable(CancellationToken.Token))
                    {
                        // A reading that fails to parse or send is logged and the loop goes on.
                        try
                        {
                            if (IsConnected()) InvokeObservation(observation);
                        }
                        catch (Exception ex)
                        {
                            DataClient.Logger.Error(ex, _instanceIdentifier + " An error was encountered invoking an Observation on the data hub from the invoke pending queue.");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    //nothing really to do here.  But since we want to catch all exceptions, we want to catch this specific exception first
                }
                catch (Exception ex)
                {
                    // Any other exception of the collection ends the loop for good: the thread exits
                    // and later readings stay in the collection until the maintenance timer clears them.
                    DataClient.Logger.Error(ex, _instanceIdentifier + " An error was encountered invoking an Observation on the data hub from the invoke pending queue.");
                }
            };
            // A background thread does not keep the process alive, and the below-normal priority
            // keeps parsing behind the callers that produce readings.
            _queuedObsProcessor = new Thread(() => processQueue()) { IsBackground = true, Name = "Data Provider Queued Obs Thread", Priority = ThreadPriority.BelowNormal };
            _queuedObsProcessor.Start();

            // Set up a timer to perform maintenance on the object
            _maintenanceTimer = new System.Timers.Timer()
            {
                Interval = 300000, // 300,000 = 5 minutes
            };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this handler can run
            // at the same time as the consumer thread; both only use the thread-safe collection.
            _maintenanceTimer.Elapsed += maintenanceTimer_Elapsed;
            _maintenanceTimer.Start();
        }

        public override async Task Connect()
        {
            // Leaving conditional in here just in case
            if (_observationQueue == null)
            {
                // The invoke queue is built only on the first Connect, so a reconnect reuses it
                // and does not attach a second FailedQueuedCall handler.
                _observationQueue = new InvokeQueue<bool>(this, CancellationToken, "DataProducerQueue", _maxInvokesPendingSize);
                _observationQueue.Start(true);
                _observationQueue.FailedQueuedCall += OnFailedQueuedCall;
                InvokeQueues.Add(_observationQueue);
            }

            // The queue is registered in InvokeQueues before the base connect runs, so it is in
            // place when the connection comes up.
            await base.Connect();
        }
        public event Action<FailedQueuedCallEventArgs> FailedQueuedCall;
        private void OnFailedQueuedCall(FailedQueuedCallEventArgs failedQueuedCallEventArgs)
        {
            FailedQueuedCall?.Invoke(failedQueuedCallEventArgs);
        }

        /// <summary>
        /// Returns as soon as the reading is added; parsing and sending happen later on the
        /// background thread.
        /// </summary>
        public void InvokeObservationQueued(Observation reading)
        {
            _invokesPendingParsing.Add(reading);
        }

        /// <summary>
        /// Parses the message, derives category reference readings, and queues one
        /// MessageObservationMade call carrying three JSON strings: the message, its parsed
        /// readings, and the reference readings.
        /// </summary>
        public void InvokeObservation(Observation reading)
        {
            // TypeNameHandling.All writes a $type for each object so the receiver can rebuild the
            // derived observation types and not just the base type.
            JsonSerializerSettings JsonSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };

            // On the consumer side, once we receive the message, it must be deserialized to an object or we'll get all the type's properties in the ObservationFactory's DynamicCreate() method
            // when finding constructors that match the usage 
            // We don't need to write out our own serialization because Newtonsoft will serialize things using the types SourceId, DataFieldSourceId, (etc), and we have a custom serializer set up for that

            string valueSerialized = JsonConvert.SerializeObject(reading, JsonSettings);

            // Parse the incoming message here, then pass it as its derived type along with its originating MessageObservation to have the observations saved and evaluated
            Observation[] observations = _dataManager.ParseMessageObservation(reading);

            // Parse for reference data sources
            string observationsSerialized = JsonConvert.SerializeObject(observations, JsonSettings);

            // Stays empty when the message is not a category reference source, and an empty array
            // is still sent.
            List<Observation> refObservations = new List<Observation>();
            // Only messages registered as category reference sources get derived reference
            // readings.
            if (_refDataSources.CategoryReferenceMessage.Values.Any(m => m?.ID.CompareTo(reading.Source.Id) == 0))
            {
                try
                {
                    foreach (Observation datafield in observations)
                    {
                        // Parsed readings whose source is not a data-field source are skipped.
                        DataFieldSourceId dfSourceID = datafield.Source as DataFieldSourceId;
                        if (dfSourceID != null)
                        {
                            if (_refDataSources.CategoryReferenceDataField.Values.Any(d => d?.ID.CompareTo(datafield.Source.Id) == 0))
                            {
                                // The indexer throws when the category is missing; the catch below
                                // then logs it and drops every reference reading for this message,
                                // including ones already built.
                                DataFieldCatModel dfCat = ReferenceModel.Instance.DataFieldCategories[dfSourceID.DataFieldCategoryId()];
                                if (dfCat.DataHubSourceID != null && dfSourceID.IncludeAsRefDataSourceForCat())
                                {
                                    DataFieldCategorySourceId catSourceId = SourceIdFactory.Category(dfCat);
                                    object refObsValue = datafield.Value;
                                    // The value read one line up is replaced here; units are
                                    // converted only when the category asks for different units.
                                    refObsValue = convertValueForCatRef(dfCat, dfSourceID, datafield);
                                    Observation refObs = ObservationFactory.DynamicCreate(catSourceId, datafield.Timestamp, refObsValue);
                                    // Coordinate readings keep their original value along with the
                                    // converted one.
                                    if (datafield is CoordinateObservation)
                                        (refObs as CoordinateObservation).OriginalValue = (datafield as CoordinateObservation).OriginalValue;
                                    refObservations.Add(refObs);
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An error here is logged and the message and its parsed readings are still
                    // sent.
                    Logger.Error(ex, $"{_instanceIdentifier} Error processing a reference data source Observation in message ID {reading.MessageId}");
                }

            }
            string refObservationsSerialized = JsonConvert.SerializeObject(refObservations.ToArray(), JsonSettings);

            _observationQueue.SendInvokeToQueue(nameof(HubMethodName.MessageObservationMade), new object[]
            {
                valueSerialized, //the original message
                observationsSerialized, //an array of observations
                refObservationsSerialized //an array of secondary reference observations of the datafields in the observations array
            });
        }

        /// <summary>
        /// Sends a geographic point as separate coordinate values plus timestamp and source,
        /// without JSON serialization.
        /// </summary>
        public void InvokeObservation(GeographicPointObservation reading)
        {
            _observationQueue.SendInvokeToQueue("GeoPointObservationMade",
                new object[]
                {
                    reading.Value.Latitude,
                    reading.Value.Longitude,
                    reading.Value.Z,
                    reading.Value.M,
                    reading.Timestamp,
                    reading.Source
                });
        }

        /// <summary>
        /// Sends definition changes after a configuration publish in a fixed order: deleted models
        /// first, then modified data fields and messages, then category reference source changes.
        /// </summary>
        public async Task UpdateSourcesOnPublish(DeviceConfigurationModel newDeviceConfiguration)
        {
            // The reference sources are updated before the Hub check, so they change locally even
            // when nothing can be sent.
            List<CatRefDataSourceChange> refDataSourceChanges = _refDataSources.UpdateAfterPublish();

            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"{_instanceIdentifier} Cannot update sources on the Data Hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }

            Logger.Info($"{_instanceIdentifier} Triggering data hub SendOnDataSourceDefinitionChanged for clients registered by SourceID after publish of new published configuration XmlReleaseID {newDeviceConfiguration.XmlReleaseID}");

            foreach (Guid deletedModelID in newDeviceConfiguration.ConfigurationDelta.DeletedConfigModels)
            {
                await invokeOnHubAsync(nameof(HubMethodName.SendOnDataSourceDefinitionChanged),
                    deletedModelID);
            }

            foreach (ModifiedConfigModel mod in newDeviceConfiguration.ConfigurationDelta.ModifiedConfigModels.Values)
            {
                // Assumes every modified model ID is present in ConfigModels; a missing one throws
                // out of this method and the remaining notifications are not sent.
                ConfigModel model = newDeviceConfiguration.ConfigModels[mod.ModelID];
                if (model is DataFieldDefinitionModel)
                {
                    await invokeOnHubAsync(nameof(HubMethodName.SendOnDataSourceDefinitionChanged),
                        model.ID,
                        SourceType.DataField,
                        (model as DataFieldDefinitionModel).DisplayName);
                }
                else if (model is MessageDefinitionModel)
                {
                    await invokeOnHubAsync(nameof(HubMethodName.SendOnDataSourceDefinitionChanged),
                        model.ID,
                        SourceType.Message,
                        (model as MessageDefinitionModel).DisplayName);
                }
            }

            foreach (CatRefDataSourceChange refDataSourceChange in refDataSourceChanges)
            {
                await invokeOnHubAsync(nameof(HubMethodName.SendOnCatRefDataSourceChanged),
                    refDataSourceChange.ChangedCatRefSource,
                    refDataSourceChange.OldOriginatingDataFieldSource,
                    refDataSourceChange.NewOriginatingDataFieldSource,
                    refDataSourceChange.IsFaulted);
            }
        }

        /// <summary>
        /// Marks a message as faulted locally, then tells the hub about the fault and any category
        /// reference source changes that result.
        /// </summary>
        public async Task SetMessageFaulted(Guid messageDefID)
        {
            List<CatRefDataSourceChange> refDataSourceChanges = _refDataSources.SetFaulted(messageDefID);

            await invokeOnHubAsync(nameof(HubMethodName.SendOnRefSourceMessageFaulted),
                messageDefID);

            foreach (CatRefDataSourceChange refDataSourceChange in refDataSourceChanges)
            {
                await invokeOnHubAsync(nameof(HubMethodName.SendOnCatRefDataSourceChanged),
                    refDataSourceChange.ChangedCatRefSource,
                    refDataSourceChange.OldOriginatingDataFieldSource,
                    refDataSourceChange.NewOriginatingDataFieldSource,
                    refDataSourceChange.IsFaulted);
            }

            // An empty change list means the message is a secondary source, so the hub gets the
            // secondary-source call with faulted set to true.
            if (refDataSourceChanges.Count == 0)
            {
                // If this is a secondary data source message no change in the cat ref sources would be detected.
                // So we have to call the specialized method so the data hub sets the faulted state of the secondary sources.
                await invokeOnHubAsync(nameof(HubMethodName.SendOnSecondaryCatRefDataSourceChanged),
                    messageDefID,
                    true);
            }


        }

        /// <summary>
        /// Mirrors SetMessageFaulted, sending false for a secondary source to clear its faulted
        /// state.
        /// </summary>
        public async Task RestoreFaultedMessage(Guid messageDefID)
        {
            List<CatRefDataSourceChange> refDataSourceChanges = _refDataSources.RestoreFaulted(messageDefID);

            await invokeOnHubAsync(nameof(HubMethodName.SendOnRefSourceMessageRestored),
                messageDefID);

            foreach (CatRefDataSourceChange refDataSourceChange in refDataSourceChanges)
            {
                await invokeOnHubAsync(nameof(HubMethodName.SendOnCatRefDataSourceChanged),
                    refDataSourceChange.ChangedCatRefSource,
                    refDataSourceChange.OldOriginatingDataFieldSource,
                    refDataSourceChange.NewOriginatingDataFieldSource,
                    refDataSourceChange.IsFaulted);
            }

            if (refDataSourceChanges.Count == 0)
            {
                // If this is a secondary data source message no change in the cat ref sources would be detected.
                // So we have to call the specialized method so the data hub resets the faulted state of the secondary sources.
                await invokeOnHubAsync(nameof(HubMethodName.SendOnSecondaryCatRefDataSourceChanged),
                    messageDefID,
                    false);
            }

        }

        /// <summary>
        /// Logs invoke failures and does not rethrow them, so one failed call does not stop the
        /// remaining awaited notifications. A null Hub is also caught and logged here.
        /// </summary>
        private async Task invokeOnHubAsync(string methodName, params object[] args)
        {
            Task task = null;
            try
            {
                task = Hub.Invoke(methodName, args);
                await task;
            }
            catch (Exception ex)
            {
                // If the task never started (task is null) or has no AggregateException, the
                // exception that was caught is logged; otherwise each inner exception is logged on
                // its own.
                if (task?.Exception == null)
                {
                    string msg = $"Error calling {methodName} on {HubName}.  Type: {ex.GetType()}, Message: {ex.Message}";
                    Logger.Error(ex, msg);
                }
                else
                {
                    AggregateException ae = task.Exception;
                    foreach (Exception e in ae.InnerExceptions)
                    {
                        string msg = $"Error calling {methodName} on {HubName}.  Type: {e.GetType()}, Message: {e.Message}";
                        Logger.Error(e, msg);
                    }
                }
            }
        }

        /// <summary>
        /// The handler is async void, so anything not caught inside it cannot be observed by the
        /// caller.
        /// </summary>
        private async void maintenanceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only log the queue size if greater than 0.  Otherwise, just log at Debug level
            // This is to prevent the debug and error logs from being bloated with messages of no intrest
            if (_invokesPendingParsing.Count > 0)
            {
                Logger.Warn($"{_instanceIdentifier} DataProvider invoke pending queue size:  {_invokesPendingParsing.Count}");
            }
            else
            {
                Logger.Debug($"{_instanceIdentifier} DataProvider invoke pending queue size:  {_invokesPendingParsing.Count}");
            }
            // Count is read again here and can differ from the value just logged, because the
            // consumer thread is running at the same time.
            if (_invokesPendingParsing.Count >= _maxInvokesPendingSize)
            {
                Logger.Error($"{_instanceIdentifier} DataProvider invoke pending queue has reached its max capacity of {_maxInvokesPendingSize} items.  Clearing the queue of items!");
                try
                {
                    // TryTake returns false as soon as the collection is empty, and items the
                    // consumer takes meanwhile are simply not dropped here.
                    while (_invokesPendingParsing.TryTake(out Observation _))
                    {
                        //Do nothing.  Taking items until none are left clears the BlockingCollection without waiting on an empty queue.
                    }

                    // A short-lived notification client is created for each overflow alert and
                    // disposed after the send finishes or fails.
                    using (NotificationProvider provider = new NotificationProvider(_instanceIdentifier ?? "", BaseUrl, "NotificationHub"))
                    {
                        await provider.Connect().ContinueWith(async task =>
                        {
                            if (task.IsFaulted)
                            {
                                // A failed connection is logged and no alert is sent; the queue
                                // has already been cleared.
                                Logger.Error(task.Exception.GetBaseException(), $"{_instanceIdentifier} There was an error setting up the SignalR connection to the Notification Hub.");
                                return;
                            }

                            string title = "CALLAREL SignalR Queue Alert";
                            string message = $"{_instanceIdentifier} DataProvider invoke pending queue has reached its max capacity of {_maxInvokesPendingSize} items and had to clear them!";
                            await provider.SendNewNotificationAsync(title,
                                message,
                                NotificationDisplayStyle.POPUPBOX);
                        }).Unwrap();
                    }
                }
                catch (OperationCanceledException)
                {
                    //nothing really to do here.  But since we want to catch all exceptions, we want to catch this specific exception first
                }
                catch (Exception ex)
                {
                    DataClient.Logger.Error(ex, _instanceIdentifier + " An error was encountered clearing the " + HubName + " DataProvider invoke pending queue.");
                }
            }
        }

        /// <summary>
        /// Returns the value unchanged when the category has no reference units, the units already
        /// match, or the reading is not numeric. For example, 10 in the source units becomes the
        /// converter's result in the category's units.
        /// </summary>
        private object convertValueForCatRef(DataFieldCatModel dataFieldCategory, DataFieldSourceId dataFieldSourceId, Observation dataFieldObs)
        {
            // Is unit conversion even necessary?
            if (dataFieldCategory.DataHubSourceUnitsID == null || dataFieldSourceId.UnitsId == dataFieldCategory.DataHubSourceUnitsID) 
            {
                return dataFieldObs.Value;
            }
            
            // If Observation type isn't numeric don't attempt unit conversion
            if (dataFieldObs.ObservationType != ObservationType.Double)
            {
                return dataFieldObs.Value;
            }

            // Convert for source units to reference category units
            UnitsConversion unitsConvertor = ReferenceModel.Instance.UnitsConvertor;
            // Assumes numeric readings hold a boxed double; any other boxed type makes the cast
            // throw.
            return unitsConvertor.Convert(dataFieldSourceId.UnitsId, (int)dataFieldCategory.DataHubSourceUnitsID, (double)dataFieldObs.Value, true);
        }

        /// <summary>
        /// The timer is unhooked and stopped first so no maintenance run starts while the base
        /// client is being disposed.
        /// </summary>
        public override void Dispose()
        {
            if (_maintenanceTimer != null)
            {
                try
                {
                    _maintenanceTimer.Elapsed -= maintenanceTimer_Elapsed;
                    _maintenanceTimer.Stop();
                }
                catch (Exception ex)
                {
                    DataClient.Logger.Error(ex, _instanceIdentifier + " Error disposing of " + HubName + " DataProvider invoke pending queue maintenance timer.");
                }
                finally
                {
                    _maintenanceTimer = null;
                }
            }

            //Give the thread a moment to stop, before Disposing the rest of the provider
            _queuedObsProcessor.Join(2000);

            // The consumer thread only ends when the cancellation token is cancelled, so the
            // two-second Join above can time out and dispose the base while it is still running.
            base.Dispose();
        }
    }
}
