using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.QAQCManagerModel
{
    /// <summary>
    /// Contract for building and parsing historical observation sets for a device configuration.
    /// </summary>
    public interface IQaqcDataManager
    {
        /// <summary>
        /// Base Url for the rest resource providing accesss to DataSets.
        /// </summary>
        string BaseRetrievalUrl { get; set; }

        /// <summary>
        /// Discriminate between a Sensor and Calculated value
        /// of a Parameter and generate a requisite request.
        /// Given values stored in the configuration model
        /// generate the schema, type and parameter code
        /// for a SensorDataItem and a CalculatedDataItem object.
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        string GenerateHistoricalDataSetCode(DatasetRequest req);

        /// <summary>
        /// Submit a Hitorical Data Request and collate an output
        /// that can be appended to the PI 
        /// return the output of ObservationMapping.parse
        /// </summary>
        /// <param name="req"></param>
        ObservationSet[] GenerateHistoricalDataSet(DatasetRequest req);

        /// <summary>
        /// Given a list, presumably from the API, format the output
        /// into a flat structure to simplify the process of outputting
        /// the data to a PI Server.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        ObservationSet[] GenerateAllHistoricalDataSetCode(DatasetRequest req);

        /// <summary>
        /// Returns the observation sets for a code such as one produced by
        /// GenerateHistoricalDataSetCode.
        /// </summary>
        ObservationSet[] GetObservationSets(string code);
        /// <summary>
        /// Parse a sensor or calculated data item, generate the
        /// configuration model and format their values as observations.
        /// </summary>
        /// <param name="dataItems"></param>
        /// <returns></returns>
        ObservationSet[] ParseObservation(Observation value);

        /// <summary>
        /// Given an observation set convert the observation items to
        /// observation sets.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        ObservationSet[] ParseObservations(ObservationSet value);

        /// <summary>
        /// Refreshes the data sources after a new device configuration is published.
        /// </summary>
        void UpdateSourcesOnPublish(DeviceConfigurationModel newDeviceConfiguration);
    }
}
