/*
 * Picks the message parser for a message by its timestamp. The timestamp is matched against date
 * ranges built from the repository's configuration releases to find a release id. Each release id
 * maps to one cached ConfigurationParser, which in turn caches one IMessageParser per message
 * definition id. Both caches keep Lazy values in a ConcurrentDictionary, so each parser is built
 * once per key even when threads race in GetOrAdd. The range list is shared between lookups and
 * ConfigurationChanged, and both lock on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using NLog;

namespace CALLAREL.Parsing.Models
{
    
    public class ConfigurationParser
    {
        private readonly DeviceConfigurationModel _deviceConfig;
        private readonly ConcurrentDictionary<Guid, Lazy<IMessageParser>> _parsers = new ConcurrentDictionary<Guid, Lazy<IMessageParser>>();

        public ConfigurationParser(DeviceConfigurationModel deviceConfig)
        {
            _deviceConfig = deviceConfig;
        }

        public IMessageParser GetParser(Guid messageDefinitionId)
        {
            // GetOrAdd may run the factory on several threads, but only the stored Lazy is read,
            // so MessageParser.Create runs once per message definition id.
            return _parsers.GetOrAdd(messageDefinitionId, k => new Lazy<IMessageParser>(() => MessageParser.Create(_deviceConfig.ConfigModels[k] as MessageDefinitionModel))).Value;
        }
    }


    /// <summary>
    /// A factory for obtaining configuration-specific parsers for messages.
    /// </summary>
    public class ConfigurationParsers
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IDeviceConfigurationRepository _deviceConfigRepository;
        private readonly ConcurrentDictionary<Guid, Lazy<ConfigurationParser>> _configParsers = new ConcurrentDictionary<Guid, Lazy<ConfigurationParser>>();
        private readonly List<DateRangeModel> _ranges;
        /// <summary>
        /// Set only while ConfigurationChanged holds the monitor.
        /// </summary>
        private bool _lockTaken = false;

        public ConfigurationParsers(IDeviceConfigurationRepository deviceConfigRepository)
        {
            _deviceConfigRepository = deviceConfigRepository;
            var ranges = ConfigurationUtils.GetConfigRanges(_deviceConfigRepository.ConfigurationReleases);
            // Kept sorted by StartDate: lookups take the earliest matching range, and
            // ConfigurationChanged treats the last entry as the latest release.
            _ranges = ranges.OrderBy(x => x.StartDate).ToList();
        }

        internal List<DateRangeModel> ConfigurationRanges { get { return _ranges; } }

        private ConfigurationParser GetConfigurationParser(DateTime timestamp)
        {
            Guid releaseId;
            // Ranges are sorted by StartDate, so among overlapping ranges the earliest start
            // wins. First throws InvalidOperationException when no range contains the timestamp.
            lock (_ranges)
            {
                releaseId = _ranges.Where((x) => x.Contains(timestamp)).Select((x) => x.XmlReleaseId).First();
            }
            // One ConfigurationParser per release id; the device configuration is fetched from the
            // repository only on the first request for that release.
            return _configParsers.GetOrAdd(releaseId, k => new Lazy<ConfigurationParser>(() => new ConfigurationParser(_deviceConfigRepository.GetDeviceConfiguration(k)))).Value;
        }

        public IMessageParser GetParser(Guid messageDefinitionId, DateTime timestamp)
        {
            return GetConfigurationParser(timestamp).GetParser(messageDefinitionId);
        }

        internal void ConfigurationChanged()
        {
            _logger.Trace("Updating configuration ranges and adding new parser for current config");
            var currentConfig = _deviceConfigRepository.CurrentConfigurationRelease;
            try
            {
                // Enter sets _lockTaken only once the monitor is acquired, so the finally block
                // exits only a monitor this call holds.
                System.Threading.Monitor.Enter(_ranges, ref _lockTaken);
                if (_ranges.Count > 0)
                {
                    // DateRangeModel is immutable, so the last range is replaced rather than
                    // edited. Its end becomes 1 ms before the new release so that Contains,
                    // inclusive at both ends, never matches both ranges at the release instant.
                    // Example: last range [S, open) and a release at T give [S, T-1ms] and a new
                    // [T, open).
                    var lastRange = _ranges[_ranges.Count - 1];
                    _ranges.RemoveAt(_ranges.Count - 1);
                    _ranges.Add(new DateRangeModel(lastRange.XmlReleaseId, lastRange.StartDate, currentConfig.ReleaseTimestamp.AddMilliseconds(-1)));
                }
                // With no prior ranges, only this open-ended range is added.
                _ranges.Add(new DateRangeModel(currentConfig.XmlReleaseID, currentConfig.ReleaseTimestamp));
            }
            finally
            {
                if (_lockTaken)
                {
                    System.Threading.Monitor.Exit(_ranges);
                    _lockTaken = false;
                }
            }
        }
    }

    public class DateRangeModel
    {
        public DateRangeModel(Guid xmlReleaseId, DateTime startDate, DateTime? endDate = null)
        {
            XmlReleaseId = xmlReleaseId;
            StartDate = startDate;
            EndDate = endDate;
        }

        public Guid XmlReleaseId { get; }

        public DateTime StartDate { get; }

        public DateTime? EndDate { get; }

        public bool Contains(DateTime timestamp)
        {
            // Both bounds are inclusive; a null EndDate leaves the range open to every later
            // timestamp.
            return StartDate <= timestamp && (EndDate.HasValue ? EndDate.Value >= timestamp : true);
        }

        public override string ToString()
        {
            return String.Format("{0}, {1}, {2}", XmlReleaseId, StartDate, EndDate);
        }
    }
}
