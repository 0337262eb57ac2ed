#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System.Data.Entity;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

#endregion

namespace CALLAREL.DataManagerRepositories
{
    /// <summary>
    ///   Provides repository services for telemetry sources
    /// </summary>
    public class SourceRepository : ISourceRepository
    {
        #region Private members

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so LogCatRefDataSourceChange is serialized across every instance of this class,
        /// not just one.
        /// </summary>
        private static object _lockObj = new object();

        private readonly IDeviceConfigurationRepository _configurationRepository;
        private readonly IObservationParser _observationParser;
        /// <summary>
        /// Cached on first read of CurrentDevCfg; later changes in the configuration repository are
        /// not seen until the setter replaces or clears it.
        /// </summary>
        private volatile DeviceConfigurationModel _currentDevCfg = null;

        #endregion

        #region Constructors

        // created with constructor injection into IoC container
        /// <summary>
        /// Initializes a new instance of the <see cref="SourceRepository" /> class.
        /// </summary>
        /// <param name="confRep">The configuration repository.</param>
        /// <param name="observationParser">The factory to parse <see cref="MessageObservation"/>s into
        /// <see cref="Observation"/>s using the device configuration known to this class.</param>
        public SourceRepository(IDeviceConfigurationRepository confRep, IObservationParser observationParser)
        {
            this._configurationRepository = confRep;
            _observationParser = observationParser;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The Device Configuration Model that getters like GetMessageIdsUsingDatafield and GetConfigurationInfoFromId
        /// use.
        /// </summary>
        /// <remarks>
        /// This attribute allows this classes manipulation of the configuration set for these functions to be atomic. 
        /// </remarks>
        public DeviceConfigurationModel CurrentDevCfg
        {
            get
            {
                // Lazy fill: while the repository returns null the cache stays null and is queried
                // again next time.
                if (_currentDevCfg == null) _currentDevCfg = _configurationRepository.CurrentDeviceConfiguration;

                return _currentDevCfg;
            }
            set
            {
                _currentDevCfg = value;
            }
        }

        /// <summary>
        ///   Gets an array of sources by message identifiers given one or more datafield identifiers
        /// </summary>
        /// <param name="datafieldId">
        ///   The datafield id guid
        /// </param>
        /// <returns>
        ///   The array of <see cref="MessageSourceId" />s that utilizes the given datafield identifier
        /// </returns>
        public SourceId[] GetMessageIdsUsingDatafield(SourceId datafieldId)
        {
            if (datafieldId == null)
            {
                _logger.Warn("datafieldId is null");
                
                return new SourceId[0];
            }
            
            if (datafieldId.SourceType != SourceType.DataField)
            {
                _logger.Warn("Value is not a data field source id: " + datafieldId.Id, nameof(datafieldId));
                
                return new SourceId[0];
            }

            // An id missing from the configuration is logged and yields an empty array.
            var deviceConfiguration = _configurationRepository.CurrentDeviceConfiguration;
            ConfigModel dfModel = null;
            if (deviceConfiguration != null && !deviceConfiguration.ConfigModels.TryGetValue(datafieldId.Id, out dfModel))
            {
                _logger.Warn($"Data field not defined in configuration: {datafieldId.Id} datafieldId");

                return new SourceId[0];
            }

            var parentModels = dfModel?.Relationships
                .Where(x => x.Type == RelationshipType.OwnedBy)
                .Select(y => y.RelatedConfigModel);

            // Cast throws if any Composite parent is not a MessageDefinitionModel; a null
            // configuration makes the result null, not an empty array.
            var messageModels = parentModels?.Cast<MessageDefinitionModel>().Select(SourceIdFactory.Message).ToArray();
                
            return messageModels;
        }

        /// <summary>
        ///   Gets an array of data field ids given the message id
        /// </summary>
        /// <param name="messageSource">
        ///   The message id
        /// </param>
        /// <returns>
        ///   An array with the id of all data fields that exist on that message
        /// </returns>
        public SourceId[] GetDatafieldIdsFromMessageId(SourceId messageSource)
        {
            var deviceConfiguration = _configurationRepository.CurrentDeviceConfiguration;
            if (deviceConfiguration == null)
            {
                _logger.Warn("Configuration is null");

                return new SourceId[0];
            }

            if (messageSource == null)
            {
                _logger.Warn("messageId is null");

                return new SourceId[0];
            }

            // Only DataField is rejected here; other non-message types reach the lookup and fail
            // later at the type check.
            if (messageSource.SourceType == SourceType.DataField)
            {
                _logger.Warn($"Value is not a message definition id: {messageSource.Id} messageId");

                return new SourceId[0];
            }

            ConfigModel model;
            if (!deviceConfiguration.ConfigModels.TryGetValue(messageSource.Id, out model))
            {
                _logger.Warn($"Message not defined in configuration: {messageSource.Id} messageId");

                return new SourceId[0];
            }

            if (model is MessageDefinitionModel messageDef)
            {
                var sourceIds = messageDef.DataFieldDefinitions
                                          .Select(SourceIdFactory.DataField)
                                          .ToArray();

                return sourceIds;
            }
            
            _logger.Warn($"{nameof(ConfigModel)} with id ({model.ID}) is not a {nameof(MessageDefinitionModel)}");

            return new SourceId[0];
        }
        
        /// <summary>
        ///   Gets info about a specific data field or message
        /// </summary>
        /// <param name="source">
        ///   The message id to get info about
        /// </param>
        /// <returns>
        ///   The string name of the message
        /// </returns>
        public string GetConfigurationInfoFromId(SourceId source)
        {
            if (source == null)
            {
                _logger.Warn("Called with a null source id");

                // Returns the literal text "null" rather than a null reference so callers can
                // display it directly.
                return "null";
            }

            // Try to simply find it within the current settings
            if (_configurationRepository.CurrentDeviceConfiguration != null)
            {
                ConfigModel model;
                if (_configurationRepository.CurrentDeviceConfiguration.ConfigModels.TryGetValue(source.Id, out model))
                    return model.Name;
            }

            return "Unknown";
        }

        /// <summary>
        ///   Parses a <see cref="MessageObservation" /> against the known configuration
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>
        /// The array of parsed <see cref="Observation" />s
        /// </returns>
        public Observation[] ParseObservations(MessageObservation message)
        {
            return _observationParser.Parse(message);
        }

        public IDeviceConfigurationRepository ConfigurationRepository()
        {
            return _configurationRepository;
        }

        #endregion

        /// <summary>
        /// Logs the cat ref data source change.
        /// </summary>
        /// <param name="dataFieldCatID">The data field cat identifier.</param>
        /// <param name="newOriginatingDataFieldSourceId">The new originating data field source identifier.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="notes">The notes.</param>
        public void LogCatRefDataSourceChange(int dataFieldCatID, Guid? newOriginatingDataFieldSourceId, RefModel reason, string notes)
        {
            // The lock makes the duplicate check and the insert one step for this process, so two
            // identical calls cannot both insert.
            lock(_lockObj)
            { 
                // Find the parent message def id if the datafield source id is not NULL
                Guid? parentMessageDefID = null;
                var currentDevCfg = _configurationRepository.CurrentDeviceConfiguration;
                if (newOriginatingDataFieldSourceId.HasValue && currentDevCfg != null)
                {
                    // The repository's current configuration, the one the reference data sources
                    // were just refreshed from (the CurrentDevCfg cache may still hold an earlier
                    // release after a publish).
                    currentDevCfg.ConfigModels.TryGetValue(newOriginatingDataFieldSourceId.Value, out ConfigModel dfConfModel);
                    var msgDefModel =
                        dfConfModel?.Relationships
                                   .Where(x => x.Type == RelationshipType.OwnedBy)
                                   .Select(y => y.RelatedConfigModel)
                                   .FirstOrDefault();

                    // A data field missing from the configuration or with no Composite parent
                    // leaves the message def id null; the record is still written.
                    parentMessageDefID = msgDefModel?.ID;
                }

                using (var dbContext = new callarelEntities())
                {
                    // look to see if the same entity exists in the last 5 seconds
                    var tStamp = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 0, 5));
                    // A record with the same values written within the last 5 seconds counts as a
                    // duplicate; for example a call at 12:00:07 is skipped if an identical row is
                    // stamped after 12:00:02.
                    var exist = dbContext.ref_data_source_history
                        // first check just for a match of values
                                              .Where(h => h.as_of_timestamp > tStamp)
                                              .FirstOrDefault(h => h.data_field_cat_id == dataFieldCatID &&
                                                                   h.ref_data_source_setting_reason_id == reason.ID &&
                                                                   h.ref_message_def_id == parentMessageDefID &&
                                                                   h.ref_data_field_def_id ==
                                                                   newOriginatingDataFieldSourceId &&
                                                                   h.ref_data_source_setting_notes == notes);

                    if (exist != null)
                        return;

                    var newHist = new ref_data_source_history
                    {
                        ref_data_source_history_id = Guid.NewGuid(),
                        data_field_cat_id = dataFieldCatID,
                        as_of_timestamp = DateTime.UtcNow,
                        ref_data_source_setting_reason_id = reason.ID,
                        ref_message_def_id = parentMessageDefID,
                        ref_data_field_def_id = newOriginatingDataFieldSourceId,
                        ref_data_source_setting_notes = notes,
                    };

                    dbContext.ref_data_source_history.Add(newHist);
                    dbContext.SaveChanges();
                    _logger.Trace($"Added new ref_data_source_history record with ref_data_source_history_id {newHist.ref_data_source_history_id}");
                }
            }
        }

