/*
 * Finds the message parser for a message definition as of a timestamp and hands the message to it.
 * Lookups go through a ConfigurationParsers instance built from the repository in the constructor.
 * When no parser exists for that timestamp, the code retries with the start date of an earlier
 * configuration range. ConfigurationChanged resets both the parser cache and the static
 * SourceIdExtensions lookups, so later calls rebuild them against the new configuration.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing.Models;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core;
using System.Linq;

namespace CALLAREL.Parsing
{
    public class ObservationParser : IObservationParser
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDeviceConfigurationRepository _deviceConfigurationRepository;

        private readonly ConfigurationParsers _parsers;

        public ObservationParser(IDeviceConfigurationRepository deviceConfigurationRepository)
        {
            _deviceConfigurationRepository = deviceConfigurationRepository;
            // All parser lookups and ConfigurationRanges come from this one shared instance.
            _parsers = new ConfigurationParsers(_deviceConfigurationRepository);
        }

        private IMessageParser getParser(Guid messageDefinitionId, DateTime timestamp)
        {
            return _parsers.GetParser(messageDefinitionId, timestamp);
        }

        public Observation[] Parse(MessageObservation message)
        {
            return safeGetMessageParser(message.Source.Id, message.Timestamp).Parse(message);
        }

        public Observation[] Parse(StringObservation message)
        {
            // Sources other than messages get an empty array instead of an exception.
            if (message.Source.SourceType != SourceType.Message)
            {
                //don't throw an exception; just return an empty set
                //this shouldn't ever happen, but will be generated for other source ids (e.g. data field categories)
                return new Observation[] { };
            }

            return Parse(new MessageObservation(message));
        }

        public Observation[] Parse(message message)
        {
            return safeGetMessageParser(message.message_definition_id, message.timestamp).Parse(message);
        }

        /// <summary>
        /// To be used when alerting the parser that the current configuration has changed.
        /// </summary>
        public void ConfigurationChanged()
        {
            _logger.Trace("Alerting ConfigurationParsers of configuration change");
            // Both caches must be cleared together, or data field category and units lookups could
            // still reflect the old configuration after parsers are rebuilt.
            _parsers.ConfigurationChanged();
            //This should really be in ConfigurationParsers, but this is quicker and easier
            SourceIdExtensions.ConfigurationChanged();
        }

        private IMessageParser safeGetMessageParser(Guid messageDefinitionId, DateTime timestamp)
        {
            try
            {
                return getParser(messageDefinitionId, timestamp);
            }
            catch(KeyNotFoundException kex)
            {
                _logger.Error(kex, $"Could not find a parser for Message Definition {messageDefinitionId} at {timestamp}.  This may be due to a lagging dropped message after a configuration publish.  Trying again using the previous configuration.");
                DateRangeModel range;
                // The lock guards the shared range list while it is read. The query takes the
                // range with the latest StartDate among those that ended at or before the
                // timestamp; for ranges A from t0 to t1 and B from t1 to t2, with a timestamp
                // after t2, B is chosen.
                lock (_parsers.ConfigurationRanges) range = _parsers.ConfigurationRanges.OrderByDescending(r => r.StartDate).Where(r => r.EndDate <= timestamp).FirstOrDefault();

                if (range == null)
                {
                    // With no earlier range there is no configuration to fall back to, so the
                    // lookup failure is reported as ObjectNotFoundException.
                    throw new ObjectNotFoundException($"Could not get a parser for Message Definition {messageDefinitionId} at {timestamp}");
                }

                try
                {
                    // Passing the range's StartDate selects that configuration's parser rather
                    // than the one current at the message's timestamp.
                    return getParser(messageDefinitionId, range.StartDate);
                }
                catch (KeyNotFoundException kex2)
                {
                    _logger.Error(kex2, $"Could not find a parser for Message Definition {messageDefinitionId} and {timestamp} using the previous configuration.");
                    throw new ObjectNotFoundException($"Could not get a parser for Message Definition {messageDefinitionId} at {timestamp}");
                }
            }
        }
    }
}
