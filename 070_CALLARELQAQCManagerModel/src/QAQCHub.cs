/*
 * A SignalR hub that relays QAQC observations to client groups keyed by source id. Clients join
 * groups through the Register methods, and each group is named by a sensor's Id string. A client
 * can also join the all-sources group, named by the empty Guid's string. ObservationMade rebuilds
 * an observation from its flat arguments and pushes it through the static SendOnObservationMade.
 * Because that method uses HubContext, callers without a hub instance can use it too. Reference
 * data sources are held in a static field shared by every hub instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using NLog;
using CALLAREL.DataManagerModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.SignalR;

namespace CALLAREL.QAQCManagerModel
{
	public class QAQCHub : CallarelHub<QAQCHub>
	{
		/// <summary>
		/// ObservationMade fans out per-field observations only when functionId equals this value.
		/// </summary>
		private const int TimesourceFunction = 7;
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		private IQaqcDataManager _dataManager { get; set; }

		private static IReferenceDataSources _refDataSources ;

		public QAQCHub( IQaqcDataManager dm, IReferenceDataSources refDataSources)
		{
			_logger.Debug("Initializing QAQC Hub");
			_dataManager = dm;
			// Goes through the setter, so once a non-null value is stored, hubs built later leave
			// it unchanged.
			ReferenceDataSources = refDataSources;
		}

		#region send messages to certain requestors

		public static Task SendOnObservationMade(string group, Observation data)
		{
			_logger.Debug("Sending observation to {0} from source {1}", group, data.Source.Id);
			// Counts every send, including each per-field send, and is exposed through Count.
			_counter++;
			// Every observation also goes to the all-sources group, but only the task for the
			// named group is returned to the caller.
			HubContext.Clients.Group(_AllSourcesGroup).OnObservationMade(data);
			return HubContext.Clients.Group(group).OnObservationMade(data);
		}

		public static Task SendOnQAQCDefinitionChanged(SourceId changed)
		{
			_logger.Info("Sending Quality Definition for {0}", changed);
			return HubContext.Clients.Group(changed.Id.ToString()).OnDataSourceChanged(changed);
		}

		public static Task SendOnQAQCDefinitionChanged(Guid changed)
		{
			_logger.Info("Sending Quality Definition for {0}", changed);
			// Wraps the bare Guid in a SourceId of unknown type, so clients receive the same shape
			// as the SourceId overload sends.
			SourceId qualityDef = SourceIdFactory.Unknown(changed);  
			return HubContext.Clients.Group(changed.ToString()).OnDataSourceChanged(qualityDef);
		}

		private static ulong _counter = 0;

		public static ulong Count
		{
			get { return _counter; }
		}


		public static void UpdateRefDataSourcesAfterPublish(IReferenceDataSources referenceDataSources)
		{
			ReferenceDataSources = referenceDataSources;
			// The assignment is ignored once a value is stored, so UpdateAfterPublish runs on the
			// instance stored first, which need not be the argument.
			ReferenceDataSources.UpdateAfterPublish();
		}

		private static readonly string _AllSourcesGroup = Guid.Empty.ToString();
		private static IReferenceDataSources ReferenceDataSources
		{
			get { return _refDataSources; }
			set
			{
				if (_refDataSources == null)
					_refDataSources = value;
			}
		}

		#endregion

		public bool ObservationMade(string valueAsString, DateTime timestamp, SourceId source, int functionId, int severity, Guid qualityDefinitionId, string displayName, Guid sourceId, Guid messageDefinitionId, string triggerMessage, ConcurrentDictionary<Guid, string> triggerDataFieldDefIds, decimal messageId, ConcurrentDictionary<Guid, string> qualityDatafieldObservations)
		{
			_logger.Trace("QAQC Observation made from {0} at {1}: {2} ({3})", source.Id, timestamp, valueAsString, source.SourceType);
			Observation observation;
			// Only QualityMessage sources carry severity, trigger and definition data; any other
			// source type becomes a plain StringObservation, and the extra arguments are ignored.
			if (source.SourceType == SourceType.QualityMessage)
			{
				observation = new QualityMessageObservation(source, timestamp, valueAsString, messageId)
				{
					FunctionId = functionId,
					DisplayName = displayName,
					QualityDefinitionId = qualityDefinitionId,
					MessageDefinitionId = messageDefinitionId,
					TriggerDataFieldDefIds = triggerDataFieldDefIds,
					TriggerMessage =triggerMessage,
					Severity = severity
				};
			}

			else
			{
				observation = new StringObservation(source, timestamp, valueAsString);
			}

			SendOnObservationMade(observation.Source.Id.ToString(), observation);
			// For example, a quality message with function 7 and two entries in
			// qualityDatafieldObservations triggers three sends: one to the source group and one
			// to each field-key group, each also copied to the all-sources group;
			// qualityDatafieldObservations must be non-null in this case.
			if (functionId == TimesourceFunction && observation.Source.SourceType == SourceType.QualityMessage)
			{
				foreach (KeyValuePair<Guid, string> observationDatafield in qualityDatafieldObservations)
				{
					QualityDataFieldObservation qualityDataFieldObservation =
						new QualityDataFieldObservation(SourceIdFactory.DataField(observationDatafield.Key), timestamp, observationDatafield.Value)
						{
							FunctionId = functionId,
							QualityDefinitionId = qualityDefinitionId,
							QualityDatafieldId = observationDatafield.Key
						};
					SendOnObservationMade(observationDatafield.Key.ToString(), qualityDataFieldObservation);
				}
			}

			// Returns true once the sends have been started.
			return true;
		}

		public bool RegisterQAQCClient(SourceId[] sensors)
		{
			_logger.Info("client {0} registering for {1} sensor sources", Context.ConnectionId, sensors.Length);
			foreach (SourceId sensor in sensors)
				Groups.Add(Context.ConnectionId, sensor.Id.ToString());
			return true;
		}
		public void DeregisterQAQCClient(SourceId[] sensors)
		{
			_logger.Info("client {0} de-registering for {1} sensor sources", Context.ConnectionId, sensors.Length);
			foreach (SourceId sensor in sensors)
				Groups.Remove(Context.ConnectionId, sensor.Id.ToString());
		}
		public bool RegisterQAQCDataClient(SourceId[] sensors)
		{
			_logger.Info("client {0} registering for {1} QAQC data", Context.ConnectionId, sensors.Length);
			foreach (SourceId sensor in sensors)
				Groups.Add(Context.ConnectionId, sensor.Id.ToString());
			return true;
		}

		public bool RegisterForAllUpdates()
		{
			_logger.Info("client " + Context.ConnectionId + " registering for all sources");
			Groups.Add(Context.ConnectionId, _AllSourcesGroup);
			return true;
		}

		public HistoricalResponse RequestDataSet(DatasetRequest request)
		{
			_logger.Info("client {0} requesting history for {1} sources", Context.ConnectionId, request.FieldIds.Length);
			return new HistoricalResponse()
			{
				BaseUrl = _dataManager.BaseRetrievalUrl,
				Code = _dataManager.GenerateHistoricalDataSetCode(request)
			};
		}

		public void DeregisterDataClient(SourceId[] sensors)
		{
			_logger.Info("client {0} deregistering for {1} sensor sources", Context.ConnectionId, sensors.Length);
			foreach (SourceId sensor in sensors)
				Groups.Remove(Context.ConnectionId, sensor.Id.ToString());
		}
	}
}
