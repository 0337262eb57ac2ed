/*
 * Receives quality observations from the input side, queues them, and writes each one to every
 * configured output on a single background consumer. It also tracks per-message-definition quality
 * status and tells the acquisition service when a reference data source becomes faulted or is
 * restored. The constructor starts the consumer at once; Initialize must then supply the outputs,
 * subscribe to message updates and build the MessageDefinitionStatus map before updates arrive.
 * Update events flow through onMessageUpdated into Write and the queue, and into
 * MessageDefinitionStatus, whose severity flips call back into UpdateACQ and NotifyAcqAsync. Close
 * drains the queue for about a minute, and Dispose tears everything down in order.
 */
using MySql.Data.MySqlClient;
using NLog;
using CALLAREL.ACQ.WCF;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.IO;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCManagerModel.Outputs;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.QAQC
{
    public sealed class OutputManager : IDisposable, IOutput
    {
        Task _processingTask;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Unbounded producer-consumer queue between the Write overloads and processObservations;
        /// it also serves as the lock object for the IsOpen and IsLogging flags.
        /// </summary>
        private readonly BlockingCollection<ObservationToWrite> _obsToOutput =
            new BlockingCollection<ObservationToWrite>();

        private CancellationTokenSource _cancellationOfProcessing = new CancellationTokenSource();
        private InputManager _inputManager;
        /// <summary>
        /// IDs of message definitions that belong to reference data source categories; UpdateACQ
        /// ignores observations for any other message definition.
        /// </summary>
        private List<Guid> _referenceCategoryMessageDefs = new List<Guid>();
        private ISourceRepository _sourceRepository;
        private List<QualityMessage> _qaqcMessages = new List<QualityMessage>();
        public IQAQCDefinitionRepository _qaqcRepository;

        /// <summary>
        /// Keyed by message definition id and null until Initialize builds it; a lookup made before
        /// then throws inside onMessageUpdated and is only logged there.
        /// </summary>
        public ConcurrentDictionary<Guid, MessageDefinitionStatus> MessageDefinitionStatuses { get; set; }

        public List<IOutput> Outputs { get; private set; }
        private volatile bool _isOpen;
        private volatile bool _isLogging;

        public OutputManager(InputManager inputMngr, IQAQCDefinitionRepository qaqcRepository)
        {
            _inputManager = inputMngr;
            _qaqcRepository = qaqcRepository;

            IsOpen = false;
            Outputs = new List<IOutput>();
            // The consumer starts here, before Initialize, so until Initialize replaces Outputs
            // any dequeued observation goes to an empty list.
            _processingTask = Task.Run(() => { processObservations(); }, _cancellationOfProcessing.Token);
        }

        internal void Initialize(IEnumerable<IOutput> outputs, IReferenceDataSources referenceDataSources, ISourceRepository sourceRepository)
        {
            _sourceRepository = sourceRepository;
            // Clears the stored faulted message definition records before status tracking is
            // rebuilt; Close clears them again.
            _sourceRepository.DeleteAllFaultedMessageDefs();
            Outputs = outputs.ToList();


            if (_inputManager.QualityMessages != null)
            {
                foreach (var qualityMessage in _inputManager.QualityMessages)
                {
                    // Which onMessageUpdated overload is bound depends on the event's delegate
                    // type; only the QualityMessageObservation overload also updates quality
                    // status.
                    qualityMessage.MessageUpdated += onMessageUpdated;
                }
            }
            // Both durations come from appSettings; int.Parse throws if either key is missing or
            // not an integer, so Initialize stops before any status is built.
            int rangeErrorDuration = int.Parse(ConfigurationManager.AppSettings["RangeErrorDuration"]);
            int nmeaCheckDuration = int.Parse(ConfigurationManager.AppSettings["NMEACheckDuration"]);

            MessageDefinitionStatuses = new ConcurrentDictionary<Guid, MessageDefinitionStatus>();

            // Only system quality definitions are tracked. One definition can cover several
            // message definitions through its parameters, and one message definition can collect
            // several quality definitions. The map is therefore built by merging: an existing
            // entry gains the new definition, otherwise a new entry is created with UpdateACQ as
            // its callback.
            List<QualityDefinition> qualityDefinitions = _qaqcRepository.GetAllQaqcDefinitions().Where(q => q.IsSystem).ToList();
            foreach (QualityDefinition definition in qualityDefinitions)
            {
                var qualityDefinitionId = definition.QualityDefinitionId;
                List<Guid> messageDefinitionIds = definition.QualityParameters.Select(p => p.ParameterBaseMessage.ParameterBaseId).ToList();
                foreach(var messageDefinitionId in messageDefinitionIds)
                {
                    MessageDefinitionStatus status;
                    if (MessageDefinitionStatuses.TryGetValue(messageDefinitionId, out status))
                    {
                        QualityDefinitionStatus defStatus;
                        if (!status.QualityDefinitionStatuses.TryGetValue(qualityDefinitionId, out defStatus))
                        {
                            status.AddQualityDefinitions(definition.QualityFunctionId, qualityDefinitionId);
                        }
                    }
                    else
                    {
                        MessageDefinitionStatus msgDefStatus = new MessageDefinitionStatus(messageDefinitionId, rangeErrorDuration, nmeaCheckDuration, UpdateACQ);
                        msgDefStatus.AddQualityDefinitions(definition.QualityFunctionId, qualityDefinitionId);
                        MessageDefinitionStatuses.TryAdd(messageDefinitionId, msgDefStatus);
                    }
                    
                }
            }

            // Flattens every category's status list, drops duplicate statuses and keeps their
            // message definition IDs for the UpdateACQ filter.
            _referenceCategoryMessageDefs = referenceDataSources.CategoryMessageDefinitionStatus.Values
                                                .SelectMany(value => value)
                                                .Distinct()
                                                .Select(status => status.MessageDefinition.ID).ToList();
        }
        /// <summary>
        /// The backing field is volatile and is also read and written under the queue's lock; this
        /// manager flag is separate from each output's own IsOpen.
        /// </summary>
        public bool IsOpen 
        { 
            get
            {
                lock (_obsToOutput)
                {
                    return _isOpen;
                }
            }

            private set
            {
                lock(_obsToOutput)
                {
                    _isOpen = value;
                }
            }
        }

        /// <summary>
        /// Always reports true, regardless of StartLogging or StopLogging.
        /// </summary>
        public bool IsLoggingOutput
        {
            get
            {
                return true;
            }
        }

        public bool IsLogging
        {
            get
            {
                lock(_obsToOutput)
                {
                    return _isLogging;
                }
            }

            private set
            {
                lock (_obsToOutput)
                {
                    _isLogging = value;
                }
            }
        }

        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
            foreach (var out1 in Outputs)
            {
                out1.RefreshFromConfig(e);
            }
        }

        /// <summary>
        /// Clears the manager flag and, if present, the first QualitySQLOutput's flag; other
        /// outputs keep their logging state.
        /// </summary>
        public void StopLogging()
        {
            IsLogging = false;
            if(Outputs != null)
            {
                var qualitySQLOutput = Outputs.FirstOrDefault(o => o is QualitySQLOutput) as QualitySQLOutput;
                if(qualitySQLOutput != null)
                {
                    qualitySQLOutput.IsLogging = false;
                }
            }
        }

        public void StartLogging()
        {
            IsLogging = true;
            if (Outputs != null)
            {
                var qualitySQLOutput = Outputs.FirstOrDefault(o => o is QualitySQLOutput) as QualitySQLOutput;
                if (qualitySQLOutput != null)
                {
                    qualitySQLOutput.IsLogging = true;
                }
            }
        }

        /// <summary>
        /// Sets the logging field directly, then opens in parallel every output that is not already
        /// open. A failure on one output is logged and does not stop the others, and the manager is
        /// marked open even if some outputs failed. writeObservationToOutputs calls this again
        /// after a write error to reopen closed outputs.
        /// </summary>
        public void Open()
        {
            _isLogging = true;
            Parallel.ForEach(Outputs, currentOutput =>
            {
                try
                {
                    if (!currentOutput.IsOpen)
                        currentOutput.Open();
                    else
                        _logger.Warn("Output already open! " + currentOutput);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error opening target output!");
                }
            });
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
            _sourceRepository.DeleteAllFaultedMessageDefs();
            if (Outputs != null)
            {
                // Starting at -1, the loop sleeps at most 61 times (counter 0 through 60), so
                // Close waits roughly 61 seconds for the consumer to drain the queue and then
                // closes outputs anyway.
                var maxSecondsToWaitForOutputQueueToClear = -1;
                while(_obsToOutput.Count > 0 && maxSecondsToWaitForOutputQueueToClear < 60)
                {
                    maxSecondsToWaitForOutputQueueToClear++;
                    Thread.Sleep(1000);
                }
                if (_obsToOutput.Count > 0)
                    _logger.Warn("WARNING - CLOSING OUTPUTS WHILE DATA REMAINS IN OUTPUT QUEUE!  DATA COULD BE LOST!  DO NOT STOP ACQ SERVICE UNTIL ALL DATA IS WRITTEN!");

                Parallel.ForEach(Outputs, currentOutput =>
                {
                    try
                    {
                        if (currentOutput.IsOpen)
                            currentOutput.Close();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error closing output!");
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the thread pool and, being async void, returns to the caller immediately. If a
        /// SignalR output is open, it is closed, left down for interval milliseconds (15000 by
        /// default, 15 seconds) and reopened, with any exception logged rather than thrown.
        /// </summary>
        public async void ResetSignalR(int interval = 15000)
        {
            var resetTask = Task.Run(() =>
            {
                var signalROutput = Outputs.FirstOrDefault(curOutput => curOutput is SignalROutput) as SignalROutput;
                if (signalROutput == null || !signalROutput.IsOpen)
                    return;

                _logger.Trace("Resetting SignalR output.");
                signalROutput.Close();
                Task.Delay(interval).Wait(); //Temporary delay until hub shutdown is implemented through WCF call
                signalROutput.Open();
                _logger.Info("SignalR output re-initialized.");
            });

            try
            {
                await resetTask;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error resetting SignalR output!");
            }
        }

        /// <summary>
        /// Represents data that is written to outputs
        /// </summary>
        private class ObservationToWrite
        {
            public readonly QualityMessageObservation Data;

            /// <summary>
            /// Configuration model that was referenced when the data was read.  This can be useful for determining
            /// the output format.
            /// </summary>
            public readonly IConfigurable Config;

            public ObservationToWrite(QualityMessageObservation strObs, IConfigurable cfgModel)
            {
                Data = strObs;
                Config = cfgModel;
            }
        }

        /// <summary>
        /// Only enqueues; the actual write happens later on the consumer task. If Add throws, for
        /// example once the queue is disposed, the error is logged with the message's source id and
        /// value.
        /// </summary>
        public void Write(QualityMessageObservation message, IConfigurable cfg)
        {
            try
            {
                _obsToOutput.Add(new ObservationToWrite(message, cfg));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error writing an observation! ID: {0}, Data: {1}", message == null ? Guid.Empty : message.Source.Id,
                                                                message == null ? " -- NULL MESSAGE -- " : message.Value);
            }
        }

        public void Write(StringObservation message, IConfigurable cfg)
        {
            try
            {
                // Wraps the string observation in a QualityMessageObservation with a fixed -1m
                // last argument, so both overloads share one queue item type.
                var observation = new QualityMessageObservation(message.Source, message.Timestamp, message.Value, -1m);
                _obsToOutput.Add(new ObservationToWrite(observation, cfg));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error writing an observation! ID: {0}, Data: {1}", message == null ? Guid.Empty : message.Source.Id,
                                                                message == null ? " -- NULL MESSAGE -- " : message.Value);
            }
        }

        /// <summary>
        /// Finds the configuration by the sender's detailed configuration id; a sender that isn't
        /// an IMessageDefinition makes the cast yield null, and the resulting exception is logged.
        /// </summary>
        private void onMessageUpdated(object sender, StringObservation args)
        {
            try
            {
                Write(args, _inputManager.FindByID((sender as IMessageDefinition).DetailedConfiguration.ID));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling message update!");
            }
        }
        /// <summary>
        /// Queues the observation for output first. Then, if it names a message definition, it
        /// hands it to that definition's status tracker, which may in turn notify the acquisition
        /// service.
        /// </summary>
        private void onMessageUpdated(object sender, QualityMessageObservation observation)
        {
            try
            {
                Write(observation, _inputManager.FindByID((sender as IMessageDefinition).DetailedConfiguration.ID));

                if (observation.MessageDefinitionId != Guid.Empty)
                {
                    MessageDefinitionStatus msgDefStatus;
                    if (MessageDefinitionStatuses.TryGetValue(observation.MessageDefinitionId, out msgDefStatus))
                    {
                        msgDefStatus.UpdateQualityDefinition(observation);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling message update!");
            }
        }
        /// <summary>
        /// Close can throw on a channel that failed in the meantime; Abort is the fallback in both
        /// the faulted and the failing case.
        /// </summary>
        private static void SafeClose(ICommunicationObject client)
        {
            try
            { 
                if (client.State == CommunicationState.Faulted)
                {
                    client.Abort();
                }
                else
                {
                    client.Close();
                }
            }
            catch
            {
                client.Abort();
            }
        }
        /// <summary>
        /// Checks thread pool headroom before calling out. With a maximum of 32767 worker threads
        /// the 10% bound is 3276.7, so 3000 available threads skip the call even though 3000 is
        /// above 100.
        /// </summary>
        public async Task<bool> NotifyAcqAsync(Guid messageDefinitionId, bool isFaulted)
        {
            System.Threading.ThreadPool.GetAvailableThreads(out int available, out int io);
            System.Threading.ThreadPool.GetMaxThreads(out int max, out _);

            if (available < 100 || available < max * 0.10)
            {
                _logger.Error("THREAD POOL NEARLY EXHAUSTED — SKIPPING ACQ CALL");
                _logger.Error(
                    $"ThreadPool pressure — worker:{available}/{max}");
                return false;
            }

            ACQCommandClient client = null;

            try
            {
                // A new WCF client is created per call, and while QAQC.QAQCStopped is set no call
                // is made and false is returned. The returned bool is the service's answer to the
                // fault or restore request for this single message definition.
                if (!QAQC.QAQCStopped)
                {
                    client = new ACQCommandClient();

                    if (isFaulted)
                    {
                        return await client
                            .FaultReferenceDataSourcesAsync(
                                new[] { messageDefinitionId })
                            .ConfigureAwait(false);
                    }

                    return await client
                        .RestoreReferenceDataSourcesAsync(
                            new[] { messageDefinitionId })
                        .ConfigureAwait(false);
                }
                return false;
            }
            catch (TimeoutException ex)
            {
                _logger.Error(ex, "ACQ call timed out");
                return false;
            }
            catch (CommunicationException ex)
            {
                _logger.Error(ex, "ACQ communication failure");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected ACQ failure");
                return false;
            }
            finally
            {
                // Cleanup runs for every outcome: a faulted channel is aborted at once; otherwise
                // SafeClose runs on a long-running task, so a blocking Close does not hold up this
                // method's result.
                if (client != null)
                {
                    if (client.State == CommunicationState.Faulted)
                    {
                        client.Abort();
                    }
                    else
                    {
                        Task.Factory.StartNew(
                            () => SafeClose(client),
                            TaskCreationOptions.LongRunning);
                    }
                }
            }
        }

        /// <summary>
        /// Only message definitions from reference data source categories are reported. Error
        /// records the definition as faulted, if no stored record has it yet, and asks the
        /// acquisition service to fault it. Normal deletes the record and asks for a restore, and
        /// any other severity returns false.
        /// </summary>
        private async Task<bool> UpdateACQ(QualityMessageObservation observation)
        {
            if (!_referenceCategoryMessageDefs.Contains(observation.MessageDefinitionId))
                return false;

            if (observation.Severity.Equals((int)QualitySeverities.Error))
            {
                try
                {
                    if (_sourceRepository.GetFaultedMessageDefs().All(d => d.faulted_message_definition_id != observation.MessageDefinitionId))
                        _sourceRepository.AddFaultedMessageDef(observation.MessageDefinitionId);

                    return await NotifyAcqAsync(observation.MessageDefinitionId, true);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error notifying ACQ of faulted reference datasource.");
                    return false;
                }
            }

            if (observation.Severity.Equals((int)QualitySeverities.Normal) || observation.Severity.Equals((int)QualitySeverities.Normal))
            {
                try
                {
                    _sourceRepository.DeleteFaultedMessageDef(observation.MessageDefinitionId);
                    return await NotifyAcqAsync(observation.MessageDefinitionId, false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error notifying ACQ of restored reference datasource.");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the task started by the constructor and loops until cancellation. Take blocks
        /// until an item or cancellation arrives; a cancelled take yields no item, and the check at
        /// the top of the next pass then ends the loop.
        /// </summary>
        private void processObservations()
        {
            while (true)
            {
                if (_cancellationOfProcessing == null || _cancellationOfProcessing.IsCancellationRequested)
                    return;

                lock (Outputs)
                {
                    ObservationToWrite obs = null;
                    try
                    {
                        obs = _obsToOutput.Take(_cancellationOfProcessing.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Trace("Can't take Observation from the collection because the thread has been requested to cancel.");
                        obs = null;
                    }
                    catch(ObjectDisposedException)
                    {
                        _logger.Trace("Can't take Observation from the collection because the thread has been disposed.");
                        obs = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error reading observation from the collection");
                        obs = null;
                    }

                    if (obs != null)
                    {
                        writeObservationToOutputs(obs);
                    }
                }
            }
        }

        private void writeObservationToOutputs(ObservationToWrite obs)
        {
            // Outputs are written one after another in list order on the consumer thread; a
            // failure on one output is logged, and the rest still get the observation.
            Outputs.ForEach(currentOutput =>
            {
                try
                {
                    // The cast back to StringObservation is what IOutput.Write takes; an output
                    // that is closed, or a stopped QAQC, only produces a warning, and the
                    // observation is not written there.
                    if (currentOutput.IsOpen && !QAQC.QAQCStopped)
                        currentOutput.Write((StringObservation)obs.Data, obs.Config);
                    else
                        _logger.Warn("Unable to write data to output '{0}' as it is not open.", currentOutput.GetType().FullName);
                }
                catch (OperationCanceledException)
                {
                    _logger.Trace("Thread processing observation collected has been requested to cancel.");
                    // Rethrows only when this manager's own cancellation was requested, which ends
                    // the consumer task; otherwise the exception from the output is swallowed, and
                    // the loop continues.
                    _cancellationOfProcessing.Token.ThrowIfCancellationRequested();
                }
                catch (MySqlException ex)
                {
                    _logger.Error(ex, "Error writing to output ({0})!  -  {1}", currentOutput.ToString(), obs.Data.Value);
                    // After a database error or any other write error, Open is called to reopen
                    // any output that has closed; the failed observation itself is not retried.
                    Open();
                }
                catch (Exception ex)
                {
                    Open();
                    _logger.Error(ex, "Error writing to output ({0})!  -  {1}", currentOutput.ToString(), obs.Data.Value);
                }
            });
        }

        /// <summary>
        /// Order matters here. Unsubscribing stops new observations, and Close gives the consumer
        /// up to about 61 seconds to drain. Cancellation then ends the consumer, which gets up to 5
        /// seconds to stop before its token source and the queue are disposed, and only then are
        /// the outputs disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var msgDef in _inputManager.QualityMessages ?? new List<QualityMessage>())
            {
                msgDef.MessageUpdated -= onMessageUpdated;
            }

            if (Outputs != null)
                Close();

            try
            {
                _cancellationOfProcessing.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing observation collection cancellation successful.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error canceling worker thread processing observation collection!");
            }

            try
            {
                try
                {
                    _processingTask.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException ex)
                {
                    foreach (var e in ex.InnerExceptions)
                    {
                        _logger.Error("Error canceling worker thread processing observations", ex);
                    }
                }
            }
            finally
            {
                _cancellationOfProcessing.Dispose();
            }

            if (Outputs != null)
            {
                if (_obsToOutput.Count > 0)
                    _logger.Error("ERROR - DISPOSING OF OUTPUTS WHILE DATA REMAINS IN OUTPUT QUEUE!  DATA IS NOW LOST.");

                _obsToOutput.Dispose();

                Parallel.ForEach(Outputs, currentOutput =>
                {
                    try
                    {
                        currentOutput.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error disposing of output!");
                    }
                });
            }

            // With Outputs cleared, the null checks in Close and Dispose skip output handling on
            // any later call.
            Outputs = null;
        }
    }
}
