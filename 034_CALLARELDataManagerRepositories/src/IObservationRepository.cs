#region Using Directives

using System;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

#endregion

namespace CALLAREL.DataManagerRepositories
{

    /// <summary>
    /// Interface for a repository for observations.
    /// </summary>
    public interface IObservationRepository
    {

        /// <summary>
        /// Queries for the <see cref="MessageObservation"/> within the database with the specified sources and date range.  Queries the DB only for the top sampleRate in the time span.
        /// </summary>
        /// <param name="sources">The source.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="sampleRate">The sample rate desired.  This is a hint and all of the data points might not be valid for the specific sample rate.</param>
        /// <returns>MessageObservation array found in the database.</returns>
        ObservationSet[] ObservationsFromDatabase(SourceId[] sources, DateTime start, DateTime end, int sampleRate);

        /// <summary>
        /// Queries for the <see cref="MessageObservation"/> within the database with the specified sources and date range.  Queries the DB only for the top sampleRate in the time span.
        /// </summary>
        /// <param name="sources">The sources.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>MessageObservation array found in the database.</returns>
        ObservationSet[] ObservationsFromDatabase(SourceId[] sources, DateTime start, DateTime end);

        /// <summary>
        ///   Gets all <see cref="MessageObservation" />s associated to all of the sources from the database.
        /// </summary>
        /// <param name="start">
        ///   Start for the time span to retrieve the <see cref="MessageObservation" />s for.
        /// </param>
        /// <param name="end">
        ///   End time for the time span to retrieve the <see cref="MessageObservation" />s for.
        /// </param>
        ObservationSet[] ObservationsFromDatabase(DateTime start, DateTime end);

        /// <summary>
        /// Gets all <see cref="Observation" />s associated to a given source from the database (this includes sources that could contain the messages for source, like a datafield)
        /// </summary>
        /// <param name="source"> The source of the desired set of <see cref="Observation"/>s in the database.</param>
        /// <param name="start">
        ///   Start for the time span to retrieve the <see cref="MessageObservation" />s for.
        /// </param>
        /// <param name="end">
        ///   End time for the time span to retrieve the <see cref="MessageObservation" />s for.
        /// </param>
        /// <returns>The set of desired observations in the database.  Will not contain <see cref="Observation"/>s that are not part of the desired source(s)</returns>
        ObservationSet ObservationsFromDatabase(SourceId source, DateTime start, DateTime end);

        /// <summary>
        /// Returns the SourceId for one of the valid message definition ids for a data set.  These are valid if the source is 'Message' as well as
        /// if the source is a <see cref="DataFieldCategorySourceId"/> if the referenced datafield is a message reference.  So it is possible that a 
        /// message definition SourceId will be returned fro the <see cref="DataFieldCategorySourceId"/>.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        SourceId ToMessageDefinitionSourceId(SourceId source);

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
        ConfigModel GetParent(Guid childID);
    }

}
