using System;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.DataManagerModel
{
    /// <summary>
  	/// 
  	/// Interact with the message observation data.
  	/// </summary>
    public interface IDataManager
    {
        /// <summary>
        /// Given a representation of a datafield observation set, iterate over the request and return  
        /// corresponding observationSet, making sure to include QAQC information for each.
        /// </summary>
        /// <param name="req"></param>
        /// <returns>ObservationSet[]</returns>
        ObservationSet[] GenerateHistoricalDataSet(DatasetRequest req);

        /// <summary>
        /// Takes the same request as GenerateHistoricalDataSet and returns observation sets.
        /// </summary>
        ObservationSet[] GenerateAllHistoricalDataSetCode(DatasetRequest req);

        /// <summary>
        /// The stored observations of one source between two times.
        /// </summary>
        ObservationSet GetObservations(SourceId id, DateTime start, DateTime end);

        /// <param name="value">The observation to parse.</param>
        /// <returns>An array of observations.</returns>
        Observation[] ParseMessageObservation(Observation value);

        /// <summary>
        /// Occurs after a configuration publish is made.
        /// </summary>
        void HandleConfigurationPublish();
    }
}
