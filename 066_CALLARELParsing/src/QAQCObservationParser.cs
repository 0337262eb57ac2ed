using NLog;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.Parsing
{
    /// <summary>
    /// Like ObservationParser but for quality definitions: one parser per definition id, built on
    /// first use and kept until ConfigurationChanged.
    /// </summary>
    public class QAQCObservationParser : IObservationParser
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string _qualDefinitionListKey = "List";

        private readonly IQAQCDefinitionRepository _qaqcDefinitionRepository;
        private List<CALLAREL.QAQCModel.Definitions.QualityDefinition> _qaqcDefs;

        private readonly object _parserLock = new object();

        private readonly ConcurrentDictionary<Guid, IMessageParser> _parsers
        = new ConcurrentDictionary<Guid, IMessageParser>();

        /// <summary>
        /// The shared default cache, so the "List" key is visible to every user of
        /// MemoryCache.Default in the process.
        /// </summary>
        private readonly MemoryCache _cache = MemoryCache.Default;

        public QAQCObservationParser(IDeviceConfigurationRepository deviceConfigurationRepository
            , IQAQCDefinitionRepository qaqcDefinitionRepository)
        {
            _qaqcDefinitionRepository = qaqcDefinitionRepository;
        }

        private IMessageParser GetParser(Guid messageDefinitionId)
        {
            IMessageParser parser;

            //First check to see if there's already a parser loaded for this guid.  If so, use that one.
            if (!_parsers.TryGetValue(messageDefinitionId, out parser))
            {
                //for now, lock, second check to see if it is in the concurrent dictionary
                lock (_parserLock)
                {
                    _logger.Trace($"Generating {nameof(IMessageParser)} for MessageDefinition {messageDefinitionId}");
                    // Quality definitions are cached for one minute, so parsers built later can
                    // see a newer list than earlier ones.
                    var cacheMemory = _cache.Get(_qualDefinitionListKey);
                    List<CALLAREL.QAQCModel.Definitions.QualityDefinition> qualityDefinitions = cacheMemory as List<CALLAREL.QAQCModel.Definitions.QualityDefinition>;

                    //if it is not in the cache load from database and reset the cache with the retrieved items
                    if (qualityDefinitions == null)
                    {
                        _logger.Trace("Caching DeviceConfigurationModel using MemoryCache.Default");
                        qualityDefinitions = _qaqcDefinitionRepository.QualityDefinitions;
                        _cache.Add(_qualDefinitionListKey, qualityDefinitions, DateTimeOffset.Now.AddMinutes(1));
                    }

                    // GetOrAdd keeps a parser another thread added first; an unknown id passes
                    // null to Create, which throws ArgumentNullException.
                    parser = _parsers.GetOrAdd(messageDefinitionId, k => MessageParser.Create(qualityDefinitions.FirstOrDefault(q=> q.QualityDefinitionId ==messageDefinitionId)));
                }
            }

            return parser;
        }

        public Observation[] Parse(MessageObservation message)
        {
            return GetParser(message.Source.Id).Parse(message);
        }

        public Observation[] Parse(StringObservation message)
        {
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
            return GetParser(message.message_definition_id).Parse(message);
        }

        /// <summary>
        /// To be used when alerting the parser that the current configuration has changed.
        /// </summary>
        public void ConfigurationChanged()
        {
            _logger.Trace($"Clearing current parsers due to config change");
            // Parsers are rebuilt on next use from a freshly loaded definition list.
            _parsers.Clear();
            _cache.Remove(_qualDefinitionListKey);
            //This should really be in ConfigurationParsers, but this is quicker and easier
            SourceIdExtensions.ConfigurationChanged();
        }
    }
}
