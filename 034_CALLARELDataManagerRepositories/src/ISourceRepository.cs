using System;
using System.Collections.Generic;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.DataManagerRepositories
{
    /// <summary>
    /// Interface for a repository with configuration (source-related) data.
    /// </summary>
    public interface ISourceRepository
    {

        /// <summary>
        /// The Device Configuration Model that getters like GetMessageIdsUsingDatafield and GetConfigurationInfoFromId
        /// use.
        /// </summary>
        /// <remarks>
        /// This attribute allows this classes manipulation of the configuration set for these functions to be atomic. 
        /// </remarks>
        DeviceConfigurationModel CurrentDevCfg { get; set; }

        /// <summary>
        /// Gets a list of messages using a given datafield as any part of the message.  Represents a many-to-many relationship.
        /// </summary>
        /// <param name="datafieldId">
        /// The datafield id to find all msgs that use.
        /// </param>
        /// <returns>
        /// An array of with all <see cref="MessageDefinitionModel"/> in the configuration models that have that datafield.
        /// </returns>
        SourceId[] GetMessageIdsUsingDatafield(SourceId datafieldId);

        /// <summary>
        /// Returns an array of data fields defined in the message model associated with the given message id.
        /// </summary>
        /// <param name="messageId">
        /// The message id to find all datafields in.
        /// </param>
        /// <returns>
        /// An array of <see cref="DataFieldSourceId"/>s associated with a particular <see cref="MessageDefinitionModel"/>.
        /// </returns>
        SourceId[] GetDatafieldIdsFromMessageId(SourceId messageId);

        /// <summary>
        /// Gets the data source configuration model information from an id.
        /// </summary>
        /// <param name="source">
        /// The if to find in the configuration models.
        /// </param>
        /// <returns>
        /// The name of the data source configuration model.
        /// </returns>
        string GetConfigurationInfoFromId(SourceId source);

        /// <summary>
        /// Parses observations.
        /// </summary>
        Observation[] ParseObservations(MessageObservation message);

        /// <summary>
        /// Device configuration repository.
        /// </summary>
        IDeviceConfigurationRepository ConfigurationRepository();

        /// <summary>
        /// Logs the cat ref data source change.
        /// </summary>
        void LogCatRefDataSourceChange(int dataFieldCatID, Guid? newOriginatingDataFieldSourceId, RefModel reason, string notes);

        /// <summary>
        /// Returns a list of message defintions with parsing errors.
        /// </summary>
        IEnumerable<faulted_message_definition> GetFaultedMessageDefs();

        /// <summary>
        /// Adds a faulted message definition to the database.
        /// </summary>
        void AddFaultedMessageDef(Guid messageDefinitionID);

        /// <summary>
        /// Deletes a faulted message definition from the database if it's there.
        /// </summary>
        void DeleteFaultedMessageDef(Guid messageDefinitionID);

        /// <summary>
        /// Deletes all faulted message definitions from the database.
        /// </summary>   
        void DeleteAllFaultedMessageDefs();
    }
}
