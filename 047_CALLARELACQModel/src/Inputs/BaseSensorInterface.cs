/*
 * Turns raw bytes from a sensor data sink into parsed messages and tracks the interface's open
 * state, leaving Open and Close to subclasses. Assigning DetailedConfiguration builds the Messages
 * dictionary from the enabled, named message definitions in its SensorInterfaceModel.
 * processIncomingData loops while _cancelSource is live, pulling ByteBuffer batches from _dataSink
 * and decoding them as ASCII into one running string. Whichever message definitions claim that
 * text parse it, and text that grows past the maintenance length is cut off and raised through
 * OnUnknownDataFound. On unexpected errors the loop schedules ResetInterface, which closes,
 * reloads the definitions and reopens after a delay.
 */
using NLog;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Extensions;
using CALLAREL.IO;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.ACQModel.Inputs
{
    /// <summary>
    /// Base Sensor Interface class
    /// </summary>
    /// <remarks>NOTE - this is still a virtual class and requires the child class to implement the Open and Close functions</remarks>
    public abstract class BaseSensorInterface : ISensorInterface, IConfigurable, IDisposable, IDataFieldFinder
    {
        /// <summary>
        /// Cancellation token source which can be used to cancel tasks this interface has spawned
        /// </summary>
        protected CancellationTokenSource _cancelSource;
        /// <summary>
        /// Character limit for unconsumed text in processIncomingData. Past it, the text up to the
        /// last control character is reported as unknown; text with no usable control character is
        /// only dropped once it passes ten times this value (10,000 by default). Being static and
        /// writable, it is shared by every interface.
        /// </summary>
        protected static int INCOMING_DATA_MAINTENANCE_LENGTH = 1000;

        /// <summary>
        /// This is the generic data sink where details byte buffer's will be placed, these need to be processed by child class reader
        /// methods and appropriate messages catagorizing the data
        /// </summary>
        protected IInterfaceDataSink<ByteBuffer> _dataSink;

        /// <summary>
        /// Event which is thrown whenever unknown data is found or unmatched data is found
        /// </summary>
        public EventHandler<string> OnUnknownDataFound;

        /// <summary>
        /// Network subclasses set Opening while connecting, and every Close implementation passes
        /// through Closing before ending at Closed.
        /// </summary>
        public enum OpenStates
        {
            Opening,
            Open,
            Closing,
            Closed
        }

        protected Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards each read and write of _currentOpenState from worker tasks and reset
        /// continuations; a check followed by a set is two separately locked steps, not one atomic
        /// step.
        /// </summary>
        private object _stateLock = new object();
        private OpenStates _currentOpenState = OpenStates.Closed;

        public OpenStates OpenState
        {
            get
            {
                lock (_stateLock)
                {
                    return _currentOpenState;
                }
            }
            protected set
            {
                lock (_stateLock)
                {
                    _currentOpenState = value;
                }
            }
        }

        /// <inheritdoc/>
        public bool IsEnabled { get => (DetailedConfiguration as SensorInterfaceModel).IsEnabled; }

        /// <inheritdoc/>
        public bool IsRequestedByClient { get => false; set { } }

        /// <inheritdoc/>
        public DateTime? LatestKeepAlive { get; set; }

        /// <summary>
        /// Leaves DetailedConfiguration unset, so the subclass must assign it before IsEnabled,
        /// Metrics or message loading run, since those cast it without a null check.
        /// </summary>
        public BaseSensorInterface(IInterfaceDataSink<ByteBuffer> dataSink)
        {
            _currentOpenState = OpenStates.Closed;
            _dataSink = dataSink;
        }

        public BaseSensorInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel)
        {
            _currentOpenState = OpenStates.Closed;
            _dataSink = dataSink;
            DetailedConfiguration = cfgModel;
        }

        /// <summary>
        /// Sums the per-message metrics and takes the earliest start time. With no message
        /// definitions, Min throws on the empty sequence, so the catch logs it and the result keeps
        /// zero totals and DateTime.MinValue. The ulong sums wrap on overflow in C#'s default
        /// unchecked context.
        /// </summary>
        public DataMetrics Metrics
        {
            get
            {
                DataMetrics m = new DataMetrics()
                {
                    AmountOfDataReceived = 0,
                    MessageCount = 0,
                    ProcessingStartTime = DateTime.MinValue,
                    VerbosityRating = 0
                };
                try
                {
                    m.AmountOfDataReceived = Messages.Values.Aggregate(0UL, (sum, curMsg) => sum + curMsg.Metrics.AmountOfDataReceived);
                    m.MessageCount = Messages.Values.Aggregate(0UL, (sum, curMsg) => sum + curMsg.Metrics.MessageCount);
                    m.ProcessingStartTime = Messages.Values.Min(curMsg => curMsg.Metrics.ProcessingStartTime);
                    m.VerbosityRating = Messages.Values.Aggregate(0UL, (sum, curMsg) => sum + curMsg.Metrics.VerbosityRating);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error calculating metrics for device {0} ({1})", DetailedConfiguration.Name, DetailedConfiguration.ID);
                }
                return m;
            }
        }

        /// <summary>  
        /// Updates the detailed configuration info for this interface...this is typically used when configuration info is updated by CFE Manager Service
        /// </summary>  
        public IConfigModel DetailedConfiguration
        {
            get
            {
                return _detailedConfigModel;
            }
            set
            {
                // Compares references, so reassigning the same instance does nothing. A new
                // instance calls loadMessages without reset, which builds only while Messages is
                // still null, so later configuration changes keep the existing definitions until a
                // reset rebuilds them.
                if (_detailedConfigModel != value)
                {
                    _detailedConfigModel = value;
                    loadMessages();
                }
            }
        }
        private IConfigModel _detailedConfigModel;

        /// <summary>
        /// Pairs of a MessageConfigModel's ID and IMessageDefinition
        /// </summary>
        /// <remarks>
        /// I dd it this way so we could check (TryGetValue)
        /// by the MessageConfigModelID sent in the data,
        /// e.g. _messages[messageId].ProcessMessage(...).
        /// IDictionary did not work b/c we remove/add them later.</remarks>
        public ConcurrentDictionary<Guid, IMessageDefinition> Messages { get; protected set; }

        /// <summary>
        /// Find the DataField on the Sensor Interface's Message Definitions by its ID
        /// </summary>
        /// <param name="id">The ID of the DataField to find</param>
        /// <returns>The DataField if found, otherwise null</returns>
        /// <remarks>
        /// This method calls FindDataField on the each  
        /// of the MessageDefinitions on the Sensor Interface 
        /// until a Message Definition responds with a non-null 
        /// value.  If no DataField is found, this method will
        /// return null.</remarks>
        public IDataField FindDataField(Guid id)
        {
            // An empty dictionary created here also makes a later loadMessages call without reset
            // return without loading.
            if (Messages == null) Messages = new ConcurrentDictionary<Guid, IMessageDefinition>();

            // Each definition must also implement IDataFieldFinder or the Cast throws. The first
            // non-null match wins, and ConcurrentDictionary has no fixed enumeration order.
            foreach (IDataFieldFinder msgDef in Messages.Values.Cast<IDataFieldFinder>())
            {
                IDataField dataField = msgDef.FindDataField(id);
                if (dataField != null) return dataField;
            }
            return null;
        }

        /// <summary>
        /// Load message definitions from the configuration model
        /// </summary>
        /// <param name="reset">If true, reset the message definitions</param>
        protected virtual void loadMessages(bool reset = false)
        {
            if (Messages != null && !reset) return;
            Messages = new ConcurrentDictionary<Guid, IMessageDefinition>();

            // A configuration that is not a SensorInterfaceModel makes the as-cast yield null, and
            // this line then throws. Disabled definitions and ones without a DisplayName are
            // skipped.
            foreach (MessageDefinitionModel cfg in (DetailedConfiguration as SensorInterfaceModel).MessageDefinitions.Where(c => c.IsEnabled && c.DisplayName != null))
            {
                // TryAdd keeps the first definition for a repeated ID and skips the rest.
                Messages.TryAdd(cfg.ID, MessageDefinitionFactory.GenerateMessageDefinition(cfg, this));
            }
        }

        /// <summary>
        /// Runs as a task started by NetworkInterface.Open until _cancelSource is nulled or
        /// cancelled. tmpData persists across batches so a message split over several reads is
        /// joined before parsing. curMsgDef holds a definition still matching leftover text, and
        /// msgTimestamp holds the timestamp of the chunk where the pending message began.
        /// </summary>
        protected virtual void processIncomingData()
        {
            string tmpData = "";
            // ASCII decoding turns each byte above 0x7F into '?', so message definitions see only
            // 7-bit text.
            Encoding enc = System.Text.Encoding.ASCII;
            DateTime? msgTimestamp = null;
            BaseMessage curMsgDef = null;

            while (_cancelSource != null && !_cancelSource.Token.IsCancellationRequested)
            {
                try
                {
                    Queue<ByteBuffer> dataQueue = new Queue<ByteBuffer>(_dataSink.GetData(_cancelSource));
                    while (dataQueue.Any())
                    {
                        ByteBuffer curData = dataQueue.Dequeue();
                        tmpData += enc.GetString(curData.Buffer);
                        if (tmpData == "") continue;

                        // While a message is pending, the timestamp of its first chunk is kept
                        // rather than replaced.
                        if (msgTimestamp == null || curMsgDef == null)
                            msgTimestamp = curData.Timestamp;

                        // A definition left pending from an earlier chunk gets the accumulated
                        // text first. A true result means it consumed its message, so the
                        // timestamp moves to this chunk and the pending slot clears.
                        if (curMsgDef != null)
                        {
                            if (curMsgDef.ProcessMessage(ref tmpData, msgTimestamp.Value))
                            {
                                msgTimestamp = curData.Timestamp;
                                curMsgDef = null;
                            }
                        }

                        // Each definition that recognises the text then parses as many consecutive
                        // messages as it can, since one chunk may hold several.
                        foreach (IMessageDefinition msgDef in Messages.Values)
                        {
                            if (msgDef.IsDefinedByThisMsgDef(tmpData))
                            {
                                BaseMessage msgParser = msgDef as BaseMessage;
                                while (msgParser.ProcessMessage(ref tmpData, msgTimestamp.Value))
                                {
                                    // Once only blank text remains, the timestamp is cleared so
                                    // the next chunk supplies a fresh one.
                                    if (string.IsNullOrWhiteSpace(tmpData))
                                    {
                                        msgTimestamp = null;
                                        break;
                                    }
                                }
                                // Leftover text that still matches is treated as the start of an
                                // incomplete message and parked so it receives the next chunk
                                // first.
                                if (!string.IsNullOrWhiteSpace(tmpData) && msgDef.IsDefinedByThisMsgDef(tmpData))
                                {
                                    curMsgDef = msgParser;
                                }
                            }
                        }

                        // If the remaining (tmpData) exceeds the data length we are okay with the interface holding in memory
                        // Flag the data to be 'unknown' and issue the event
                        if (tmpData.Length > INCOMING_DATA_MAINTENANCE_LENGTH)
                        {
                            _logger.Debug("Incoming data stream for {0} has exceeded {1} characters without having a matching message definition, resetting variable to avoid it from taking up to much memory and sending data to CFE Auto-Detection Service", DetailedConfiguration.ID, INCOMING_DATA_MAINTENANCE_LENGTH);

                            string unknownData;
                            // Reports text up to the last control character and keeps what
                            // follows. For example, take 1,005 characters ending in a control
                            // character at index 1,004, with an earlier one at 600: the first 601
                            // characters are reported and 404 are kept. With no earlier one, all
                            // 1,005 are reported and tmpData becomes empty.
                            int pos = tmpData.LastIndexOfAny(BaseMessage.VALID_CONTROL_CHARS);
                            if (pos > 0)
                            {
                                if (pos == (tmpData.Length - 1))
                                {
                                    int tmpPos = pos;
                                    string tmpTestStr = tmpData.Substring(0, pos - 1);
                                    pos = tmpTestStr.LastIndexOfAny(BaseMessage.VALID_CONTROL_CHARS);
                                    if (pos < 0)
                                    {
                                        pos = tmpPos;
                                    }
                                }
                                unknownData = tmpData.Substring(0, pos + 1);
                                tmpData = tmpData.Remove(0, pos + 1);
                            }
                            else
                            {
                                // This branch covers a control character only at index 0 or none
                                // at all. The whole text is reported but kept, so each further
                                // chunk reports the grown text again until it passes ten times the
                                // limit.
                                unknownData = tmpData;
                                if (tmpData.Length > 10 * INCOMING_DATA_MAINTENANCE_LENGTH)
                                    tmpData = "";
                            }

                            if (!string.IsNullOrWhiteSpace(unknownData))
                                OnUnknownDataFound?.Invoke(this, unknownData);
                        }
                    }
                }
                catch (OperationCanceledException oce)
                {
                    _logger.Trace(oce, "Thread processing interface ({0}) data is aborting due to cancellation exception!", DetailedConfiguration.Name);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error reading from sensor interface ({0})!", DetailedConfiguration.Name);
                    // Any other error while the interface is still wanted schedules a reset after
                    // 10 seconds without awaiting it and leaves this loop; the reset's Open starts
                    // a fresh processing task for network interfaces.
                    if ((_cancelSource != null) && !_cancelSource.Token.IsCancellationRequested)
                    {
                        ResetInterface(10); // delay first before continuing on.
                        return;
                    }
                }
            }
            _logger.Trace("Thread processing interface (" + DetailedConfiguration.Name + ") data has been requested to cancel and is exiting. ");
        }

        private bool matchMessageDefinitionForData(ref BaseMessage matchingMsgDef, string incomingData)
        {
            if (String.IsNullOrWhiteSpace(incomingData)) return false;
            if (matchingMsgDef != null) return true;

            foreach (IMessageDefinition msgDef in Messages.Values)
            {
                if (msgDef.IsDefinedByThisMsgDef(incomingData))
                {
                    matchingMsgDef = msgDef as BaseMessage;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs as a continuation after the delay: it closes, rebuilds Messages, then reopens if
        /// enabled, and always yields this interface. A failed open that leaves the state not Open
        /// schedules another reset, so attempts repeat until one succeeds, the interface is
        /// disabled or cancellation is requested.
        /// </summary>
        public Task<ISensorInterface> ResetInterface(int secondsToDelay = 0)
        {
            return Task.Delay(TimeSpan.FromSeconds(secondsToDelay)).ContinueWith<ISensorInterface>(_ =>
            {
                // NetworkInterface.Close nulls _cancelSource, so after a completed Close this
                // guard lets the reset proceed.
                if (_cancelSource != null && _cancelSource.IsCancellationRequested) return this;
                _logger.Info("Attempting to reset sensor interface ({0})!", DetailedConfiguration.Name);
                try
                { 
                    this.Close();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error closing interface during a reset attempt for {0}", DetailedConfiguration.Name);
                }

                // Discards every current definition, including ones added through AddMessage, and
                // reloads from DetailedConfiguration.
                loadMessages(true);

                if (IsEnabled)
                {
                    try
                    {
                        Open();
                    }
                    catch (Exception)
                    {
                        if (OpenState != OpenStates.Open)
                        {
                            // A zero delay becomes 5 seconds so repeated failures don't retry in a
                            // tight loop; the retry is not awaited, so this task completes first.
                            if (secondsToDelay == 0) secondsToDelay = 5;
                            ResetInterface(secondsToDelay);
                            return this;
                        }
                    }
                }
                return this;
            });
        }


        /// <inheritdoc/>
        public virtual void AddMessage(IMessageDefinition cfgModel)
        {
            if (cfgModel == null) throw new ArgumentNullException("cfgModel", "Invalid config model passed to AddMessage function!");
            // A duplicate ID is logged and the existing definition is kept.
            if (!this.Messages.TryAdd(cfgModel.ID, cfgModel))
                _logger.Error("Error adding message definition with message ID {0}!", cfgModel.ID);
            else
                _logger.Info($"Adding new message - {cfgModel.ID} ( {cfgModel.GetDisplayName()} )");

        }

        /// <inheritdoc/>
        public virtual void RemoveMessage(IMessageDefinition cfgModel)
        {
            if (cfgModel == null) throw new ArgumentNullException("cfgModel", "Invalid config model passed to RemoveMessage function!");
            if (!this.Messages.TryRemove(cfgModel.ID, out var removedMessage))
                _logger.Error("Error removing message definition with message ID {0} - unable to find an existing message definition with that ID to remove!", cfgModel.ID);
            else
                _logger.Info($"Removing message - {cfgModel.ID} ( {cfgModel.GetDisplayName()} )");
        }

        /// <inheritdoc/>
        public virtual void UpdateMessage(IMessageDefinition cfgModel)
        {
            if (cfgModel == null) throw new ArgumentNullException("cfgModel", "Invalid config model passed to UpdateMessage function!");
            if (this.Messages.ContainsKey(cfgModel.ID))
            {
                if (!this.Messages.TryAddOrUpdate(cfgModel.ID, cfgModel))
                    _logger.Error("Error updating message definition with message ID {0}!", cfgModel.ID);
                else
                    _logger.Info($"Updating message - {cfgModel.ID} ( {cfgModel.GetDisplayName()} )");
            }
            else
            {
                _logger.Error("Error updating message definition for message with ID {0} - unable to find an existing message definition to update!", cfgModel.ID);
            }
        }

        /// <inheritdoc/>
        /// <remarks>Still required by parent class</remarks>
        public abstract void Open();

        /// <inheritdoc/>
        /// <remarks>Still required by parent class</remarks>
        public abstract void Close();

        /// <summary>
        /// Disposes each message definition but neither closes the interface nor touches the data
        /// sink. NetworkInterface hides this method with new, so a call through IDisposable or a
        /// BaseSensorInterface reference still lands here.
        /// </summary>
        public void Dispose()
        {
            foreach (IMessageDefinition m in this.Messages.Values)
            {
                m.Dispose();
            }
        }
    }
}
