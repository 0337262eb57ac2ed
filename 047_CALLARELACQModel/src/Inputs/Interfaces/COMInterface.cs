/*
 * Runs one serial port as a sensor input, configured from a ComInterfaceModel. Open asks the
 * auto-detection WCF service to stop on this port, builds a dotNETSerial that pushes timestamped
 * ByteBuffers into the data sink, opens it, then starts a long-running worker tied to a fresh
 * cancellation source. Close cancels and waits for that worker, clears the sink and disposes the
 * port. OpenState goes Closed → Opening → Open on the way up and Closing → Closed on the way down.
 * Subclasses replace startProcessingData and stopProcessingData; the polled variant uses a timer
 * instead of the worker task.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.AutoDetect.WCF;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs.SerialIO;
using System.ServiceModel;

namespace CALLAREL.ACQModel.Inputs.Interfaces
{
    public class COMInterface : BaseSensorInterface
    {
        /// <summary>
        /// Recreated by setupCOM on every Open and set to null by disposeOfCOM, so it is null
        /// whenever the interface is closed.
        /// </summary>
        dotNETSerial _serialIO = null;
        Task _workerThread = null;

        /// <summary>
        /// Internal so the polled subclass can write prompts to the same port that feeds the data
        /// sink.
        /// </summary>
        internal dotNETSerial SerialIO { get { return _serialIO; } }
        /// <summary>
        /// Casts DetailedConfiguration with as, so it is null if the stored configuration is not a
        /// ComInterfaceModel.
        /// </summary>
        public new ComInterfaceModel Config { get { return DetailedConfiguration as ComInterfaceModel; } set { DetailedConfiguration = value; } }

        public COMInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel)
            : base(dataSink, cfgModel)
        { }

        public override void Open()
        {
            try
            {
                if (OpenState == OpenStates.Open)
                {
                    _logger.Info($"Open called on COM {Config.ComPort}, ignoring call b/c interface is already open.  Please call Close() first if you want to 'reopen' the COM port.");
                    return;
                }

                if (OpenState == OpenStates.Opening)
                {
                    _logger.Info($"Open called on COM {Config.ComPort}, ignoring call b/c interface is already in the process of opening.");
                    return;
                }

                // Close runs before the new session so a leftover port, worker and buffered sink
                // data are released. Close leaves OpenState at Closed, which is why the Open and
                // Opening checks have to come first.
                Close();

                // The enabled check comes after Close, so a disabled interface ends up closed
                // rather than left in its previous state.
                if (!IsEnabled)
                {
                    _logger.Warn("Open() called for COM interface which is not enabled ({0}).  Aborting open request!", this.DetailedConfiguration.ID);
                    return;
                }

                OpenState = OpenStates.Opening;

                stopAutoDetect();

                _logger.Info("Opening COM Interface {0} ({1}) to start monitoring.", this.DetailedConfiguration.ID, "COM" + Config.ComPort.ToString());
                // Order matters: the port object is built, then opened, then a new cancel source
                // is made before the worker starts, because startProcessingData creates its task
                // with that token. OpenState only becomes Open once every step has succeeded.
                setupCOM();
                _serialIO.Open();
                _cancelSource = new CancellationTokenSource();
                startProcessingData();
                OpenState = OpenStates.Open;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error encountered trying to open COM: {0}", this.Config.ComPort);
                // A failure after OpenState reached Opening calls ResetInterface(5). A failure
                // before that point is only logged.
                if (OpenState == OpenStates.Opening)
                    ResetInterface(5);
            }
        }

        public override void Close()
        {
            try
            {
                OpenState = OpenStates.Closing;
                stopProcessingData();
                this._dataSink.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error closing COM {0}", this.Config.ComPort);
            }

            // Outside the try, so the port is still disposed when stopping the worker or clearing
            // the sink throws.
            disposeOfCOM();

            OpenState = OpenStates.Closed;
        }

        protected virtual void startProcessingData()
        {
            // The task is bound to _cancelSource.Token. LongRunning asks the scheduler for a
            // dedicated thread instead of a pool thread.
            _workerThread = new Task(processIncomingData, _cancelSource.Token, TaskCreationOptions.LongRunning);

            _workerThread.Start();
        }

        protected virtual void stopProcessingData()
        {
            try
            {
                // Cancel(false) runs every registered callback even if one throws, and then
                // reports the exceptions together.
                if (_cancelSource != null && !_cancelSource.IsCancellationRequested)
                    _cancelSource.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing COM interface data cancellation successful.");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error canceling worker thread processing COM{this.Config.ComPort} interface data!");
            }

            try
            {
                if (_workerThread != null)
                {
                    // Waits at most 5 seconds. On timeout it only logs, and the finally block
                    // still drops the task reference.
                    if (!_workerThread.Wait(TimeSpan.FromSeconds(5)))
                        _logger.Error($"Unable to gracefully close COM{this.Config.ComPort} worker thread");
                }
            }
            catch (AggregateException ae)
            {
                foreach (Exception ie in ae.InnerExceptions)
                {
                    _logger.Error(ae, $"Error canceling worker thread processing COM{this.Config.ComPort} interface data");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error canceling worker thread processing COM{this.Config.ComPort} interface data!");
            }
            finally
            {
                // The source is disposed and set to null so the next Open creates a new one. The
                // polled subclass's timer handler also treats null as stopped.
                if (_cancelSource != null)
                {
                    _cancelSource?.Dispose();
                    _cancelSource = null;
                }
                _workerThread = null;
            }
        }

        void setupCOM()
        {
            disposeOfCOM();

            Parity parity;
            // Enum.TryParse matches the configured name against the Parity members, for example
            // "Even" gives Parity.Even. An unknown name throws ArgumentException, which Open
            // catches and logs.
            if (!Enum.TryParse(Config.Parity.Name, out parity))
                throw new ArgumentException($"Invalid parity specified for COM{Config.ComPort} - {Config.Parity.Name}");

            // The dotNETSerial constructor throws IOException when the port name is not among the
            // ports present, and that also lands in Open's catch.
            _serialIO = new dotNETSerial(_dataSink, PortName(Config.ComPort), Config.BaudRate, Config.DataBits, parity, parseStopBits(Config.StopBits.Name), parseFlowControl(Config.FlowControl.Name));
        }

        /// <summary>
        /// The name serial port n opens by (here and for the custom message serial output): "COM"
        /// followed by the number, for example 3 gives "COM3"; off Windows the same port is /dev/ttyS2.
        /// </summary>
        public static string PortName(int comPort) => Environment.OSVersion.Platform == PlatformID.Win32NT ? "COM" + comPort : "/dev/ttyS" + (comPort - 1);

        void disposeOfCOM()
        {
            try
            {
                if (_serialIO != null)
                    _serialIO.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error disposing of COM{this.Config.ComPort} port!");
            }
            finally
            {
                // Set to null in finally, so later setupCOM and Close calls treat the port as
                // absent even if Dispose threw.
                _serialIO = null;
            }
        }

        void stopAutoDetect()
        {
            AutoDetectCommandClient client = null;
            try
            {
                // A new WCF client is made for each call and is never reused.
                client = new AutoDetectCommandClient();
                var sensorStr = $"COM{this.Config.ComPort}";

                try
                {
                    _logger.Debug("Making WCF service call to stop Auto-Detection on {0}.", sensorStr);
                    client.StopDetectionOnInterface(sensorStr);

                    _logger.Trace("Closing the WCF client");
                    client.Close();
                }
                catch (EndpointNotFoundException)
                {
                    _logger.Error($"Error stopping auto-detection on COM{this.Config.ComPort}: No Endpoint is listening at {client?.Endpoint?.Address}");
                    // After a failed call the client is aborted instead of closed, because a
                    // faulted WCF channel cannot close gracefully.
                    client.Abort();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error stopping auto-detection on COM{0}.", this.Config.ComPort);
                    client.Abort();
                }
                finally
                {
                    // Close and Abort both leave the client Closed, so this extra Close only runs
                    // when neither of them reached that state.
                    if (client != null && client.State != CommunicationState.Closed && client.State != CommunicationState.Faulted && !(client.InnerChannel.State == CommunicationState.Faulted))
                        client.Close();
                }
            }
            catch (Exception e)
            {
                // Nothing is rethrown, so Open carries on and opens the port even when the
                // auto-detection service cannot be reached.
                _logger.Error(e, "Error stopping auto-detection on COM{0}.", this.Config.ComPort);
            }
            finally
            {
                client = null;
            }
        }

        private StopBits parseStopBits(string sbits)
        {
            switch (sbits)
            {
                case "1": return StopBits.One;
                case "1.5": return StopBits.OnePointFive;
                case "2": return StopBits.Two;
                // Any text other than "1", "1.5" or "2" maps to StopBits.None.
                default: return StopBits.None;
            }
        }

        private Handshake parseFlowControl(string flowControl)
        {
            switch (flowControl)
            {
                case "Request-to-Send (RTS)": return Handshake.RequestToSend;
                case "XON/XOFF": return Handshake.XOnXOff;
                case "RTS and XON/XOFF": return Handshake.RequestToSendXOnXOff;
                // Matched against the exact display text. Anything else, including an empty or
                // unknown value, gives Handshake.None.
                default: return Handshake.None;
            }
        }

        public override string ToString()
        {
            if (this.Config == null)
                return base.ToString();
            else
                return $"COM{this.Config.ComPort} - {this.Config.BaudRate} {this.Config.DataBits} {this.Config.Parity.Name} {this.Config.StopBits}";
        }

        public new void Dispose()
        {
            Close();

            // The sink handed to the constructor is disposed here, so this interface owns it for
            // its whole lifetime.
            if (_dataSink is IDisposable)
                (_dataSink as IDisposable).Dispose();

            base.Dispose();
        }
    }
}
