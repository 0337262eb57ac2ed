/*
 * Extends DataConsumer to reference-count sensor registrations and cache the latest observation
 * for each source ID. Register counts every ID and then passes the full list to the base.
 * Deregister decrements each count and calls the base only for an ID whose count reaches zero,
 * dropping its cached observation at the same time. Observations from ObservationMade overwrite
 * the cache, which GetLatestObservation reads.
 */
using NLog;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CALLAREL.DataDisseminator
{
    public class SensorDataManager : DataConsumer
    {
        /// <summary>
        /// Holds the number of outstanding registrations per source ID. Any ID present here is
        /// reported as monitored.
        /// </summary>
        private ConcurrentDictionary<Guid, int> _currentlyMonitoredCounts;
        private ConcurrentDictionary<Guid, Observation> _currentSensorValues;

        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public SensorDataManager(string clientName, string baseUrl = "https://localhost", string hubName = "DataHub") : base(clientName, baseUrl, hubName)
        {
            _logger.Debug("Creating SensorDataManager for DataHub located at: " + baseUrl);
            _currentlyMonitoredCounts = new ConcurrentDictionary<Guid, int>();
            _currentSensorValues = new ConcurrentDictionary<Guid, Observation>();
            ObservationMade += SensorDataManager_ObservationMade;
        }

        public bool IsBeingMonitored(Guid id)
        {
            return _currentlyMonitoredCounts.ContainsKey(id);
        }
        private void SensorDataManager_ObservationMade(object sender, ObservationEventArgs e)
        {
            var obs = e.Observation;
            // The last observation received wins. The cache is filled for any source ID that
            // arrives, not only for IDs counted as registered.
            _currentSensorValues.AddOrUpdate(obs.Source.Id, obs, (key, oldValue) => obs);
        }
        /// <summary>
        /// The count for each ID is incremented atomically. A duplicate ID within one array is counted
        /// twice.
        /// </summary>
        public override void Register(SourceId[] ids, Action<bool> callback)
        {
            foreach (var id in ids.Select(s => s.Id))
            {
                _currentlyMonitoredCounts.AddOrUpdate(id, 1, (key, oldValue) => oldValue + 1);
            }
            base.Register(ids, callback);
        }

        public override void Deregister(SourceId[] ids)
        {
            foreach (var id in ids)
            {
                // Example: an ID registered twice holds 2. The first Deregister leaves 1 and does
                // nothing more. The second reaches 0, removes the ID from both dictionaries and
                // deregisters it from the base once, using a cloned SourceId.
                int curCount = _currentlyMonitoredCounts.AddOrUpdate(id.Id, -1, (key, oldValue) => oldValue - 1);
                if (curCount == 0)
                {
                    _logger.Info($"All references to sensor {id.Id} have been de-registered, removing it from the in-memory dictionaries");
                    _currentlyMonitoredCounts.TryRemove(id.Id, out curCount);
                    Observation obs;
                    _currentSensorValues.TryRemove(id.Id, out obs);
                    base.Deregister(new SourceId[] { id.Clone() });
                }
            }
        }
        public Observation GetLatestObservation(Guid id)
        {
            Observation o;
            if (_currentSensorValues.TryGetValue(id, out o))
                return o;
            else
            {
                _logger.Warn("Attempt to get latest observation for sensor id '{0}' but no value found", id);
                // Null means no observation has arrived for this ID, or its entry was dropped when
                // its last registration was removed.
                return null;
            }
        }

        public override void Dispose()
        {
            // Detaches the cache handler before the base class disposes.
            ObservationMade -= SensorDataManager_ObservationMade;
            base.Dispose();
        }
    }
}
