/*
 * Sensor data contract: register source IDs, read each one's latest observation, and receive new
 * observations as events.
 */
using CALLAREL.Parsing;
using CALLAREL.Parsing.Models;
using CALLAREL.Parsing.Observations;
using System;

namespace CALLAREL.EventModel
{
    //exposed to server application.
    public interface ISensorDataFeed
    {
        event EventHandler<Observation> SensorObservationMade;

        void RegisterForDataFeeds(SourceId[] sources);

        Observation GetLatestSensorValue(Guid id);
    }
}
