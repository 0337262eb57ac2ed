/*
 * Pairs latitude and longitude observations from the data hub into geographic point observations,
 * sends those points back to the hub through a separate provider connection, and passes
 * speed-over-ground observations on to subscribers. Incoming observations enter through
 * onObservationMadeReceived. Latitude and longitude values wait in two concurrent dictionaries
 * keyed by timestamp until both hold the same timestamp; ProcessGeographicPoints then removes the
 * pair, builds the point, sends it and raises GeographicPointObservationMade. The constructor
 * starts the outbound provider connection in the background, and Connect must be called to
 * register the three category sources before observations are delivered.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Spatial;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// Acts as a hub consumer for three category sources and, through _dataProvider, as a producer
    /// of the combined point observations.
    /// </summary>
    public class GISDataManager : DataConsumer
    {
        /// <summary>
        /// Outbound connection used to send each combined point; created in InitializeDataProvider
        /// and disposed in Dispose.
        /// </summary>
        private DataProvider _dataProvider;
        /// <summary>
        /// Category source ids are resolved once in the constructor, and incoming observations are
        /// routed by comparing their source Id with them.
        /// </summary>
        private readonly SourceId _latitudeCatSourceId;
        private readonly SourceId _longitudeCatSourceId;
        private readonly SourceId _sogCatSourceId;
        /// <summary>
        /// Category used to build the source id stamped on each combined point observation.
        /// </summary>
        private readonly DataFieldCatModel _geoPointDataFieldCategory;
        /// <summary>
        /// Latitudes waiting for a longitude; keys are exact DateTime values, so a pair forms only
        /// when both timestamps are equal.
        /// </summary>
        private ConcurrentDictionary<DateTime, CoordinateObservation> _latitudeValues =
            new ConcurrentDictionary<DateTime, CoordinateObservation>();
        private ConcurrentDictionary<DateTime, CoordinateObservation> _longitudeValues =
            new ConcurrentDictionary<DateTime, CoordinateObservation>();
        private IDataManager _dataManager;
        private IReferenceDataSources _refDataSources;
            
        /// <summary>
        /// Raised once per combined pair, after the point has been handed to the provider.
        /// </summary>
        public event EventHandler<ObservationEventArgs> GeographicPointObservationMade;
        /// <summary>
        /// Raised for each speed-over-ground observation, passing the received event args through
        /// unchanged.
        /// </summary>
        public event EventHandler<ObservationEventArgs> SogObservationMade;

        public GISDataManager(IDataManager dataManager, IReferenceDataSources refDataSources, string clientName,
            string baseUrl = "https://localhost", string hubName = "DataHub") : 
            base(clientName, baseUrl, hubName)
        {
            Logger.Debug("Creating GISDataManager for DataHub located at: {0}", baseUrl);
            _dataManager = dataManager;
            _refDataSources = refDataSources;
            // The first three categories are found by dictionary key and the point category by its
            // ID value; a missing key throws, and First throws if no category matches.
            _latitudeCatSourceId = SourceIdFactory.Category(ReferenceModel.Instance.DataFieldCategories[6]);
            _longitudeCatSourceId = SourceIdFactory.Category(ReferenceModel.Instance.DataFieldCategories[7]);
            _sogCatSourceId = SourceIdFactory.Category(ReferenceModel.Instance.DataFieldCategories[2]);
            _geoPointDataFieldCategory = ReferenceModel.Instance.DataFieldCategories.Values.Where(c => c.ID == 33).First();
            // Must run after _dataManager and _refDataSources are set, because the provider is
            // built from them.
            InitializeDataProvider(baseUrl);
        }

        public override async Task Connect()
        {
            // Registration needs an open connection, so it waits for the base connect to finish.
            await base.Connect();
            Register(new[] { _latitudeCatSourceId, _longitudeCatSourceId, _sogCatSourceId },
                b => { Logger.Trace("Registered sources for GIS Data Manager with data hub"); });
            RegisterForSourceMessageFaultChanged(
                b => { Logger.Debug("GIS Data Manager registered for reference source mesage fault updates with data hub.  Added to the SensorKeepAliveProviders group."); });
        }



        /// <summary>
        /// Speed-over-ground is forwarded as an event, while latitude and longitude are buffered
        /// and pairing is attempted; other sources get only base handling.
        /// </summary>
        protected override void onObservationMadeReceived(ObservationEventArgs e)
        {
            base.onObservationMadeReceived(e);
            if (e.Observation.Source.Id == _sogCatSourceId.Id)
            {
                SogObservationMade?.Invoke(this, e);
                return;
            }
            if (e.Observation.Source.Id == _latitudeCatSourceId.Id)
            {
                // TryAdd keeps the first value for a timestamp, so a second latitude with the same
                // timestamp is dropped; the cast expects a CoordinateObservation.
                _latitudeValues.TryAdd(e.Observation.Timestamp, (CoordinateObservation)e.Observation);
                ProcessGeographicPoints();
                return;
            }
            if (e.Observation.Source.Id == _longitudeCatSourceId.Id)
            {
                _longitudeValues.TryAdd(e.Observation.Timestamp, (CoordinateObservation)e.Observation);
                ProcessGeographicPoints();
                return;
            }
        }

        protected override void onRefSourceMessageFaulted(Guid messageDefinitionID)
        {
            base.onRefSourceMessageFaulted(messageDefinitionID);
            // Copies the hub's fault state into the shared reference data sources, where other
            // users of _refDataSources can see it.
            _refDataSources.SetFaulted(messageDefinitionID);
        }

        protected override void onRefSourceMessageRestored(Guid messageDefinitionID)
        {
            base.onRefSourceMessageRestored(messageDefinitionID);
            _refDataSources.RestoreFaulted(messageDefinitionID);
        }

        private void InitializeDataProvider(string basUrl)
        {
            // The hub name is fixed to "DataHub" here, whatever hubName the constructor received.
            _dataProvider = new DataProvider(_dataManager, _refDataSources, "GISTrigger.GISDataManager", basUrl, "DataHub");
            _dataProvider.ConnectionClosed += () => DataClient.Logger.Error("Error from Data Hub provider: Connection unexpectedly closed");
            _dataProvider.ConnectionError += ex => DataClient.Logger.Error("Error from Data Hub provider: Connection error: " + ex.ToString());
            _dataProvider.FailedQueuedCall += args =>
                DataClient.Logger.Error(args.Exception, "Unable to send GeographicPointObservation to data hub via {0} with arguments {1} due to {2}",
                    args.Method, string.Join(",", args.Arguments), args.Message);
            // Runs on a background task so the constructor does not wait; a failed connect is
            // logged in the continuation.
            Task.Run(async () =>
            {
                try
                {
                    await _dataProvider.Connect().ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            DataClient.Logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection for sendingGIS data.");
                        }

                        else
                        {
                            DataClient.Logger.Debug("Connected to SignalR hub for GIS data.");
                        }
                    });
                }
                catch (CALLARELHubConnectionException e)
                {
                    DataClient.Logger.Error(e);
                    throw;
                }
            });
        }

        /// <summary>
        /// Pairs on identical timestamps: latitudes at 10:00:00 and 10:00:01 with one longitude at
        /// 10:00:01 give one point for 10:00:01, and the 10:00:00 latitude keeps waiting.
        /// </summary>
        private void ProcessGeographicPoints()
        {
            // Snapshot of keys at this moment; values that arrive later wait for the next call.
            List<DateTime> sharedTimestamps = _latitudeValues.Keys.Intersect(_longitudeValues.Keys).ToList();
            if (sharedTimestamps.Count == 0) return;

            List<GeographicPointObservation> observations = new List<GeographicPointObservation>();
            SourceId geoPointSource = SourceIdFactory.Category(_geoPointDataFieldCategory);
            for (int i = 0; i < sharedTimestamps.Count(); i++)
            {
                DateTime timestamp = sharedTimestamps[i];
                CoordinateObservation latitudeObservation;
                CoordinateObservation longitudeObservation;
                // TryRemove skips a timestamp that another call has already taken since the
                // snapshot, so a pair is sent once.
                if(_latitudeValues.TryRemove(timestamp, out latitudeObservation)&&
                    _longitudeValues.TryRemove(timestamp, out longitudeObservation))
                {
                    GeographicPoint geoPoint = new GeographicPoint((double)latitudeObservation.Value.Value, (double)longitudeObservation.Value.Value);

                    // Keeps the latitude and longitude sources on the point so consumers can trace
                    // each coordinate.
                    GeographicPointObservation observation = new GeographicPointObservation(geoPointSource, timestamp, geoPoint)
                    {
                        LatitudeSource = latitudeObservation.Source,
                        LongitudeSource = longitudeObservation.Source,
                    };
                    observations.Add(observation);
                    // Sent to the hub before local subscribers are notified.
                    _dataProvider.InvokeObservation(observation);
                    GeographicPointObservationMade?.Invoke(this, new ObservationEventArgs() {Observation = observation});
                }
            }
        }

        public override void Dispose()
        {
            // Provider is disposed first, then the base consumer connection.
            _dataProvider.Dispose();
            base.Dispose();
        }
    }
}
