using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.SignalR;
using CALLAREL.Spatial;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.DataManagerModel
{
    /// <summary>
    /// SignalR hub that relays observations and source-state changes to client groups. Group names
    /// are either the fixed constants below or a source Id formatted as a GUID string, so senders
    /// and registrations must format Ids the same way.
    /// </summary>
    public class DataHub : CallarelHub<DataHub>
    {
        #region Logging
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Server to Client Commands
        public Task SendOnDataSourceDefinitionChanged(Guid changed)
        {
            _logger.Info($"Sending data source definition for source id {changed}");

            // Used when the caller has no source type to report, so clients receive an
            // unknown-typed id for the changed source.
            var type = SourceIdFactory.Unknown(changed);

            // Reaches connections that joined the source's group through RegisterDataClient or
            // RegisterForSourceMessageFaultChanged, since both name groups by Id.ToString().
            return HubContext.Clients.Group(changed.ToString()).OnDataSourceChanged(type);
        }
        public Task SendOnDataSourceDefinitionChanged(Guid changed, SourceType type, string displayName)
        {
            _logger.Info($"Sending data source definition for source id {changed}");

            var sourceId = SourceIdFactory.Create(type, changed);

            return HubContext.Clients.Group(changed.ToString()).OnDataSourceChanged(sourceId);
        }
        public Task SendOnSecondaryCatRefDataSourceChanged(Guid messageDefID, bool isFaulted)
        {
            return HubContext.Clients.Group(REF_SECONDARY_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnSecondaryCatRefDataSourceChanged(messageDefID, isFaulted);
        }
        public Task SendOnCatRefDataSourceChanged(DataFieldCategorySourceId changedCatRefSourceId, DataFieldSourceId oldOriginatingDataFieldSourceId, DataFieldSourceId newOriginatingDataFieldSourceId, bool isFaulted)
        {
            // Either originating source may be null: old null means the category had no ref data
            // source, new null means it no longer has one.
            _logger.Info($@"The originating data source for data field category {changedCatRefSourceId.DisplayName} has changed from {oldOriginatingDataFieldSourceId?.Id.ToString() ?? "null (no ref data source)"} to {newOriginatingDataFieldSourceId?.Id.ToString() ?? "null (no ref data source exists for the category anymore)"}.");

            // Notify any listeners on this specific cat ref source of the change as well
            HubContext.Clients.Group(changedCatRefSourceId.Id.ToString()).OnCatRefDataSourceChanged(changedCatRefSourceId, oldOriginatingDataFieldSourceId, newOriginatingDataFieldSourceId, isFaulted);

            // A connection in both the per-category group and the broad group receives this change
            // twice. Only the Task of the broad-group send is returned.
            return HubContext.Clients.Group(REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnCatRefDataSourceChanged(changedCatRefSourceId, oldOriginatingDataFieldSourceId, newOriginatingDataFieldSourceId, isFaulted);
        }
        public Task SendOnRefSourceMessageFaulted(Guid messageDefinitionID)
        {
            _logger.Trace($"OnRefSourceMessageFaulted being triggered on DataHub for Message Definition {messageDefinitionID}");

            // The shared fault state is updated before clients are told, so anything they query
            // afterwards already reflects the fault.
            _refDataSources.SetFaulted(messageDefinitionID);

            return HubContext.Clients.Group(REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnRefSourceMessageFaulted(messageDefinitionID);
        }
        public Task SendOnRefSourceMessageRestored(Guid messageDefinitionID)
        {
            _logger.Trace($"OnRefSourceMessageRestored being triggered on DataHub for Message Definition {messageDefinitionID}");

            // Same order as SendOnRefSourceMessageFaulted: restore the state first, then notify.
            _refDataSources.RestoreFaulted(messageDefinitionID);

            return HubContext.Clients.Group(REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnRefSourceMessageRestored(messageDefinitionID);
        }
        #endregion

        #region Client to Server Methods
        private const string SENSOR_UPDATE_GROUP = "SensorUpdateClients";
        private const string KEEP_ALIVE_PROVIDER_GROUP = "SensorKeepAliveProviders";
        private const string REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP = "RefSourceMsgFaultedStateChangedClients";
        private const string REF_SECONDARY_SRC_MSG_FAULTED_STATE_CHANGED_GROUP = "RefSecondarySourceMsgFaultedStateChangedClients";

        private readonly IReferenceDataSources _refDataSources;

        #region static members
        /// <summary>
        /// Number of observations relayed to clients.
        /// </summary>
        private static ulong _counter = 0;
        #endregion

        /// <summary>
        /// Members of this group get every relayed observation (see SendOnObservationMade). It is
        /// named from a GUID like the per-source groups.
        /// </summary>
        private static readonly string _AllSourcesGroup = Guid.Empty.ToString();

        private readonly IDataManager _dataManager;

        public DataHub(IReferenceDataSources refDataSources, IDataManager dataManager)
        {
            _logger.Debug("Initializing DataHub");

            _refDataSources = refDataSources;
            _dataManager = dataManager;
        }

        /// <summary>
        /// The stored observations of a source since a time, for a client catching up
        /// (058 DataConsumer.ObservationsSince).
        /// </summary>
        public ObservationSet ObservationsSince(SourceId sensor, DateTime lastReceived)
        {
            // The window ends at DateTime.UtcNow, so lastReceived should be given in UTC for the
            // range to line up.
            return _dataManager.GetObservations(sensor, lastReceived, DateTime.UtcNow);
        }

        public static ulong Count
        {
            get { return _counter; }
        }

        /// <summary>
        /// Triggered by client upon connection to join the group that will get notifications regarding source data (adding/renaming/changing)
        /// </summary>
        /// <returns></returns>
        public bool RegisterSourceChangedClient()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering as source changed client -- adding to group SensorUpdateClients");
            Groups.Add(Context.ConnectionId, SENSOR_UPDATE_GROUP);
            return true;
        }

        /// <summary>
        /// Triggered by client upon connection to join the group that will get notifications regarding reference sources
        /// </summary>
        /// <returns></returns>
        public bool RegisterReferenceSourceClient()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering for all Reference Sources");

            Groups.Add(Context.ConnectionId, REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);

            // Goes to every member of the group, not only the caller.
            HubContext.Clients.Group(REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnRegisterReferenceSourceClientRegistered();

            return true;
        }

        /// <summary>
        /// Triggered by client upon connection to join the group that will get notifications regarding secondary reference sources
        /// </summary>
        /// <returns></returns>
        public bool RegisterSecondaryReferenceSourceClient()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering for all secondary Reference Sources");

            Groups.Add(Context.ConnectionId, REF_SECONDARY_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);

            HubContext.Clients.Group(REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP).OnRegisterReferenceSourceClientRegistered();

            return true;
        }

        /// <summary>
        /// The client connection has disconnect on, or after timeout.
        /// </summary>
        public void DeregisterRefSourcesClient()
        {

        }

        /// <summary>
        /// Register the calling client connection for notifications from specified reference sources regarding the state of their parse/process states will be reported.
        /// </summary>
        /// <returns></returns>
        public bool RegisterForSourceMessageFaultChanged(SourceId[] catRefSourceIds)
        {
            _logger.Info("Client " + Context.ConnectionId + " registering as a reference source message fault state changed client -- adding to group RefSourceMsgFaultedStateChangedClients");

            // Each category id becomes its own group, matching the group used by
            // SendOnCatRefDataSourceChanged. A null array throws here.
            foreach (var catId in catRefSourceIds)
                Groups.Add(Context.ConnectionId, catId.Id.ToString());

            Groups.Add(Context.ConnectionId, REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);

            return true;
        }

        /// <summary>
        /// Register the calling client connection for notifications from specified reference sources regarding the state of their parse/process states will be reported.
        /// </summary>
        /// <returns></returns>
        public bool RegisterForSecondarySourceMessageFaultChanged()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering all secondary reference source messages fault state changed client -- adding to group RefSecondarySourceMsgFaultedStateChangedClients");

            Groups.Add(Context.ConnectionId, REF_SECONDARY_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);

            return true;
        }

        /// <summary>
        /// Unregister the calling client connection for notifications from specified reference sources regarding the state of their parse/process states will be reported.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterForSecondarySourceMessageFaultChanged()
        {
            _logger.Info("Client " + Context.ConnectionId + " unregistering as a secondary reference source message fault state changed client -- removing from group RefSecondarySourceMsgFaultedStateChangedClients");

            Groups.Remove(Context.ConnectionId, REF_SECONDARY_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);

            return true;
        }

        /// <summary>
        /// Unregister the calling client connection for notifications from specified reference sources regarding the state of their parse/process states will be reported.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterForSourceMessageFaultChanged()
        {
            _logger.Info("Client " + Context.ConnectionId + " unregistering as a reference source message fault state changed client -- adding to group RefSourceMsgFaultedStateChangedClients");

            // Only the broad group is left. Per-category groups joined in
            // RegisterForSourceMessageFaultChanged keep this connection.
            Groups.Remove(Context.ConnectionId, REF_SRC_MSG_FAULTED_STATE_CHANGED_GROUP);
            return true;
        }


        /// <summary>
        /// Handler for the observation messages from processors, relays the observation to the clients passing in the source ID information
        /// </summary>
        /// <param name="messageJson">A Json string that represents the realized message observation, of type <see cref="MessageObservation"/>></param>
        /// <param name="dataFieldsJson">A Json string that represents the realized field observations, of type <see cref="DataFieldObservation[]"/></param>
        /// <param name="catRefFieldsJson">A Json string that represents the realized category reference field observations, of type <see cref="CategoryReferenceDataFieldObservation[]"/></param>
        /// <returns></returns>
        public bool MessageObservationMade(string messageJson, string dataFieldsJson, string catRefFieldsJson)
        {
            // The message observation is relayed before any of its field observations.
            var msgObs = JsonConvert.DeserializeObject<MessageObservation>(messageJson);
            _logger.Trace($"Message observation made from {msgObs.Source.Id} at {msgObs.Timestamp}: {msgObs.AsValueString}");

            SendOnObservationMade(msgObs.Source.Id.ToString(), msgObs);

            //Deserialize the other observations to the correct types
            JArray dataFieldsArray = (JArray)JsonConvert.DeserializeObject(dataFieldsJson);
            // dataFieldsJson must be a JSON array, or this cast throws. Each element needs a
            // "$type" entry naming its concrete type.
            foreach (JToken jtk in dataFieldsArray)
            {
                Type t = jtk["$type"].ToObject<Type>();
                // Elements whose type is unknown or not an Observation are skipped without error.
                if (t == null || !typeof(Observation).IsAssignableFrom(t))
                    continue;
                // Deserialized as the concrete subtype so clients receive the full observation,
                // not just the base fields.
                var obs = (Observation)jtk.ToObject(t);

                SendOnObservationMade(obs.Source.Id.ToString(), obs);
            }

            dataFieldsArray = (JArray)JsonConvert.DeserializeObject(catRefFieldsJson);
            foreach (JToken jtk in dataFieldsArray)
            {
                Type t = jtk["$type"].ToObject<Type>();
                if (t == null || !typeof(Observation).IsAssignableFrom(t))
                    continue;
                var obs = (Observation)jtk.ToObject(t);

                // "D" gives the same hyphenated format as the parameterless ToString(), so these
                // go to the same groups as the data field observations.
                SendOnObservationMade(obs.Source.Id.ToString("D"), obs);
            }
            // True is returned whenever no exception was thrown. Skipped elements do not change
            // the result.
            return true;
        }

        /// <summary>
        /// Observation of a geopoint by a data source, geopoints must always have a Lat and Lon
        /// </summary>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        /// <param name="z">Nullable altitude, generally in hae within accuracy limits</param>
        /// <param name="m">Nullable measure, for some purposes of time, distance, other measurements</param>
        /// <param name="timestamp">time of the observation</param>
        /// <param name="source">Source ID of the calling sensor</param>
        /// <returns>True, unless there is an exception thrown that prevents the the observations from reaching clients.</returns>
        public bool GeoPointObservationMade(double latitude, double longitude, double? z, double? m, DateTime timestamp, SourceId source)
        {
            _logger.Trace($"GeographicPointObservation made from {source} at {timestamp}: Lat {latitude}, Lon {longitude} ({source.SourceType})");

            // z and m stay null when not supplied. Only latitude and longitude are required.
            var point = new GeographicPoint(latitude, longitude, z, m);

            var obs = new GeographicPointObservation(source, timestamp, point);

            SendOnObservationMade(obs.Source.Id.ToString(), obs);

            return true;
        }


        /// <summary>
        /// Triggered by the data provider or processor to make themselves available for querying by clients, only the source ids are transmitted, not sensor objects.
        /// </summary>
        /// <param name="sensors"></param>
        /// <returns></returns>
        public bool RegisterDataClient(SourceId[] sensors)
        {
            _logger.Info($"Client {Context.ConnectionId} registering for {sensors.Length} sensor sources");

            foreach (SourceId sensor in sensors)
                Groups.Add(Context.ConnectionId, sensor.Id.ToString());

            // Tells source-changed clients which ids are now available. Deregistering sends no
            // matching notice.
            HubContext.Clients.Group(SENSOR_UPDATE_GROUP).OnSourceIdsRegistered(sensors);

            return true;
        }

        /// <summary>
        /// Clients can call on the server directly to register for all messages, but it's a bad idea.
        /// </summary>
        /// <returns></returns>
        public bool RegisterForAllUpdates()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering for all sources");

            // After this the connection receives every observation from every source, which is why
            // direct use is discouraged.
            Groups.Add(Context.ConnectionId, _AllSourcesGroup);

            HubContext.Clients.Group(SENSOR_UPDATE_GROUP).OnAllSourceIdsRegistered();

            return true;
        }

        public void DeregisterDataClient(SourceId[] sensors)
        {
            _logger.Info($"Client {Context.ConnectionId} deregistering for {sensors.Length} sensor sources");

            // Only group membership is removed. Source-changed clients are not told.
            foreach (SourceId sensor in sensors)
                Groups.Remove(Context.ConnectionId, sensor.Id.ToString());
        }

        /// <summary>
        /// Register the calling client connection as a Keep Alive request provider
        /// </summary>
        /// <returns></returns>
        public bool RegisterForKeepAliveRequests()
        {
            _logger.Info("Client " + Context.ConnectionId + " registering to receive keep alive requests -- adding to group SensorKeepAliveProviders");
            Groups.Add(Context.ConnectionId, KEEP_ALIVE_PROVIDER_GROUP);
            return true;
        }

        /// <summary>
        /// Called by any client that would like to indicate to the CALLAREL that the calling sensors are still available.
        /// </summary>
        /// <param name="sensors">The source IDs</param>
        public void KeepAlive(SourceId[] sensors)
        {
            _logger.Info($"Client {Context.ConnectionId} sending KeepAlive for {sensors.Length} sensor data sources");

            // Only forwards the ids to keep-alive providers. No group membership changes here.
            HubContext.Clients.Group(KEEP_ALIVE_PROVIDER_GROUP).OnKeepAliveSent(sensors);
        }
        #endregion

        #region Private Methods
        private Task SendOnObservationMade(string group, Observation data)
        {
            _logger.Debug($"Sending observation to {group} from source {data.Source.Id}");
            // Counted once per observation, even though the observation goes out to two groups.
            _counter++;

            // Push to the "all" group for observations regardless
            HubContext.Clients.Group(_AllSourcesGroup).OnObservationMade(data);

            // Push to the source specific group
            return HubContext.Clients.Group(group).OnObservationMade(data);
        }
        #endregion

    }
}
