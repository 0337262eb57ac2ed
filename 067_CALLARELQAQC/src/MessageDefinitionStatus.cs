/*
 * Tracks the combined quality severity of one message definition from the severities of its
 * quality definitions, and reports changes through a callback. AddQualityDefinitions creates one
 * QualityDefinitionStatus per supported quality function, and each child holds UpdateMessageStatus
 * as its callback. UpdateQualityDefinition stores an incoming observation's severity on the
 * matching child, then either re-evaluates at once or restarts that child's timer.
 * UpdateMessageStatus folds the children into Normal or Error and calls the injected acquisition
 * callback only when that result changes.
 */
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CALLAREL.QAQC
{
    public class MessageDefinitionStatus
    {
        /// <summary>
        /// Combined severity as last computed by UpdateMessageStatus; it starts Normal and is only
        /// ever set to Normal or Error.
        /// </summary>
        private QualitySeverities _severity = QualitySeverities.Normal;
        private int _nmeaCheckDuration;
        private int _rangeErrorDuration;
        /// <summary>
        /// Invoked with the triggering observation whenever the combined severity flips;
        /// OutputManager passes its UpdateACQ here.
        /// </summary>
        private Func<QualityMessageObservation, Task<bool>> _updateAcq;

        public MessageDefinitionStatus(Guid messageDefId, int rangeErrorDuration, int nmeaCheckDuration, Func<QualityMessageObservation, Task<bool>> updateAcq)
        {
            _nmeaCheckDuration = nmeaCheckDuration;
            _rangeErrorDuration = rangeErrorDuration;
            _updateAcq = updateAcq;
            MessageDefinitionId = messageDefId;
            QualityDefinitionStatuses = new ConcurrentDictionary<Guid, QualityDefinitionStatus>();
        }

        public QualitySeverities Severity { get { return _severity; } }

        public ConcurrentDictionary<Guid, QualityDefinitionStatus> QualityDefinitionStatuses { get; set; }

        public Guid MessageDefinitionId { get; set; }

        public IConfigModel ConfigModel { get; set; }

        public void AddQualityDefinitions(int qualityFunctionId, Guid qualityDefinitionsId)
        {
            QualityDefinitionStatus qualityDef = null;
            // Function ids other than the three handled leave qualityDef null, so that definition
            // is not tracked; NmeaCheck and Range get their configured duration, Timeout gets
            // none.
            switch (qualityFunctionId)
            {
                case (int)QualityFunctions.NmeaCheck:
                    qualityDef = new QualityDefinitionStatus(_nmeaCheckDuration, UpdateMessageStatus) { QualityDefinitionId = qualityDefinitionsId };
                    break;
                case (int)QualityFunctions.Range:
                    qualityDef = new QualityDefinitionStatus(_rangeErrorDuration, UpdateMessageStatus) { QualityDefinitionId = qualityDefinitionsId };
                    break;
                case (int)QualityFunctions.Timeout:
                    qualityDef = new QualityDefinitionStatus(UpdateMessageStatus) { QualityDefinitionId = qualityDefinitionsId };
                    break;
                default:
                    break;
            }
            // TryAdd keeps the first status registered under an id, so a repeated id is ignored.
            if (qualityDef != null)
                QualityDefinitionStatuses.TryAdd(qualityDefinitionsId, qualityDef);
        }

        async Task<bool> UpdateMessageStatus(QualityMessageObservation observation)
        {
            if (observation == null)
                return false;

            QualitySeverities severity = QualitySeverities.Normal;

            // Any child at Error makes the whole message Error; every other child severity counts
            // as Normal.
            foreach(QualityDefinitionStatus qualityDefStatus in QualityDefinitionStatuses.Values)
            {
                if (qualityDefStatus.Severity.Equals(QualitySeverities.Error))
                {
                    severity = QualitySeverities.Error;
                }
            }

            // Once the first test passes, both values can't be Normal, so the whole expression is
            // true exactly when the severity changes, e.g. Normal to Error or Error back to
            // Normal.
            var updateStatus = _severity != severity &&
                                    (!(severity == QualitySeverities.Normal &&
                                        _severity == QualitySeverities.Normal) &&
                                    (severity != QualitySeverities.Normal || _severity != QualitySeverities.Normal));
            
            _severity = severity;
            if (updateStatus)
            {
                await _updateAcq(observation);
            }
            return updateStatus;
        }

        public void UpdateQualityDefinition(QualityMessageObservation observation)
        {
            QualityDefinitionStatus status;
            if (QualityDefinitionStatuses.TryGetValue(observation.QualityDefinitionId, out status))
            {
                // Observations for untracked quality definitions, and repeats of the child's
                // current severity, do nothing.
                if ((int)status.Severity != observation.Severity)
                {
                    status.Severity = (QualitySeverities)observation.Severity;

                    switch(observation.FunctionId)
                    {
                        // Timeout results re-evaluate the combined severity immediately, while
                        // NmeaCheck and Range restart the child's timer with the observation;
                        // other function ids only store the new severity.
                        case (int)QualityFunctions.Timeout:
                            UpdateMessageStatus(observation);
                            break;
                        case (int)QualityFunctions.NmeaCheck:
                        case (int)QualityFunctions.Range:
                            status.StopTimer();
                            status.StartTimer(observation);
                            break;
                    }
                }
            }
        }
    }
}
