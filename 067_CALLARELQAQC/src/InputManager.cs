/*
 * Builds and feeds QAQC's inputs. Open creates empty message stores. Initialize then compiles the
 * current device configuration's checks through CalculationManager, makes one QualityMessage per
 * quality definition and one input message per distinct base definition, and registers each
 * message with the calculation manager. ProcessMessages routes each incoming observation by its
 * source id to the stored input message, and FindByID looks up either kind of message by id. Open
 * must run before Initialize, which writes into the dictionary Open creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.IO;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQC.DerivedCalculations;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCManagerModel.Inputs;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Messages;

namespace CALLAREL.QAQC
{
    /// <summary>
    /// QAQC's inputs: the quality messages of the enabled definitions, wired by the compiled
    /// checks (068 CalculationManager) to the messages they take as input (each held by a
    /// QAQCInterface), which are fed with the observations ACQ sends.
    /// </summary>
    public class InputManager : IDisposable
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IQAQCDefinitionRepository _qaqcRepository;
        private readonly IDeviceConfigurationRepository _deviceRepository;
        private CalculationManager _calculationManager;
        /// <summary>
        /// Keyed by message definition id. It holds the input messages and also quality messages
        /// that serve as inputs to other checks, so ProcessMessages has to skip the quality ones.
        /// </summary>
        private ConcurrentDictionary<Guid, BaseMessage> _baseMessages;

        public List<QualityMessage> QualityMessages { get; private set; }

        public InputManager(IQAQCDefinitionRepository qaqcRepository, IDeviceConfigurationRepository deviceRepository)
        {
            _qaqcRepository = qaqcRepository;
            _deviceRepository = deviceRepository;
        }

        public void Open()
        {
            _baseMessages = new ConcurrentDictionary<Guid, BaseMessage>();
            QualityMessages = new List<QualityMessage>();
        }

        /// <summary>
        /// Compiles the checks of the current configuration's enabled definitions and connects
        /// their quality messages and input messages.
        /// </summary>
        public void Initialize(PublishedConfigurationArgs changes)
        {
            DeviceConfigurationModel deviceConfiguration = _deviceRepository.CurrentDeviceConfiguration;
            _calculationManager = new CalculationManager(deviceConfiguration, _qaqcRepository);
            // On a failed compile the method returns before QualityMessages and _baseMessages are
            // touched, so they keep whatever they held before.
            if (!_calculationManager.Initialize())
            {
                _logger.Error("QAQC checks could not be compiled; no quality messages are evaluated.");
                return;
            }

            QualityMessages = _calculationManager.QualityDefinitions.Select(d => new QualityMessage(d)).ToList();
            foreach (QualityMessage qualityMessage in QualityMessages)
            {
                _calculationManager.AddQualityMessageReference(qualityMessage);
            }

            // Distinct drops repeated definitions, so each definition yields at most one message.
            // A quality definition that feeds another check reuses its existing QualityMessage
            // instead of getting a new interface.
            foreach (MessageDefinitionModel model in _calculationManager.BaseMessageDefinitionModels.Distinct())
            {
                // For any other definition, a sensor interface with its own blocking sink is
                // generated and only its first message is kept. A null interface or an empty
                // message set leaves message null, and the definition is then skipped.
                BaseMessage message = model is QualityDefinition
                    ? QualityMessages.FirstOrDefault(q => q.ID == model.ID)
                    : QAQCInterfaceFactory.GenerateSensorInterface(new BlockingCALLARELInterfaceDataSink<ByteBuffer>(), model)?.Messages.Values.FirstOrDefault() as BaseMessage;
                if (message != null)
                {
                    _baseMessages[model.ID] = message;
                    _calculationManager.AddBaseMessageReference(message);
                }
            }
            _logger.Info($"QAQC initialized {QualityMessages.Count} quality definitions over {_baseMessages.Count} input messages.");
        }

        public IConfigurable FindByID(Guid id)
        {
            // Quality messages are searched first, so an id found in both stores resolves to the
            // QualityMessage. Before Open both stores are null and the result is null.
            return (IConfigurable)QualityMessages?.FirstOrDefault(q => q.ID == id)
                ?? (_baseMessages != null && _baseMessages.TryGetValue(id, out BaseMessage message) ? message : null);
        }

        /// <summary>
        /// Hands each observation ACQ made to the input message of its definition, with the
        /// message's termination character restored so the message takes it as one record.
        /// </summary>
        public void ProcessMessages(MessageObservation[] observations)
        {
            foreach (MessageObservation observation in observations)
            {
                // Observations whose source id has no stored message, or whose id maps to a
                // quality message, are dropped silently.
                if (_baseMessages != null && _baseMessages.TryGetValue(observation.Source.Id, out BaseMessage message) && !(message is QualityMessage))
                {
                    // For example, value "12.3" with terminator "\n" is passed as "12.3\n".
                    // ProcessMessage receives this local string by ref, so the observation itself
                    // keeps its value.
                    string data = observation.Value + message.TerminationCharacter;
                    message.ProcessMessage(ref data, observation.Timestamp, observation.MessageId);
                }
            }
        }

        public void ProcessError(string message, Exception exception)
        {
            _logger.Warn(exception, $"ACQ reported an error while QAQC checks {QualityMessages?.Count ?? 0} definitions: {message}");
        }

        public void Dispose()
        {
            // After Dispose, FindByID returns null and ProcessMessages finds no targets, because
            // QualityMessages is null and the dictionary is empty.
            _calculationManager?.Dispose();
            _calculationManager = null;
            _baseMessages?.Clear();
            QualityMessages = null;
        }
    }
}
