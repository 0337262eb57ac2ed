/*
 * Collects observations on a queue and fans them out to a list of outputs, with one long-running
 * worker task, started in the constructor, as the only consumer. As the input manager publishes
 * message definitions, their MessageUpdated events are hooked so that each update is queued
 * through Write along with its configuration. The worker writes each item to every open output in
 * list order. Messages owned by a Samos-derived interface are the exception: they are throttled to
 * about one a minute per configuration ID, using the last-published times kept in _samosHistory.
 * Open and OpenWithoutLogging open outputs and then start a loop that reopens closed outputs every
 * 30 s while IsOpen holds. Close waits for the queue to drain before closing outputs, and Dispose
 * unhooks events, stops the worker and disposes every output.
 */
using NLog;
using RENVARIA.Common.Extensions;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.ACQ
{
    public sealed class OutputManager : IDisposable, IOutput
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sits between Write, the producer called from message events, and processObservations,
        /// the single consumer. It is also the lock object behind IsOpen and IsLogging.
        /// </summary>
        private BlockingCollection<ObservationToWrite> _obsToOutput = new BlockingCollection<ObservationToWrite>();
        /// <summary>
        /// Cancels the worker's Take, the 50 ms waits in openOutput and the 30 s delay in the
        /// reopen loop. Dispose disposes it and then sets it to null.
        /// </summary>
        private CancellationTokenSource _cancellationOfProcessing = new CancellationTokenSource();
        private Task _processingTask;
        private InputManager _inputManager;
        private volatile bool _isOpen;
        private volatile bool _isLogging;
        /// <summary>
        /// Maps a Samos message configuration ID to the timestamp of its last written observation,
        /// truncated to whole seconds.
        /// </summary>
        private ConcurrentDictionary<Guid, DateTime> _samosHistory = new ConcurrentDictionary<Guid, DateTime>();

        public bool IsOpen { get { lock (_obsToOutput) { return _isOpen; } } private set { lock (_obsToOutput) { _isOpen = value; } } }
        /// <summary>
        /// The manager itself always reports as a logging output.
        /// </summary>
        public bool IsLoggingOutput => true;
        public bool IsLogging { get { lock (_obsToOutput) { return _isLogging; } } private set { lock (_obsToOutput) { _isLogging = value; } } }
        /// <summary>
        /// Empty until Initialize replaces it, and set to null by Dispose.
        /// </summary>
        public List<IOutput> Outputs { get; private set; }

        /// <summary>
        /// The worker starts here, before Open. Observations queued before any output is open are
        /// still taken off the queue, and each closed output only logs a warning for them.
        /// </summary>
        public OutputManager(InputManager inputMngr)
        {
            _inputManager = inputMngr;

            _inputManager.Publish_MessageAdded += onPublish_MessageAdded;
            _inputManager.Publish_MessageRemoved += onPublish_MessageRemoved;

            IsOpen = false;
            IsLogging = false;
            Outputs = new List<IOutput>();
            _processingTask = Task.Factory.StartNew(() => { processObservations(); }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Copies the sequence, so later changes to the caller's collection do not reach Outputs.
        /// </summary>
        internal void Initialize(IEnumerable<IOutput> outputs)
        {
            Outputs = outputs.ToList();
        }

        public void RefreshFromConfig(CALLAREL.DataManager.Client.Consumer.PublishedConfigurationArgs e)
        {
            foreach (var output in Outputs)
            {
                output.RefreshFromConfig(e);
            }
        }


        /// <summary>
        /// Parallel.ForEach returns only once every output is open or has timed out. The flags are
        /// set before the reopen loop starts because that loop exits as soon as IsOpen is false.
        /// </summary>
        public async void Open()
        {
            // Each openOutput call blocks until its output reports open, processing is cancelled
            // or 30 s pass, so opening in parallel keeps one slow output from delaying the rest.
            Parallel.ForEach(Outputs, (currentOutput) => { openOutput(currentOutput); });
            IsOpen = true;
            IsLogging = true;
            await Task.Factory.StartNew(() => { reopenClosedOutputs(); }, TaskCreationOptions.LongRunning);
        }
        public void SetPauseQAQC(bool pause)
        {
            // Takes the first QAQCOutput in the list, and uses it without a null check.
            QAQCOutput qaqcOutput = (QAQCOutput)Outputs.FirstOrDefault(o => o is QAQCOutput);
            qaqcOutput.IsQAQCPaused = pause;
        }
        /// <summary>
        /// Passes unrecognised sensor data to the QAQC output, if one is configured. Any exception
        /// is only traced, so the caller never sees it.
        /// </summary>
        public void OnTriggerNmeaCheck(CALLAREL.ACQModel.Inputs.BaseSensorInterface bsi, DateTime? dataTimestamp, string unknownData)
        {
            try
            {
                QAQCOutput qaqcOutput = (QAQCOutput)Outputs.FirstOrDefault(o => o is QAQCOutput);
                qaqcOutput?.WriteUnknownData(bsi, dataTimestamp, unknownData);
            }
            catch (Exception)
            {
                _logger.Trace("Error loggifong NMEA Check of unknown Data String - " + unknownData);
            }
        }

        public void Close()
        {
            // Clearing the flags first ends the reopen loop at its next check, so outputs closed
            // below are not reopened. The worker keeps writing to outputs that are still open
            // while the queue drains.
            IsOpen = false;
            IsLogging = false;
            if (Outputs != null)
            {
                // Starting at -1 allows up to 61 one-second sleeps: count reaches 60 on the last
                // pass, and then the check fails.
                int count = -1;
                while ((_obsToOutput.Count > 0) && (count < 60))
                {
                    count++;
                    Thread.Sleep(1000);
                }
                if (_obsToOutput.Count > 0)
                {
                    _logger.Warn("WARNING - CLOSING OUTPUTS WHILE DATA REMAINS IN OUTPUT QUEUE!  DATA COULD BE LOST!  DO NOT STOP ACQ SERVICE UNTIL ALL DATA IS WRITTEN!");
                }
                // Each output's close failure is logged on its own, so one failing output does not
                // stop the others from closing.
                Parallel.ForEach(Outputs, (currentOutput) =>
                {
                    try
                    {
                        if (currentOutput.IsOpen)
                            currentOutput.Close();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "Error closing output!");
                    }
                });
            }
        }

        /// <summary>
        /// Closes the first SignalROutput, waits interval milliseconds (15 s by default) and opens
        /// it again. Nothing happens if there is no such output or it is already closed. It runs on
        /// a pool thread, and because the method is async void the caller never waits for it.
        /// </summary>
        public async void ResetSignalR(int interval = 15000)
        {
            await Task.Run(() => {
                var signalRProvider = Outputs.FirstOrDefault(curOutput => curOutput is SignalROutput);
                if (null == signalRProvider || !signalRProvider.IsOpen)
                    return;

                _logger.Trace("Resetting SignalR output.");
                signalRProvider.Close();
                Task.Delay(interval).Wait();
                signalRProvider.Open();
                _logger.Info("SignalR output re-initialized.");
            });
        }

        /// <summary>
        /// Only queues the observation; the worker does the writing. A failed Add, for example
        /// after Dispose has disposed the queue, is logged with placeholders when the message is
        /// null.
        /// </summary>
        public void Write(StringObservation message, IConfigurable cfg)
        {
            try
            {
                _obsToOutput.Add(new ObservationToWrite(message, cfg));
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error writing an observation! ID: {0}, Data: {1}", message == null ? Guid.Empty : message.Source.Id, message == null ? " -- NULL MESSAGE -- " : message.Value);
            }
        }

        public void StopLogging()
        {
            // With IsLogging false, the reopen loop reopens only non-logging outputs, so the
            // outputs closed here stay closed.
            IsLogging = false;
            if (Outputs != null)
            {
                Parallel.ForEach(Outputs.Where(o => o.IsLoggingOutput), (loggingOutput) =>
                {
                    try
                    {
                        if (loggingOutput.IsOpen)
                            loggingOutput.Close();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "Error closing logging output to stop logging!");
                    }
                });
            }
        }

        public async void OpenWithoutLogging()
        {
            // Opens only outputs whose IsLoggingOutput is false, which is the reverse of
            // StopLogging's selection.
            Parallel.ForEach(Outputs.Where(o => !o.IsLoggingOutput), (loggingOutput) => { openOutput(loggingOutput); });
            IsOpen = true;
            IsLogging = false;
            await Task.Factory.StartNew(() => { reopenClosedOutputs(); }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Exceptions are logged and not rethrown, so one failing output does not abort the
        /// Parallel.ForEach in Open. When processing is cancelled, the OperationCanceledException
        /// from the wait is logged here as well.
        /// </summary>
        private void openOutput(IOutput output)
        {
            try
            {
                if (!output.IsOpen)
                {
                    output.Open();
                    // Polls every 50 ms until the output reports open, for up to 30 s; one that
                    // opens later (its hub is not up yet) is opened again by reopenClosedOutputs.
                    for (int waits = 0; !output.IsOpen && !_cancellationOfProcessing.IsCancellationRequested && waits < 600; waits++)
                    {
                        Task.Delay(50).Wait(_cancellationOfProcessing.Token);
                    }
                }
                else
                {
                    _logger.Warn("Output already open! " + output.ToString());
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error opening target output!");
            }
        }

        /// <summary>
        /// Runs every 30 s until IsOpen turns false or processing is cancelled. Unlike openOutput,
        /// it calls Open without waiting for the output to report open. The delay throws a
        /// TaskCanceledException on cancellation, which the catch below absorbs.
        /// </summary>
        private async void reopenClosedOutputs()
        {
            try
            {
                while ((!_cancellationOfProcessing.IsCancellationRequested) && (IsOpen))
                {
                    if (IsLogging)
                    {
                        // While logging, every closed output is retried. Otherwise only
                        // non-logging outputs are, so outputs stopped by StopLogging stay closed.
                        foreach (var closedOutput in Outputs.Where(o => !o.IsOpen))
                        {
                            closedOutput.Open();
                        }
                    }
                    else
                    {
                        foreach (var closedOutput in Outputs.Where(o => !o.IsLoggingOutput && !o.IsOpen))
                        {
                            closedOutput.Open();
                        }
                    }
                    await Task.Delay(TimeSpan.FromSeconds(30), _cancellationOfProcessing.Token);
                }
            }
            catch (OperationCanceledException) { /* Do nothing */ }
        }

        private void onMessageUpdated(object sender, StringObservation args)
        {
            try
            {
                // The sender is taken to be the message definition; its configuration ID is looked
                // up in the input manager. A sender of another type makes the cast yield null, and
                // the resulting exception is logged.
                Write(args, _inputManager.FindByID((sender as CALLAREL.ACQModel.Messages.IMessageDefinition).DetailedConfiguration.ID, false));
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error handling message update!");
            }
        }
        /// <summary>
        /// The worker loop. It stops when the token is cancelled or when Dispose has set the token
        /// source to null. Take blocks until an item arrives or cancellation is requested. A failed
        /// take yields null, and the loop checks its condition again.
        /// </summary>
        private void processObservations()
        {
            try
            {
                while ((null != _cancellationOfProcessing) && (!_cancellationOfProcessing.IsCancellationRequested))
                {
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
                        catch (ObjectDisposedException)
                        {
                            _logger.Trace("Can't take Observation from the collection because the thread has been disposed.");
                            obs = null;
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(exc, "Error reading observation from the collection");
                            obs = null;
                        }

                        // Example of the Samos throttle: a first observation at 0.4 s is written
                        // and recorded as 0 s. One at 59.95 s gives 59,950 ms, so it is written
                        // and recorded as 59 s. One at 90 s gives 31,000 ms and is dropped.
                        if (null != obs)
                        {

                            //check if the observation is a samos interface being published as it should be handled a little bit differently than other observations being written to outputs
                            if (obs.Config.DetailedConfiguration is MessageDefinitionModel)
                            {
                                //only tagged Samos messages will be checked for publication status 
                                if ((obs.Config.DetailedConfiguration as MessageDefinitionModel).Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel is SamosDerivedInterfaceModel)
                                {
                                    DateTime lastPublication;
                                    // The first observation for a Samos configuration ID is always
                                    // written and starts its history.
                                    if (_samosHistory.TryGetValue(obs.Config.DetailedConfiguration.ID, out lastPublication))
                                    {
                                        //the most recent derived message should be approximately one minute since the last message was published
                                        //use 100 milliseconds less than a minute for flexibility in published time;
                                        if ((obs.Data.Timestamp - lastPublication).TotalMilliseconds >= 59900)
                                        {
                                            //update record of last published time for this samos interface
                                            _samosHistory.TryUpdate(obs.Config.DetailedConfiguration.ID, obs.Data.Timestamp.Truncate(TimeSpan.TicksPerSecond), lastPublication);

                                            //write the derived message out to the enabled outputs
                                            writeObservationToOutputs(obs);

                                        }
                                    }
                                    else
                                    {
                                        // TryAdd fails only if the ID is already present, and only
                                        // this worker adds entries.
                                        _samosHistory.TryAdd(obs.Config.DetailedConfiguration.ID, obs.Data.Timestamp.Truncate(TimeSpan.TicksPerSecond));

                                        //write the derived message out to the enabled outputs
                                        writeObservationToOutputs(obs);

                                    }
                                    // Skips the general write below, so a Samos message is written
                                    // at most once and dropped ones are not written at all.
                                    continue;
                                }
                            }

                            //all other messages write out automatically when they are received
                            writeObservationToOutputs(obs);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error processing observations!");
            }
        }

        /// <summary>
        /// Writes to the outputs one after another, in list order, on the worker thread. Closed
        /// outputs are skipped with a warning, and any other exception is logged before the next
        /// output is tried.
        /// </summary>
        private void writeObservationToOutputs(ObservationToWrite obs)
        {
            Outputs.ForEach((currentOutput) =>
            {
                try
                {
                    if (currentOutput.IsOpen)
                    {
                        currentOutput.Write(obs.Data, obs.Config);
                    }
                    else
                    {
                        _logger.Warn("Unable to write data to output '{0}' as it is not open.", currentOutput.GetType().FullName);
                    }
                }
                catch (OperationCanceledException)
                {
                    this._logger.Trace("Thread processing observation collected has been requested to cancel.");
                    // An output's cancellation is swallowed unless processing itself was
                    // cancelled. In that case the exception leaves ForEach and ends
                    // processObservations through its outer catch.
                    this._cancellationOfProcessing.Token.ThrowIfCancellationRequested();
                }
                catch (Exception exc)
                {
                    this._logger.Error(exc, "Error writing to output ({0})!  -  {1}", currentOutput.ToString(), obs.Data.Value);
                }
            });
        }

        private void onPublish_MessageAdded(object sender, ACQModel.Messages.IMessageDefinition msg)
        {
            // Each published message definition is hooked individually. Dispose unhooks them by
            // walking every device's messages.
            msg.MessageUpdated += onMessageUpdated;
        }
        private void onPublish_MessageRemoved(object sender, ACQModel.Messages.IMessageDefinition msg)
        {
            if (null != msg)
                msg.MessageUpdated -= onMessageUpdated;
        }

        public void Dispose()
        {
            // Unhooks every message first, so no new observations are queued while shutdown
            // proceeds.
            if (null != _inputManager)
            {
                try
                {
                    IEnumerable<ACQModel.Messages.IMessageDefinition> messages = _inputManager.Devices.Values.SelectMany(curDev => curDev.Messages.Values).ToList();
                    foreach (var msg in messages)
                    {
                        msg.MessageUpdated -= onMessageUpdated;
                    }
                    _inputManager.Publish_MessageAdded -= onPublish_MessageAdded;
                    _inputManager.Publish_MessageRemoved -= onPublish_MessageRemoved;
                }
                catch (Exception exc)
                {
                    _logger.Error(exc, "Error removing linkage between output manager and input manager!");
                }
            }

            try
            {
                _cancellationOfProcessing?.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing observation collection cancellation successful.");
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error canceling worker thread processing observation collection!");
            }
            try
            {
                // Gives the worker up to 5 s to leave Take after cancellation; faults it raised
                // are logged one by one.
                _processingTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException exc)
            {
                foreach (var iexc in exc.InnerExceptions)
                {
                    _logger.Error(iexc, "Error canceling worker thread processing observations");
                }
            }
            finally
            {
                _cancellationOfProcessing?.Dispose();
                // Setting the field to null also ends the worker loop's condition, should the
                // worker still be running.
                _cancellationOfProcessing = null;
            }

            if (null != Outputs)
            {
                //ensure no logging
                Close();
                if (_obsToOutput.Count > 0)
                {
                    _logger.Error("ERROR - DISPOSING OF OUTPUTS WHILE DATA REMAINS IN OUTPUT QUEUE!  DATA IS NOW LOST.");
                }
                // After this, any further Write call fails its Add and is logged.
                _obsToOutput.Dispose();

                Parallel.ForEach(Outputs, (currentOutput) =>
                {
                    try
                    {
                        currentOutput.Dispose();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "Error disposing of output!");
                    }
                });
            }
            Outputs = null;
        }
        #region -- object definitions --
        /// <summary>
        /// Pairs an observation with its configuration, so the worker has both for the Samos check
        /// and for each output's Write.
        /// </summary>
        private class ObservationToWrite
        {
            public readonly CALLAREL.Parsing.Observations.StringObservation Data;
            public readonly CALLAREL.ACQModel.IConfigurable Config;

            public ObservationToWrite(CALLAREL.Parsing.Observations.StringObservation strObs, CALLAREL.ACQModel.IConfigurable cfgModel)
            {
                Data = strObs;
                Config = cfgModel;
            }
        }
        #endregion -- object definitions --
    }
}
