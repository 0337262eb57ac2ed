/*
 * Tries candidate line settings one after another on a single serial port until one of them yields
 * usable messages, then publishes those messages to subscribers. detectAsync drives the search:
 * first the eight common settings, then, if asked, the prioritized combinations built in the
 * constructor from reference data. Each attempt goes through detectOnSettingsAsync, which raises
 * ListenOnSettingsStarted, renews _cancelSource and runs listenOnSettings under an 11-second limit
 * from runForPeriodAsync. listenOnSettings reopens the port with the new settings,
 * processIncomingData gathers ASCII text into the TestData, and getDetectionResult turns that text
 * into messages whose sentence labels are not already configured on the port. _cancelSource is
 * shared by all of these and is cancelled by the timeout, by junk data, by quick-test success, by
 * closing the port and by a stop request, while OpenState tracks the port across attempts.
 */
using NLog;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs.SerialIO;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.IO;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.AutoDetect
{
    /// <summary>
    /// Listener for one ServerSerialPort; all I/O goes through a dotNETSerial instance that writes
    /// into the injected data sink, and this class only reads text back out of that sink.
    /// </summary>
    internal class SerialPortListener
        : MessageListener
    {
        #region Fields

        /// <summary>
        /// When true, any received bytes count as success: processIncomingData stops at the first
        /// data and listenOnSettings reports a single placeholder message instead of parsed ones.
        /// </summary>
        protected bool _inQuickDataTestMode = false;
        /// <summary>
        /// Candidates for the full search, filled once by setPortSettings; addToTestSettings keeps
        /// the entries unique by ComPortSettings equality.
        /// </summary>
        protected List<TestData> _settingsToTest = new List<TestData>();
        /// <summary>
        /// Limit for one attempt; when it passes first, runForPeriodAsync cancels _cancelSource,
        /// which ends processIncomingData's loop.
        /// </summary>
        private readonly TimeSpan _timePerTest = new TimeSpan(0, 0, 11); // 11 seconds
        /// <summary>
        /// Sentence labels from the enabled interface's NMEA definitions; a null list is treated by
        /// labelIsDefinedOnPort as "nothing configured".
        /// </summary>
        private List<UERefModel> _sentenceLabelsDefinedOnPort;
        /// <summary>
        /// Always tried first, in ExecutionIndex order 1 to 8, whether or not the full search is
        /// requested; the full search later skips any candidate equal to one of these.
        /// </summary>
        private readonly TestData[] _commonSettings = new TestData[]
        {
            new TestData(new SerialPortSettings() { BaudRate = 4800, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 1 }),
            new TestData(new SerialPortSettings() { BaudRate = 9600, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 2 }),
            new TestData(new SerialPortSettings() { BaudRate = 1200, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 3 }),
            new TestData(new SerialPortSettings() { BaudRate = 19200, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 4 }),
            new TestData(new SerialPortSettings() { BaudRate = 9600, ParityValue = Parity.Even, DataBits = 7, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 5 }),
            new TestData(new SerialPortSettings() { BaudRate = 4800, ParityValue = Parity.Even, DataBits = 7, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 6 }),
            new TestData(new SerialPortSettings() { BaudRate = 38400, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.None, ExecutionIndex = 7 }),
            new TestData(new SerialPortSettings() { BaudRate = 9600, ParityValue = Parity.None, DataBits = 8, StopBitsValue = StopBits.One, FlowControl = Handshake.RequestToSend, ExecutionIndex = 8 })
        };
        /// <summary>
        /// Pause in milliseconds between two failed attempts, skipped after a success or a stop.
        /// </summary>
        protected int _settingsDetectionWait = 3000; // 3 seconds
        /// <summary>
        /// Replaced by setupCOM before every attempt; the instance made in the constructor (4800
        /// baud, 8 data bits, no parity, one stop bit, no handshake) is disposed before the first
        /// port open.
        /// </summary>
        private dotNETSerial _serialIO;
        /// <summary>
        /// A new source is made at the start of each attempt, because the previous one has normally
        /// been cancelled by then.
        /// </summary>
        protected CancellationTokenSource _cancelSource;
        /// <summary>
        /// Receives the bytes read by _serialIO; processIncomingData drains it, closeCOM clears it
        /// and Dispose disposes it if it implements IDisposable.
        /// </summary>
        private IInterfaceDataSink<ByteBuffer> _dataSink;
        protected bool _disposed = false;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// The enabled interface is set before setPortSettings, because setPortSettings reads
        /// EnabledSensorInterface to put the configured line settings into the candidate list ahead
        /// of the generated combinations.
        /// </summary>
        public SerialPortListener(ServerSerialPort serverPort, IInterfaceDataSink<ByteBuffer> dataSink)
            : base(serverPort)
        {
            // The "as" cast passes null for any interface that is not a ComInterfaceModel, which
            // clears the enabled interface instead of throwing.
            SetEnabledSensorInterface(serverPort.EnabledSensorInterface as ComInterfaceModel);
            _dataSink = dataSink;
            _serialIO = new dotNETSerial(_dataSink, ((ServerSerialPort)_thisMessageInterface).DevicePath,
                4800, 8, Parity.None, StopBits.One, Handshake.None);
            
            setPortSettings();
            _cancelSource = new CancellationTokenSource();
            _logger.Trace("{0} initialized on {1}.", _typeName, _thisMessageInterface.Name);
        }


		#endregion Constructors

		#region Methods

		/// <summary>
		/// Three outcomes: a null interface clears the port's interface only if one was set; a
		/// disabled interface always clears it; an enabled one must be a ComInterfaceModel on this
		/// port's COM number, or ArgumentException is thrown. Each clearing or setting also
		/// rebuilds _sentenceLabelsDefinedOnPort.
		/// </summary>
		public override void SetEnabledSensorInterface(SensorInterfaceModel sensorInterface)
        {
            _logger.Trace($"{_typeName}:  For {_thisMessageInterface.Name} listener, setting EnabledSensorInterface if required.  The sent sensor interface is {(sensorInterface == null ? "" : "not")} null.");
            
            if (sensorInterface == null)
            {
                if (_thisMessageInterface.EnabledSensorInterface != null)
                {
                    _logger.Trace($"{_typeName}: Setting the EnabledSensorInterface property on {_thisMessageInterface.Name} to null.");
                    _thisMessageInterface.EnabledSensorInterface = null;
                    _sentenceLabelsDefinedOnPort = new List<UERefModel>();
                }
            }
            else
            {
                if (!sensorInterface.IsEnabled)
                {
                    _logger.Trace($"{_typeName}: The COM Interface {sensorInterface.ID} on {_thisMessageInterface.Name} is not enabled.  {(_thisMessageInterface.EnabledSensorInterface == null ? "Not setting EnabledSensorInterface on the port." : "Setting the EnabledSensorInterface property on the port to null")}.");
                    _thisMessageInterface.EnabledSensorInterface = null;
                    _sentenceLabelsDefinedOnPort = new List<UERefModel>();
                }
                else
                {
                    if (!(sensorInterface is ComInterfaceModel))
                        throw new ArgumentException("The Sensor Interface for a SerialPortListener must be a ComInterfaceModel.");

                    // Compares the port number against the interface's ComPort; for example, a
                    // listener on port 3 given an interface with ComPort 5 throws before anything
                    // is changed.
                    if (_thisMessageInterface != null && !(((ServerSerialPort)_thisMessageInterface).ComPortNo == ((ComInterfaceModel)sensorInterface).ComPort))
                    {
                        var msg = $"Attempt to set a listener's enabled Sensor Interface to a port other than the listener's port!  Current listener port {_thisMessageInterface.Name}, sent interface port {"COM" + ((ComInterfaceModel)sensorInterface).ComPort}.";
                        throw new ArgumentException(msg);
                    }

                    _logger.Trace($"{_typeName}: Setting the EnabledSensorInterface property on {_thisMessageInterface.Name} to new or modified COM Interface {sensorInterface.ID}.");
                    _thisMessageInterface.EnabledSensorInterface = sensorInterface;
                    // Only NmeaMessageDefModel definitions contribute labels; other message
                    // definitions are ignored, both here and in the list below.
                    _logger.Trace($"{_typeName}: Setting the defined sentence labels on {_thisMessageInterface.Name} to the sentence labels in new or modified COM Interface {sensorInterface.ID}.  Labels are {string.Join(",", sensorInterface.MessageDefinitions.Where(m => m is NmeaMessageDefModel).Select(m => ((NmeaMessageDefModel)m).SentenceLabel.SelectedRefModel.Name))}");
                    _sentenceLabelsDefinedOnPort = new List<UERefModel>();
                    _sentenceLabelsDefinedOnPort.AddRange(sensorInterface.MessageDefinitions.Where(m => m is NmeaMessageDefModel).Select(m => ((NmeaMessageDefModel)m).SentenceLabel.SelectedRefModel));
                }
            }
        }

        /// <summary>
        /// Returns true when detection should stop, either because messages were published or
        /// because acquisition holds the port. It returns false for a null result or an empty
        /// message list so that the caller moves on to the next settings.
        /// </summary>
        protected bool handleDetectedMessages(TestData settings, ListenerTaskResult listenerResult)
        {
            var portSettings = settings.ComPortSettings;
            // if the result has a collection of messages -
            if (listenerResult != null && listenerResult.ReceivedMessages.Any())
            {
                // While acquisition holds the port, any result with messages ends detection
                // without publishing anything.
                if (MessageInterface.IsLockedByAcq)
                    return true;

                // capture the received messages into the DetectedMessages property so that any external subscribers can use them.
                // Recall that the ReceivedMessages property is only the latest result.
                DetectedMessages = listenerResult.ReceivedMessages
                    .Select(m => getPortMessage(m, listenerResult.InterfaceSettings)).ToList();

                // In quick test mode the count is not logged, because the single message is only a
                // placeholder for "data seen".
                _logger.Info(
                    "{0}: {1} on {2}, Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}." + Environment.NewLine,
                    _typeName, 
                    _inQuickDataTestMode ? "active data found" : DetectedMessages.Count + " valid messages detected", 
                    _thisMessageInterface.Name,
                    portSettings.BaudRate,
                    portSettings.ParityValue,
                    portSettings.StopBitsValue,
                    portSettings.DataBits,
                    portSettings.FlowControl);

                return true;
            }
            else
            {
                _logger.Debug("{0}: {1} on {2}, Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.  Moving to next test settings.",
                    _typeName,
                    _inQuickDataTestMode ? "no data found" : "no valid messages detected",
                    _thisMessageInterface.Name,
                    portSettings.BaudRate,
                    portSettings.ParityValue,
                    portSettings.StopBitsValue,
                    portSettings.DataBits,
                    portSettings.FlowControl);

                return false;
            }
        }

        /// <summary>
        /// Stops at the first settings for which handleDetectedMessages returns true, or when a
        /// stop is requested. Otherwise it runs every common setting, and then, unless
        /// commonSettingsOnly is set, every other candidate, logging exhaustion if none succeed.
        /// </summary>
        protected override async Task detectAsync(bool commonSettingsOnly)
        {
            _logger.Info($"Listening on common settings for {_thisMessageInterface.Name}.");

            // first, test all of the common settings.
            foreach (var commonSettings in _commonSettings.OrderBy(s => s.ComPortSettings.ExecutionIndex))
            {
                // Waits for the whole attempt, including the port close, so only one set of
                // settings is ever in use on the port at a time.
                ListenerTaskResult result = await detectOnSettingsAsync(commonSettings);
                if (handleDetectedMessages(commonSettings, result))
                    return;
                // Checked only between attempts; an attempt that is already running ends on its
                // own timeout or through cancellation.
                if (shouldExitDetection())
                {
                    _cancelSource.Cancel();
                    return;
                }
                else
                    await Task.Delay(_settingsDetectionWait);
            }

            if (!commonSettingsOnly)
            {
                _logger.Info($"Common settings test cycle complete for {_thisMessageInterface.Name} and no valid messages found.  Starting the complete settings loop.");
                // Drops candidates equal to a common setting, since those were just tried; e.g.
                // 9600/None/8/One/None from the reference data would not be tested twice.
                var otherSettings = _settingsToTest.Where(s => !_commonSettings.Any(cs => cs.ComPortSettings.Equals(s.ComPortSettings))).ToList();
                foreach (var settings in otherSettings.OrderBy(s => s.ComPortSettings.ExecutionIndex))
                {
                    ListenerTaskResult result = await detectOnSettingsAsync(settings);
                    if (handleDetectedMessages(settings, result))
                        return;
                    if (shouldExitDetection())
                    {
                        _cancelSource.Cancel();
                        return;
                    }
                    else
                        await Task.Delay(_settingsDetectionWait);
                }
            }

            // Reached only when no attempt succeeded and no stop was requested.
            _logger.Info("All requested settings have been exhausted on {0} and no valid messages were found.", _thisMessageInterface.Name);
        }

        /// <summary>
        /// Reads _stopListening, which is set elsewhere; only called between attempts.
        /// </summary>
        private bool shouldExitDetection()
        {
            if (_stopListening)
            {
                _logger.Info(_typeName + ":  requested to stop listening on  " + _thisMessageInterface.Name + ".  Exiting detection on the port.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs one timed attempt with the given settings and always returns a result, because
        /// listenOnSettings returns a ListenerTaskResult with a non-null message list on every
        /// normal path.
        /// </summary>
        protected async Task<ListenerTaskResult> detectOnSettingsAsync(TestData testData)
        {
            var e = new ListenEventArgs()
            {
                ComPort = _thisMessageInterface.Name,
                ComPortSettings = testData.ComPortSettings,
                IsQuickTest = _inQuickDataTestMode
            };
            // Subscribers are notified before the port is touched, so they see the settings even
            // if opening fails.
            onListenOnSettingsStarted(e);

            // The old source is disposed before it is replaced; runForPeriodAsync and
            // stopProcessingData later read the field, so they act on this new source.
            _cancelSource.Dispose();
            _cancelSource = new CancellationTokenSource();

            var portSettings = testData.ComPortSettings;
            _logger.Trace("{0}: {1} started on {2}, Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.",
                _typeName,
                _inQuickDataTestMode ? "port test task" : "listening task",
                _thisMessageInterface.Name,
                portSettings.BaudRate,
                portSettings.ParityValue,
                portSettings.StopBitsValue,
                portSettings.DataBits,
                portSettings.FlowControl);

            // The token is read here, after the new source exists, so this attempt's listener
            // watches this attempt's source.
            var workTask = Task.Run(() => runForPeriodAsync(() => listenOnSettings(testData, _cancelSource.Token)), _cancelSource.Token);
            ListenerTaskResult result = await workTask;

            // ReceivedMessages is read without a null check; listenOnSettings always fills it.
            _logger.Debug("{0}: {1} completed on {2}, Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.  {8} messages found.",
                _typeName, 
                _inQuickDataTestMode ? "port test task" : "listening task",
                _thisMessageInterface.Name,
                portSettings.BaudRate,
                portSettings.ParityValue,
                portSettings.StopBitsValue,
                portSettings.DataBits,
                portSettings.FlowControl,
                result.ReceivedMessages.Count);

            return result;
        }


        /// <summary>
        /// Builds _settingsToTest once: the configured interface's settings first, if the
        /// configuration has one, then the prioritized combinations.
        /// </summary>
        private void setPortSettings()
        {
            _logger.Trace(_typeName + ": Setting port settings on " + _thisMessageInterface.Name);

            if (_thisMessageInterface.ConfigHasEnabledInterface)
            {
                // Added before the combinations, so if a combination equals the configured
                // settings, the configured entry is the one that is kept.
                addToTestSettings(new TestData(getPortSettingsFromInterface((ComInterfaceModel)_thisMessageInterface.EnabledSensorInterface)));
            }
            addPrioritizedTestSettings();
        }

        /// <summary>
        /// Maps the database names of parity, stop bits and flow control to the enum values through
        /// SerialPortSensorDetector; ExecutionIndex is left at its default.
        /// </summary>
        private SerialPortSettings getPortSettingsFromInterface(ComInterfaceModel comInterface) 
        {
            return new SerialPortSettings()
            {
                BaudRate = comInterface.BaudRate,
                ParityValue = SerialPortSensorDetector.GetParityFromDatabaseValue(comInterface.Parity.Name),
                StopBitsValue = SerialPortSensorDetector.GetStopBitsFromDatabaseValue(comInterface.StopBits.Name),
                DataBits = comInterface.DataBits,
                FlowControl = SerialPortSensorDetector.GetFlowControlFromDatabaseValue(comInterface.FlowControl.Name)
            };
        }

        /// <summary>
        /// Skips settings already present by equality, so the first entry added wins.
        /// </summary>
        private void addToTestSettings(TestData settings)
        {
            if (!_settingsToTest.Select(s => s.ComPortSettings).Contains(settings.ComPortSettings))
            {
                _settingsToTest.Add(settings);
            }
        }

        /// <summary>
        /// Builds the full Cartesian product of parity, data bits, stop bits, flow control and baud
        /// rate, each list ordered by its priority. The baud rate changes fastest, and
        /// ExecutionIndex counts up per combination even when addToTestSettings drops a duplicate.
        /// For example, 2 parities, 2 data bit values, 1 stop bit value, 1 flow control value and 3
        /// baud rates give 12 combinations with indices 1 to 12, the first three differing only in
        /// baud rate.
        /// </summary>
        private void addPrioritizedTestSettings() 
        {
            _logger.Trace(_typeName + ": Setting prioritized test settings on " + _thisMessageInterface.Name);
            // Enum.Parse requires each parity name to match a Parity member name exactly, or it
            // throws.
            var parities = ReferenceModel.Instance.Parities.Values
                .OrderBy(p => p.Priority).Select(p => (Parity)Enum.Parse(typeof(Parity), p.Name)).ToList();
            var dataBits = ReferenceModel.Instance.DataBits.Values
                .OrderBy(p => p.Priority).Select(db => db.ID).ToList();
            var stopBits = ReferenceModel.Instance.StopBits.Values
                .OrderBy(p => p.Priority).Select(sb => SerialPortSensorDetector.GetStopBitsFromDatabaseValue(sb.Name)).ToList();
            var flowControls = ReferenceModel.Instance.FlowControls.Values
                .OrderBy(p => p.Priority).Select(fc => SerialPortSensorDetector.GetFlowControlFromDatabaseValue(fc.Name)).ToList();
            // Only baud rates the port lists as available are used; if none match, the product is
            // empty and no combinations are added.
            var baudRates = ReferenceModel.Instance.BaudRates.Values.Where(br => ((ServerSerialPort)_thisMessageInterface).AvailableBaudRates.Contains(br.ID))
                .OrderBy(b => b.Priority).Select(b => b.ID).ToList();

            var settingIndex = 0;
            for (int iParity = 0; iParity < parities.Count; iParity++)
            {
                for (int iDataBit = 0; iDataBit < dataBits.Count; iDataBit++)
                {
                    for (int iStopBit = 0; iStopBit < stopBits.Count; iStopBit++)
                    {
                        for (int iFlowControl = 0; iFlowControl < flowControls.Count; iFlowControl++)
                        {
                            for (int iBaudRate = 0; iBaudRate < baudRates.Count; iBaudRate++)
                            {
                                var ps = new SerialPortSettings()
                                {
                                    BaudRate = baudRates[iBaudRate],
                                    ParityValue = parities[iParity],
                                    DataBits = dataBits[iDataBit],
                                    StopBitsValue = stopBits[iStopBit],
                                    FlowControl = flowControls[iFlowControl],
                                    ExecutionIndex = ++settingIndex
                                };
                                addToTestSettings(new TestData(ps));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The previous instance is always disposed first, so only one dotNETSerial holds the
        /// device path at a time.
        /// </summary>
        private void setupCOM(SerialPortSettings settings)
        {
            disposeOfCOM();
            _serialIO = new dotNETSerial(_dataSink, ((ServerSerialPort)_thisMessageInterface).DevicePath,
                settings.BaudRate, settings.DataBits, settings.ParityValue, settings.StopBitsValue, settings.FlowControl);
        }

        /// <summary>
        /// _serialIO ends up null even if Dispose throws; the error is logged and not rethrown.
        /// </summary>
        private void disposeOfCOM()
        {
            try
            {
                if (_serialIO != null)
                    _serialIO.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error(e, "{0}: error disposing of serial port {1}.", _typeName, _thisMessageInterface.Name);
            }
            finally
            {
                _serialIO = null;
            }
        }

		/// <summary>
		/// Brings the port to Closed whatever state it is in, opens it with the new settings, reads
		/// until cancelled, closes it again and builds the result. If opening fails, the earlier
		/// OpenState is restored and a result is built from whatever the TestData already holds.
		/// </summary>
		private ListenerTaskResult listenOnSettings(TestData settings, CancellationToken token)
        {
            var s = settings.ComPortSettings;

			// 1. set the port properties and open the port.
			if (OpenState == OpenStates.Open)
            {
                // closeCOM also cancels _cancelSource, which at this point is the source that was
                // just created for this attempt.
                _logger.Info("{0}: closing {1} to listen with new settings.", _typeName, _thisMessageInterface.Name);
                closeCOM();
                _logger.Trace("{0}: port {1} closing complete.  OpenState: {2}", _typeName, _thisMessageInterface.Name, OpenState);
            }

            // A port still in Opening is closed as well, so the open below always starts from a
            // closed device.
            if (OpenState == OpenStates.Opening)
            {
				_logger.Error("{0}: ready to close {1} to listen with new settings but it is currently opening.  Closing.", _typeName, _thisMessageInterface.Name);
				closeCOM();
				_logger.Trace("{0}: port {1} closing complete.  OpenState: {2}", _typeName, _thisMessageInterface.Name, OpenState);
			}

            // Polls every 10 ms; Wait(token) throws OperationCanceledException if the attempt is
            // cancelled while waiting, and that exception leaves this method.
            if (OpenState == OpenStates.Closing)
            {
				_logger.Error("{0}: ready to close {1} to detect with new settings but it is currently closing.  Waiting for closing to complete.", _typeName, _thisMessageInterface.Name);
                while (OpenState == OpenStates.Closing) 
                {
                    Task.Delay(10).Wait(token);
                }
				_logger.Trace("{0}: port {1} now closed.  Ready to open with next settings.", _typeName, _thisMessageInterface.Name);
			}
			// The state is saved so that a failed open can put it back instead of leaving the port
			// marked Opening.
			var currentState = OpenState;
			OpenState = OpenStates.Opening;
			
            try
            {
                // setupCOM disposes the previous dotNETSerial before creating the one for these
                // settings.
                setupCOM(s);
                _serialIO.Open();
                _logger.Info("{0}: port opened and starting {1} {2} with Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.",
                    _typeName, 
                    _inQuickDataTestMode ? "active port testing on" : "auto-detection on active port",
                    _thisMessageInterface.Name, 
                    s.BaudRate, 
                    s.ParityValue, 
                    s.StopBitsValue, 
                    s.DataBits, 
                    s.FlowControl);
			}
            catch (Exception e)
            {
				// Restores the state saved before the open; the result comes from settings.Data,
				// which normally holds no data at this point, so no messages are reported.
				OpenState = currentState;
				var msg = $"{_typeName}: error encountered opening {_thisMessageInterface.Name}.  Aborting {(_inQuickDataTestMode ? "active port testing" : "auto-detection")} on the port.";
				_logger.Debug(e, msg);
                return getDetectionResult(settings);
            }

			// Set only after Open has succeeded.
			OpenState = OpenStates.Open;

            // Blocks until the token is cancelled or the reading loop returns on junk data,
            // quick-test success or an error.
            processIncomingData(settings, token);
			_logger.Debug("{0}: closing {1} with settings Baud Rate {2}, Parity {3}, Stop Bits {4}, Data Bits {5}, Flow Control {6}.",
					_typeName, 
					_thisMessageInterface.Name, 
					s.BaudRate, 
					s.ParityValue, 
					s.StopBitsValue, 
					s.DataBits, 
					s.FlowControl);
			
			// Closing here releases the device before the next attempt and clears the sink of
			// bytes read with these settings.
			closeCOM();

            // Quick mode reports one placeholder message if any data arrived and none otherwise,
            // so handleDetectedMessages treats "data present" as success.
            if (_inQuickDataTestMode)
            {
                var messages = new List<ReceivedMessage>();
                if (settings.DataDetected)
                {
                    messages.Add(new ReceivedMessage("Data detected on port."));
                }
                return new ListenerTaskResult()
                {
                    InterfaceSettings = s,
                    ReceivedMessages = messages
                };
            }

			return getDetectionResult(settings);
        }

        /// <summary>
        /// Races the work against a _timePerTest delay; whichever finishes first, it then awaits
        /// the work itself, so it returns the real result and any exception from the work passes
        /// through to the caller.
        /// </summary>
        private async Task<ListenerTaskResult> runForPeriodAsync(Func<ListenerTaskResult> function)
        {
            using (CancellationTokenSource timeoutTaskCancellationTokenSource = new CancellationTokenSource())
            {
                // The work is started with the current _cancelSource token, the same source the
                // listener loop watches.
                var workTask = Task.Run(function, _cancelSource.Token);
                Task timeoutTask = Task.Delay(_timePerTest, timeoutTaskCancellationTokenSource.Token);
                Task completedTask = await Task.WhenAny(workTask, timeoutTask);
                
                if (completedTask == workTask)
				{
                    _logger.Debug("{0}: {1} {2} completed within the test time period on {3}. Task status {4}.", 
                        _typeName, _inQuickDataTestMode ? "port test task" : "listening task", workTask.Id, _thisMessageInterface.Name, workTask.Status);
					// Cancelling the delay's own source ends the timer, which the using block then
					// disposes.
					timeoutTaskCancellationTokenSource.Cancel();
				}
				else 
                {
					_logger.Debug("{0}: {1} {2} time period elapsed on {3} for the current settings.  Cancelling the task.", 
                        _typeName, _inQuickDataTestMode ? "port test task" : "listening task", workTask.Id, _thisMessageInterface.Name);
                    // After a timeout, cancelling makes processIncomingData leave its loop; the
                    // await below then waits for the port to be closed.
                    if (_cancelSource != null && !_cancelSource.IsCancellationRequested)
                        _cancelSource.Cancel();
                }

                return await workTask;
            }
        }

        /// <summary>
        /// Order matters: the state is marked Closing, the reader is cancelled, leftover bytes are
        /// cleared so the next settings do not read them, the device is disposed, and only then is
        /// the state marked Closed.
        /// </summary>
        private void closeCOM()
        {
            OpenState = OpenStates.Closing;
            stopProcessingData();
            _dataSink.Clear();
            disposeOfCOM();
			OpenState = OpenStates.Closed;
		}

		/// <summary>
		/// Cancel(false) runs every registered callback even if one throws; any error is logged and
		/// not rethrown.
		/// </summary>
		private void stopProcessingData()
        {
            try
            {
                if (_cancelSource != null && !_cancelSource.IsCancellationRequested)
                    _cancelSource.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing {0} port data cancellation successful.", _thisMessageInterface.Name);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error cancelling worker thread processing {0} port data!", _thisMessageInterface.Name);
            }
        }

        /// <summary>
        /// Loops until cancelled, appending each non-empty batch of ASCII text to settings.Data. It
        /// stops early in quick mode on the first data, or on the first batch that fails
        /// isValidData, in which case settings.Data is emptied so that the attempt yields no
        /// messages.
        /// </summary>
        private void processIncomingData(TestData settings, CancellationToken token)
        {
            var s = settings.ComPortSettings;
			_logger.Debug("{0}: processing incoming data on {1} with Baud Rate {2}, Parity {3}, Stop Bits {4}, Data Bits {5}, Flow Control {6}.",
						_typeName, 
						_thisMessageInterface.Name,
						s.BaudRate, 
						s.ParityValue, 
						s.StopBitsValue, 
						s.DataBits, 
						s.FlowControl);

			while (!token.IsCancellationRequested)
            {
                try
                {
                    // 1. pull data from dataSink.
                    var data = Encoding.ASCII.GetString(
                                    _dataSink.GetData(_cancelSource)
                                        .Select(d => d.Buffer).SelectMany(x => x).ToArray()
                                    );
                    // An empty read is not an error; the loop waits 250 ms, and Wait(token) throws
                    // OperationCanceledException on cancellation, which the catch below turns into
                    // a break.
                    if (data == "")
                    {
						// nothing found, wait and continue.
                        Task.Delay(250).Wait(token);
						continue;
                    }

                    // something was found - set flag to indicate that there is a device on the port.
                    settings.DataDetected = true;
				
                    // In quick mode only DataDetected matters, so the first data cancels the
                    // attempt and the text is never stored.
                    if (_inQuickDataTestMode)
                    {
						// data was found.  We can stop testing here.
						_logger.Info("{0}: data found on {1}.  Cancelling active port test on the port.", _typeName, _thisMessageInterface.Name);
						_cancelSource.Cancel();
						return;
					}

					// successfully opened the desired test settings and found data.  Cancel further processing of this test on this port.
					if (token.IsCancellationRequested)
                        return;

					// 2. check the data for validity:
					// 2.1 Messages are valid NMEA or Assoc/GT format - containing @ or $ characters and ending in CRLF.
					// 2.2 Multiple messages generally start with the same two characters.
					if(!isValidData(data, false))
                    {
						// this is not a valid data set for this setup - reset token and immediately try the next data.
						_cancelSource.Cancel();
                        // settings.Data is also read under _locker in getDetectionResult, so it is
                        // emptied under the same lock.
                        lock (_locker)
                        {
                            settings.Data = "";
						}
                        _logger.Info("{0}: junk data found on {1} with Baud Rate {2}, Parity {3}, Stop Bits {4}, Data Bits {5}, Flow Control {6}.  Cancelling detection on settings.", 
                                        _typeName,
                                        _thisMessageInterface.Name, 
                                        s.BaudRate, 
                                        s.ParityValue, 
                                        s.StopBitsValue, 
                                        s.DataBits, 
                                        s.FlowControl);
                        // Bytes are logged as decimal values only when trace logging is on, to
                        // avoid the cost otherwise.
                        if (_logger.IsTraceEnabled)
                        {
                            var dataBytes = Encoding.ASCII.GetBytes(data);
                            _logger.Trace("{0}: {1} rejected data ASCII: {2}", _typeName, _thisMessageInterface.Name, string.Join(",", dataBytes));
                        }
                        return;
					}

					// 3. add to dataSettingsResult Data.
					lock (_locker)
                    {
                        // Appended under the lock; batches join in arrival order, so one message
                        // can span two batches.
                        settings.Data += data;
                    }
                }
                catch (OperationCanceledException oce)
                {
                    // The usual way out when the timeout or a close cancels the read or the delay.
                    _logger.Debug(oce, "{0}: thread processing port ({1}) data has been canceled.", _typeName, _thisMessageInterface.Name);
                    break;
                }
                catch (Exception e)
                {
                    // Any other read error ends this attempt; whatever text was gathered so far is
                    // still evaluated.
                    _logger.Error(e, "{0}: error reading from port ({1})!", _typeName, _thisMessageInterface.Name);
                    break;
                }
            }

            _logger.Info("{0}: thread processing port ({1}) data has been requested to cancel and is exiting. ", _typeName, _thisMessageInterface.Name);
		}

		/// <summary>
		/// Builds the attempt's result from the collected text, which must pass isValidData with
		/// true. Text with known sentence labels is split into messages, and only messages whose
		/// label is not configured on the port are kept; text with no known labels becomes one
		/// message.
		/// </summary>
		private ListenerTaskResult getDetectionResult(TestData settings)
        {
            var s = settings.ComPortSettings;
			_logger.Trace("{0}: {1} complete on {2} with Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.  Processing retrieved data.",
                _typeName, 
                _inQuickDataTestMode ? "active port testing" : "auto-detection",
                _thisMessageInterface.Name,
                s.BaudRate,
                s.ParityValue,
                s.StopBitsValue,
                s.DataBits,
                s.FlowControl);

			ListenerTaskResult result = new ListenerTaskResult()
			{
				InterfaceSettings = s,
				ReceivedMessages = new List<ReceivedMessage>()
			};

			// A copy is taken under the lock so the checks below work on one fixed string.
			string data;
            lock (_locker)
            {
                data = settings.Data;
			}
			if (data.Length == 0 || !isValidData(data, true))
			{
                _logger.Trace("{0}: {1} found on {2} with Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.",
                    _typeName,
                    _inQuickDataTestMode ? "no data" : "no valid data", 
                    _thisMessageInterface.Name,
                    s.BaudRate, 
                    s.ParityValue, 
                    s.StopBitsValue, 
                    s.DataBits, 
                    s.FlowControl);
				return result;
			}
            else
            {
                _logger.Info("{0}: {1} found on {2} with Baud Rate {3}, Parity {4}, Stop Bits {5}, Data Bits {6}, Flow Control {7}.",
                    _typeName,
                    _inQuickDataTestMode ? "data" : "valid data", 
                    _thisMessageInterface.Name,
                    s.BaudRate, 
                    s.ParityValue, 
                    s.StopBitsValue, 
                    s.DataBits, 
                    s.FlowControl);

                // Finds which reference sentence labels occur in the text; an empty list sends the
                // text down the non-NMEA branch.
                var sentenceLabels = DetectedMessageRepository.GetSentenceLabels(_reference, data);
				// examine the received data messages and updates to matching sentence label, if any,
				if (sentenceLabels.Count > 0)
				{
					_logger.Debug("{0}: splitting data at found NMEA sentence labels ({1}).", _typeName, _thisMessageInterface.Name);

					// Each segment is matched against the found labels below.
					var split = DetectedMessageRepository.SplitAtSentenceLabels(data, sentenceLabels);
					// The label loop breaks after the first unconfigured match, so each segment
					// adds at most one message. For example, segments for labels A and B with A
					// configured and B not give one message, for B.
					for (int i = 0; i < split.Count(); i++)
					{
						_logger.Trace("{0}: processing NMEA message detected on {1}: {2}", _typeName, _thisMessageInterface.Name, split[i].Trim());
						// for each detected label, see if the message matches it.
						foreach (var sLabel in sentenceLabels)
						{
							if (!split[i].StartsWith(sLabel.Name))
								continue;

							// the prefix for this split matches this label - if the label is not configured, add it to the new received messages collection.
							if (labelIsDefinedOnPort(sLabel))
							{
								// A configured label is skipped, so valid data made only of
								// configured labels gives an empty list, and
								// handleDetectedMessages then moves on to the next settings.
								_logger.Debug("{0}: NMEA sentence label {1} is already configured in the device configuration on {2}.  Disregarding.", _typeName, sLabel.Name, _thisMessageInterface.Name);
								continue;
							}
							else
							{
								_logger.Debug("{0}: NMEA sentence label {1} is not currently configured on {2}.  Adding detected message to the new received messages collection.", _typeName, sLabel.Name, _thisMessageInterface.Name);
								result.ReceivedMessages.Add(new ReceivedMessage(split[i]) { SentenceLabel = sLabel });
								break;
							}
						}
					}
				}
				else
				{
					_logger.Debug("{0}: non-NMEA message detected.  Adding to the new received messages collection for {1}.", _typeName, _thisMessageInterface.Name);
					// With no labels found, the whole collected text becomes one message with no
					// SentenceLabel.
					result.ReceivedMessages.Add(new ReceivedMessage(data));
				}

				_logger.Info("{0}: the valid settings for {1} are: Baud Rate {2}, Parity {3}, Stop Bits {4}, Data Bits {5}, Flow Control {6}.  Finished with detection on this port.", 
                    _typeName, 
                    _thisMessageInterface.Name,
                    s.BaudRate, 
                    s.ParityValue, 
                    s.StopBitsValue, 
                    s.DataBits, 
                    s.FlowControl);
				return result;
			}
        }

        /// <summary>
        /// Matches labels by ID only.
        /// </summary>
        private bool labelIsDefinedOnPort(UERefModel sentenceLabel) 
        {
            if (_sentenceLabelsDefinedOnPort == null)
                return false;

            return _sentenceLabelsDefinedOnPort.Select(l => l.ID).Contains(sentenceLabel.ID);
        }

        /// <summary>
        /// Wraps a received message with this port and the settings it was found with, for
        /// DetectedMessages.
        /// </summary>
        private MessageInterfaceMessage getPortMessage(ReceivedMessage received, IMessageInterfaceSettings settings)
        {
            return new MessageInterfaceMessage()
            {
                MessageInterface = _thisMessageInterface,
                InterfaceSettings = settings,
                Message = received
            };
        }

        /// <summary>
        /// Raised on the detection thread; handlers run before the port is opened.
        /// </summary>
        private void onListenOnSettingsStarted(ListenEventArgs e)
        {
            ListenOnSettingsStarted?.Invoke(this, e);
        }

        /// <summary>
        /// The port is closed before the sink and the cancellation source are disposed, because
        /// closeCOM still uses both. Repeated calls do nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    closeCOM();
                    if (_dataSink is IDisposable)
                        (_dataSink as IDisposable).Dispose();
                    if (_cancelSource != null)
                        _cancelSource.Dispose();
                }
            }

            // Set even when disposing is false, so a later Dispose(true) does not close the port
            // or dispose its resources.
            _disposed = true;
        }

        /// <summary>
        /// Suppressing finalization is standard for this dispose pattern; all cleanup happens in
        /// Dispose(true).
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Methods

        #region Event Declarations
        /// <summary>
        /// Public field, not an event, so any holder can assign or invoke it;
        /// onListenOnSettingsStarted invokes it only when it is not null.
        /// </summary>
        public EventHandler<ListenEventArgs> ListenOnSettingsStarted;
        #endregion
    }
}
