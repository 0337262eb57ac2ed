using System;
using System.Linq;
using System.ServiceModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.QAQC.Service
{
    /// <summary>
    /// One handler object serves every call and passes it to the QAQC engine.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class QAQCCommand_WCF : IQAQCCommand
    {
        private readonly QAQC _instance;

        public QAQCCommand_WCF(QAQC qaqc)
        {
            _instance = qaqc;
        }

        public bool StartLogging() => _instance.StartLogging();

        public bool StopLogging() => _instance.StopLogging();

        /// <summary>
        /// ACQ sends each message as its definition id, time stamp and value.
        /// </summary>
        public bool ACQOutputUpdate(StringObservationWCF[] observations)
        {
            return _instance.ACQOutputUpdate(observations
                .Select(o => new MessageObservation(SourceIdFactory.Message(o.Id), o.Timestamp, o.Value))
                .ToArray());
        }

        public bool UpdateQaqcDefinitionsSaved() => _instance.UpdateQaqcDefinitionsSaved();

        public bool UpdateConfigurationPublished() => _instance.UpdateConfigurationPublished();

        public bool ACQErrorUpdate(string message, Exception exception) => _instance.ACQErrorUpdate(message, exception);
    }
}
