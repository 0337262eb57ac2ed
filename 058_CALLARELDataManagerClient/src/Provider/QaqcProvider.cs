/*
 * Sends readings to the quality hub through a queued invoker. The constructor indexes each quality
 * definition and a copy of its data fields by definition ID. Connect creates and starts a single
 * InvokeQueue before connecting the base client, and both InvokeObservation overloads build
 * ObservationMade argument arrays and push them onto that queue. For quality message readings, the
 * definition's data fields decide whether the originating message is parsed, so trigger data field
 * values can be sent along. Connect must run before either overload, because the queue is only
 * created there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.DataManager.Client.Provider
{
    public class QAQCProvider : DataClient
    {
        public event Action<FailedQueuedCallEventArgs> FailedQueuedCall;

        /// <summary>
        /// Both dictionaries share the same definition ID keys, filled together in the constructor.
        /// </summary>
        private readonly Dictionary<Guid, QualityDefinition> _qaqcDefinitions = new Dictionary<Guid, QualityDefinition>();
        private readonly Dictionary<Guid, QualityDatafield[]> _qaqcDataFields = new Dictionary<Guid, QualityDatafield[]>();
        private readonly IObservationParser _parser;
        private InvokeQueue<bool> _observationQueue;
        
        public QAQCProvider(IObservationParser parser, List<QualityDefinition> qualityDefinitions, string clientName, string baseUrl = "https://localhost", string hubName = "QAQCHub")
            : base(baseUrl, hubName, clientName)
        {
            _parser = parser;
            foreach (QualityDefinition qualityDefinition in qualityDefinitions)
            {
                // Dictionary.Add throws on a repeated ID, so the list passed in must hold each
                // definition ID once.
                _qaqcDefinitions.Add(qualityDefinition.ID, qualityDefinition);
                // ToArray copies the field list as it stands at construction; later edits to the
                // definition's list are not seen here.
                _qaqcDataFields.Add(qualityDefinition.ID, qualityDefinition.QualityDatafields.ToArray());
            }
        }

        public override async System.Threading.Tasks.Task Connect()
        {
            // Leaving the conditional in here just in case something weird happens
            if (_observationQueue == null)
            {
                // The null check means a later Connect call reuses the existing queue instead of
                // starting a second one.
                _observationQueue = new InvokeQueue<bool>(this, CancellationToken, "QAQCProducerQueue", 10000);
                _observationQueue.Start(true);
                // Failed queued calls are raised again through this provider's own
                // FailedQueuedCall event.
                _observationQueue.FailedQueuedCall += OnFailedQueuedCall;
                InvokeQueues.Add(_observationQueue);
            }

            await base.Connect();
        }

        private void OnFailedQueuedCall(FailedQueuedCallEventArgs failedQueuedCallEventArgs)
        {
            FailedQueuedCall?.Invoke(failedQueuedCallEventArgs);
        }


        /// <summary>
        /// Invokes a change to the quality on the server's data hub
        /// </summary>
        public void InvokeObservation(Observation value)
        {
            if (value is QualityMessageObservation)
            {
                QualityMessageObservation qmo = value as QualityMessageObservation;

                QualityDefinition def = null;
                if (_qaqcDefinitions.ContainsKey(value.Source.Id))
                {
                    def = _qaqcDefinitions[value.Source.Id];
                }
                // A source ID with no known definition keeps this empty array, so no parsing
                // happens and an empty value dictionary is sent.
                QualityDatafield[] qualityDefDatafields = new QualityDatafield[0];
                if (_qaqcDataFields.ContainsKey(value.Source.Id))
                {
                    qualityDefDatafields = _qaqcDataFields[value.Source.Id];
                }

                ConcurrentDictionary<Guid, string> triggerDataFieldValues = new ConcurrentDictionary<Guid, string>();
                if (qualityDefDatafields.Length > 0)
                {
                    MessageObservation originatingMessage = value as MessageObservation;
                    Observation[] observations = _parser.Parse(originatingMessage);
                    if (observations.Length > 0)
                    {
                        // GroupBy keeps the first-seen order of sources and the order of readings
                        // within each group.
                        ObservationSet[] observationSets = observations.GroupBy(x => x.Source).Select(source => new ObservationSet(source.Key, source.AsEnumerable())).ToArray();
                        foreach (ObservationSet set in observationSets)
                        {
                            foreach (Observation obs in set.Observations)
                            {
                                // TryAdd keeps only the first value per data field ID. For
                                // example, readings for field A of "1" then "2" send "1".
                                triggerDataFieldValues.TryAdd(obs.Source.Id, obs.AsValueString);
                            }
                        }
                    }
                }

                // The hub reads these arguments by position: three common values, then the quality
                // details, then the trigger values.
                _observationQueue.SendInvokeToQueue(nameof(HubMethodName.ObservationMade),
                    new object[]
                    {
                        value.AsValueString,
                        value.Timestamp,
                        value.Source,

                        qmo.FunctionId,
                        qmo.Severity,
                        qmo.QualityDefinitionId,
                        qmo.DisplayName,
                        qmo.Source.Id,
                        qmo.MessageDefinitionId,
                        qmo.TriggerMessage,
                        qmo.TriggerDataFieldDefIds,
                        qmo.MessageId,
                        triggerDataFieldValues
                    });
            }
            else
            {
                // Plain readings send only the value string, the timestamp and the source.
                _observationQueue.SendInvokeToQueue(nameof(HubMethodName.ObservationMade),
                    new object[]
                    {
                        value.AsValueString,
                        value.Timestamp,
                        value.Source
                    });
            }
        }

        public void InvokeObservation(string data, DateTime timestamp, Guid sourceId, bool isDatafield=false)
        {
            SourceType sourceType;
            // The flag picks the source type used to build the source ID from the raw Guid.
            if (isDatafield)
            {
                sourceType = SourceType.DataField;
            }
            else
            {
                sourceType = SourceType.Message;
            }

            _observationQueue.SendInvokeToQueue(nameof(HubMethodName.ObservationMade),
                new object[]
                {
                    data,
                    timestamp,
                    SourceIdFactory.Create(sourceType, sourceId, "")
                });
        }

    }
}