        /// <summary>
        /// Returns a list of message defintions with parsing errors.
        /// </summary>
        public IEnumerable<faulted_message_definition> GetFaultedMessageDefs()
        {
            using (var dbContext = new callarelEntities())
            {
                // ToList loads the rows before the context is disposed.
                var faultedMessageDefinitions = dbContext.faulted_message_definition.ToList();
                return faultedMessageDefinitions;
            }
        }

        /// <summary>
        /// Adds a faulted message definition to the database.
        /// </summary>
        public void AddFaultedMessageDef(Guid messageDefinitionID)
        {
            // No existence check: adding an id that is already stored fails on SaveChanges with a
            // key violation.
            using (var dbContext = new callarelEntities())
            {
                var faultedMessageDef = new faulted_message_definition
                {
                    faulted_message_definition_id = messageDefinitionID
                };

                dbContext.faulted_message_definition.Add(faultedMessageDef);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes a faulted message definition from the database if it's there.
        /// </summary>
        public void DeleteFaultedMessageDef(Guid messageDefinitionID)
        {
            using (var dbContext = new callarelEntities())
            {
                // Find looks up by primary key; an unknown id returns early so the delete is
                // idempotent.
                var entity = dbContext.faulted_message_definition.Find(messageDefinitionID);
                if (entity == null)
                    return;

                dbContext.faulted_message_definition.Remove(entity);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes all faulted message definitions from the database.
        /// </summary>
        public void DeleteAllFaultedMessageDefs()
        {
            using (var dbContext = new callarelEntities())
            {
                // Removes every row loaded into the context, and SaveChanges issues one delete per
                // row.
                var allFaultedMessageDefs = dbContext.faulted_message_definition.RemoveRange(dbContext.faulted_message_definition);
                dbContext.SaveChanges();
            }
        }
    }
}
