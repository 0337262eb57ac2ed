#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

#endregion

namespace CALLAREL.DataManagerRepositories
{

    /// <summary>
    /// Provides methods for retrieving observations from the CFE database.
    /// Wraps the IMessageRepository providers which return messages from the database.
    /// </summary>
    public class ObservationRepository : IObservationRepository
    {

        #region Private members

        private readonly IMessageRepository _messageRepository;
        private readonly IDeviceConfigurationRepository _configuration;

        #endregion

        #region Constructors

        // created with constructor injection into IoC container
        public ObservationRepository(IMessageRepository mrep, IDeviceConfigurationRepository deviceConfiguration)
        {
            _messageRepository = mrep;
            _configuration = deviceConfiguration;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The observationsFromDatabase.
        /// </summary>
        /// <param name="sources">The sources.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="sampleRate">The sample rate desired.  This is a hint and all of the data points might not be valid for the specific sample rate.</param>
        /// <returns>The observations from the database</returns>
        public ObservationSet[] ObservationsFromDatabase(SourceId[] sources, DateTime start, DateTime end, int sampleRate)
        {
            throw new NotImplementedException();

        }

        /// <summary>
        /// Returns one ObservationSet per entry in sources, in the same order, even when a source
        /// yields no messages.
        /// </summary>
        public ObservationSet[] ObservationsFromDatabase(SourceId[] sources, DateTime start, DateTime end)
        {
            var obsSets = new List<ObservationSet>();

            foreach (var id in sources)
            {
                var source = id is DataFieldCategorySourceId ? id : ToMessageDefinitionSourceId(id);

                IEnumerable<message> messages;

                // check to see if the source type is a ConfigModel that uses 
                // a "Reference" datafield.  If so we need to query the database
                // for the messages associated with the DataFieldCat that this
                // reference is attached to.
                var dSource = id as DataFieldCategorySourceId;
                // The category check is made on the original id, before it is mapped to its
                // message definition.
                if (dSource != null)
                {
                    // The id of a category source is the category's data hub source id, not a
                    // config model id, so the category is looked up from it.
                    var catID = dSource.DataFieldCategoryId;
                    messages = _messageRepository.GetReferenceMessagesForCat(catID, start, end);
                }
                else {
                    messages = _messageRepository.GetMessages(source.Id, start, end);
                }

                // Messages are projected lazily, so the MessageObservation objects are created
                // when the set is enumerated, not here.
                obsSets.Add(new ObservationSet(source, messages.Select(x => new MessageObservation(source, x))));
                
            }

            return obsSets.ToArray();
        }

        public ObservationSet ObservationsFromDatabase(SourceId id, DateTime start, DateTime end)
        {
            var source = id is DataFieldCategorySourceId ? id : ToMessageDefinitionSourceId(id);

            IEnumerable<message> messages;
            
            // check to see if the source type is a ConfigModel that uses 
            // a "Reference" datafield.  If so we need to query the database
            // for the messages associated with the DataFieldCat that this
            // reference is attached to.
            var dSource = source as DataFieldCategorySourceId;
            // A category id is kept unmapped as the source, so the category branch runs for it.
            if (dSource != null)
            {
                var catID = dSource.DataFieldCategoryId;
                messages = _messageRepository.GetReferenceMessagesForCat(catID, start, end);
            }
            else
            {
                messages = _messageRepository.GetMessages(source.Id, start, end);
            }

            return new ObservationSet(source, messages.Select(x => new MessageObservation(source, x)));
                
            }

        /// <summary>
        ///   Gets the all telemetry queried by the specified start/end times
        /// </summary>
        /// <param name="start">
        ///   The time to start from
        /// </param>
        /// <param name="end">
        ///   The time to end at
        /// </param>
        /// <returns>
        ///   The telemetry results as <see cref="ObservationSet" />
        /// </returns>
        public ObservationSet[] ObservationsFromDatabase(DateTime start, DateTime end)
        {
            // All messages in the range share one placeholder source because no single definition
            // applies; the result always holds exactly one set.
            var source = SourceIdFactory.Unknown("");
            var obsSets = new List<ObservationSet>();

            var messages = _messageRepository.GetAllMessages(start, end);
            obsSets.Add(new ObservationSet(source, messages.Select(x => new MessageObservation(source, x))));

            return obsSets.ToArray();
        }

        /// <summary>
        /// Returns the SourceId for one of the valid message definition ids for a data set.  These are valid if the source is 'Message' as well as
        /// if the source is a <see cref="DataFieldCategorySourceId"/> if the referenced datafield is a message reference.  So it is possible that a 
        /// message definition SourceId will be returned fro the <see cref="DataFieldCategorySourceId"/>.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public SourceId ToMessageDefinitionSourceId(SourceId source)
        {
            // WARN: See ObservationRepositoryForMessageTelemetry as well as there is somewhat similar code there.
            switch (source?.SourceType)
            {
                // A null source falls into the null case and is returned unchanged rather than
                // rejected.
                case SourceType.Message:
                case null:
                    return source;
                case SourceType.DataField:
                    return GetParentSourceId(source.Id);
                default:
                    // Any source type other than Message or DataField, including categories,
                    // throws here.
                    throw new ArgumentException($"Unknown SourceId.SourceType: {source.SourceType}", nameof(source));
            }
        }

        /// <summary>
        /// Gets the Parent of a given childId.  Parent might be a
        /// <see cref="MessageDefinitionModel"/>.
        /// </summary>
        /// <param name="childID">
        /// The childId that we want the parent of.
        /// </param>
        /// <returns>
        /// The <see cref="ConfigModel"/> that is the parent of the given child.
        /// </returns>
        public ConfigModel GetParent(Guid childID)
        {
            // NOTE: "Composite" with DatafieldDefinitionInstances are no longer part of the architecture.
            // Keeping the code in it's current state for now, but will likely want to remove it later.

            // first get the parent Model.
            var parentModel = _configuration.CurrentDeviceConfiguration
                .ConfigModels?[childID]?.Relationships
                .Where(x => x.Type == RelationshipType.OwnedBy)
                .Select(x => x.RelatedConfigModel)
                .First();

            // First throws if the child has no Composite relationship; a missing child or config
            // yields null through the null-conditional chain.
            return parentModel;
        }

        /// <summary>
        /// Gets the parent of the specified child id.
        /// </summary>
        /// <param name="childId">The child id.</param>
        /// <returns>Returns the parent id for a specified child id.</returns>
        public SourceId GetParentSourceId(Guid childId)
        {
            // NOTE: "Composite" with DatafieldDefinitionInstances is no longer part of the architecture.
            // Keeping the code in it's current state for now, but will likely want to remove it later.

            // first get the parent Model.
            var parentModel = GetParent(childId) as MessageDefinitionModel;
            // If the parent is not a MessageDefinitionModel, the cast gives null and that null is
            // passed to the factory.
            return SourceIdFactory.Message(parentModel);
        }

        #endregion

    }

}
