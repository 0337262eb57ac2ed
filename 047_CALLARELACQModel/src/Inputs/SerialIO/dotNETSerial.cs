/*
 * Wraps a SerialPort. It opens the port with the given settings, timestamps each chunk of received
 * data with a precise UTC clock, and adds it as a ByteBuffer to the data sink that readers drain.
 * On Windows data comes in through DataReceived events; on other platforms Open starts a
 * long-running blocking read loop. After an unexpected read error it disposes and reopens itself.
 * Dispose cancels the token first, so readers treat the errors caused by closing as shutdown.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.IO;

namespace CALLAREL.ACQModel.Inputs.SerialIO
{
    public class dotNETSerial : IDisposable
    {
        /// <summary>
        /// Called only when the platform is Win32NT, so Kernel32 is never loaded on other systems.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern void GetSystemTimePreciseAsFileTime(out long filetime);

        /// <summary>
        /// Read through the Win32 precise clock, so the timestamp has sub-millisecond resolution
        /// and is in UTC; off Windows (no Kernel32) DateTime.UtcNow has that resolution.
        /// </summary>
        static DateTime HighResolutionDateTime
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return DateTime.UtcNow;
                // The value is a Windows FILETIME, counted in 100 ns ticks since 1601 UTC, which
                // FromFileTimeUtc turns into a UTC DateTime.
                GetSystemTimePreciseAsFileTime(out long tmp);
                return DateTime.FromFileTimeUtc(tmp);
            }
        }

        SerialPort _comPort = null;
        /// <summary>
        /// Every received chunk is added here. MessagePoll reads its replies from this same sink.
        /// </summary>
        public IInterfaceDataSink<ByteBuffer> DataSink { get; private set; }
        /// <summary>
        /// Replaced on each Open and cancelled by Dispose. Read paths check it to tell a deliberate
        /// close from a failure.
        /// </summary>
        CancellationTokenSource _cancelToken = null;
        private readonly string _portName = null;
        /// <summary>
        /// These defaults are always overwritten by the constructor.
        /// </summary>
        private readonly int _baudRate = 4800;
        private readonly int _dataBits = 8;
        private readonly Parity _parity = Parity.None;
        private readonly StopBits _stopBits = StopBits.One;
        private readonly Handshake _handshake = Handshake.None;

        /// <summary>
        /// Shared scratch space for blocking reads. Each chunk is copied out of it before being
        /// handed to the sink.
        /// </summary>
        private byte[] _buffer = new byte[2048];

        private Logger _logger = LogManager.GetCurrentClassLogger();

        // shorthand so we don't have to keep requesting this information every time a buffer is pulled off
        private bool _threadAddOperation = false;

        public bool IsOpen { get { return _comPort != null ? _comPort.IsOpen : false; } }


        public dotNETSerial(IInterfaceDataSink<ByteBuffer> dataSink, string portName, int baudRate = 4800, int dataBits = 8, Parity parity = Parity.None, StopBits stopBits = StopBits.One, Handshake handshake = Handshake.None)
        {
            // Fails before any field is set, for example when "COM7" is not among the ports
            // present.
            if (!SerialPort.GetPortNames().Contains(portName))
                throw new IOException($"Serial port ({portName}) not found!");

            DataSink = dataSink;

            _portName = portName;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _parity = parity;
            _stopBits = stopBits;
            _handshake = handshake;

            // doing this b/c I don't want a huge switch statement everytime a new event gets added to the comport read operation!
            _threadAddOperation = !(this.DataSink is BlockingCALLARELInterfaceDataSink<ByteBuffer>);
        }

        public void Open()
        {
            _cancelToken = new CancellationTokenSource();

            _logger.Trace("Opening port {0}.", _portName);

            initializeComPort();
            _comPort.Open();
            // Discards bytes the driver buffered before the open, then clears the sink of data
            // from an earlier session, so readers only see fresh data.
            _comPort.DiscardInBuffer();

            DataSink.Clear();

            // Mono raises no DataReceived events, so off Windows the blocking read loop reads the port.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                Task.Factory.StartNew(read, TaskCreationOptions.LongRunning);

            _logger.Trace("Starting read on {0}.", _comPort.PortName);
        }

        private void _comPort_DataReceived(object sender, SerialDataReceivedEventArgs args)
        {
            // Events that arrive after cancellation or Dispose are ignored.
            if (_cancelToken != null && !_cancelToken.IsCancellationRequested && _comPort != null)
            {
                try
                {
                    // ReadExisting returns whatever is buffered as a string, which is turned back
                    // into bytes with ASCII.
                    string dataRead = _comPort.ReadExisting();
                    byte[] received = Encoding.ASCII.GetBytes(dataRead);
                    // Taken after the read completes, so it marks when the chunk was collected,
                    // not when its first byte arrived.
                    var recTimestamp = dotNETSerial.HighResolutionDateTime;

                    if(_threadAddOperation)
                    {
                        Task.Run(() =>
                        {
                            this.DataSink.Add(new ByteBuffer(received, recTimestamp));
                        });
                    }
                    else
                        this.DataSink.Add(new ByteBuffer(received, recTimestamp));
                }
                catch (TimeoutException) { }
                catch (ThreadInterruptedException) { }
                catch (ThreadAbortException) { }
                catch (IOException io)
                {
                    if (_cancelToken.IsCancellationRequested) return;
                    _logger.Error(io, $"Error reading from serial port ({_portName}), attempting to re-open!");
                    // Open builds a new SerialPort with its handlers and a new token. If reopening
                    // fails it is only logged, and the port stays null until the next Open.
                    this.Dispose();
                    try { this.Open(); }
                    catch (Exception reopenEx) { _logger.Error(reopenEx, $"Unable to re-open serial port ({_portName})!"); }
                }
                catch (Exception e)
                {
                    if (_cancelToken.IsCancellationRequested) return;
                    _logger.Error(e, $"Error reading from serial port ({_portName}), attempting to re-open!");
                    this.Dispose();
                    try { this.Open(); }
                    catch (Exception reopenEx) { _logger.Error(reopenEx, $"Unable to re-open serial port ({_portName})!"); }
                }
            }
        }

        private void initializeComPort()
        {
            // DTR and RTS are raised on open regardless of the handshake setting.
            _comPort = new SerialPort()
            {
                BaudRate = _baudRate,
                DataBits = _dataBits,
                Parity = _parity,
                PortName = _portName,
                StopBits = _stopBits,
                DtrEnable = true,
                RtsEnable = true
            };
            
            _comPort.Handshake = _handshake;


            _comPort.ErrorReceived += _comPort_ErrorReceived;
            // Handlers are attached before the port opens. Dispose detaches them first.
            _comPort.DataReceived += _comPort_DataReceived;

			// A blocking Read in read() throws TimeoutException after 1.2 s without data. The loop
			// swallows it and checks cancellation again.
			_comPort.ReadTimeout = 1200;
        }

        
        /// <summary>
        /// Writes a line (msgToSend + Environment.NewLine) to the serial port
        /// </summary>
        /// <param name="msgToSend"></param>
        public void WriteLine(string msgToSend = "")
        {
            // Does nothing when the port is not created or not open, so a prompt sent after
            // Dispose is dropped.
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.WriteLine(msgToSend);
                // Flush pushes the bytes out to the port before the caller starts waiting for a
                // reply.
                _comPort.BaseStream.Flush();
            }
        }

        public void Write(string msgToSend = "")
        {
            if (_comPort != null && _comPort.IsOpen)
            {
                _comPort.Write(msgToSend);
                _comPort.BaseStream.Flush();
            }
        }

        /// <summary>
        /// Reads one chunk asynchronously and calls itself again after each nonzero read. It stops
        /// on a zero-byte read or a cancelled token.
        /// </summary>
        private async void readAsync()
        {
            int numBytesRead = 0;
            DateTime timestamp = DateTime.MinValue;

            try
            {
                numBytesRead = await _comPort?.BaseStream?.ReadAsync(_buffer, 0, _buffer.Length, _cancelToken.Token);
                timestamp = dotNETSerial.HighResolutionDateTime;
                // Copied to a fresh array of exactly numBytesRead bytes because _buffer is reused
                // by the next read.
                byte[] received = new byte[numBytesRead];
                Buffer.BlockCopy(_buffer, 0, received, 0, numBytesRead);

                if (_threadAddOperation)
                {
                    Task.Run(() =>
                    {
                        this.DataSink.Add(new ByteBuffer(received, timestamp));
                    });
                }
                else
                    this.DataSink.Add(new ByteBuffer(received, timestamp));
            }
            catch (IOException ex)
            {
                if (_cancelToken.IsCancellationRequested) return;
                _logger.Error(ex, "Error reading from serial port, attempting to re-open!");
                this.Dispose();
                this.Open();
                return;
            }
            catch (Exception ex)
            {
                if (_cancelToken.IsCancellationRequested) return;
                _logger.Error(ex, "Error reading from serial port, attempting to re-open!");
                this.Dispose();
                this.Open();
                return;
            }

            if (numBytesRead > 0 && _cancelToken != null && !_cancelToken.IsCancellationRequested)
                readAsync();
            else
                _logger.Trace("Read operation cancelled on port " + _portName);
        }


        private void read()
        {
            while(_cancelToken != null && !_cancelToken.IsCancellationRequested && _comPort != null)
            {

                try
                {
                    // Blocks until at least one byte arrives or ReadTimeout expires. It yields
                    // null only when _comPort has become null.
                    int? numBytesRead = _comPort?.BaseStream.Read(_buffer, 0, _buffer.Length);

                    // After a null result the loop condition sees the missing port and ends the
                    // loop.
                    if (!numBytesRead.HasValue) 
                        continue;

                    var timestamp = HighResolutionDateTime;
                    // A private copy is needed because the next Read overwrites _buffer while a
                    // queued Task.Run Add may not have run yet.
                    byte[] received = new byte[(numBytesRead).Value];
                    Buffer.BlockCopy(_buffer, 0, received, 0, (numBytesRead).Value);

                    if(_threadAddOperation)
                    {
                        Task.Run(() =>
                        {
                            this.DataSink.Add(new ByteBuffer(received, timestamp));
                        });
                    }
                    else
                        this.DataSink.Add(new ByteBuffer(received, timestamp));
                }
                catch (TimeoutException) { }
                catch (ThreadInterruptedException) { }
                catch (ThreadAbortException) { }
                catch (IOException ex)
                {
                    if (_cancelToken.IsCancellationRequested) return;
                    _logger.Error(ex, $"Error reading from serial port ({_portName}), attempting to re-open!");
                    // Open starts a fresh read task on non-Windows platforms, and return ends this
                    // loop so only that new loop keeps reading.
                    this.Dispose();
                    this.Open();
                    return;
                }
                catch (Exception ex)
                {
                    if (_cancelToken.IsCancellationRequested) return;
                    _logger.Error(ex, $"Error reading from serial port ({_portName}), attempting to re-open!");
                    this.Dispose();
                    this.Open();
                    return;
                }               
            }

            _logger.Trace("Read operation cancelled on port " + _portName);
        }

        private void _comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Frame errors are logged only at Trace level; every other SerialError is logged as an
            // error.
            if (e.EventType == SerialError.Frame)
            {
                _logger.Trace("ERROR:  Serial Port Frame Error detected on port " + _portName + "!");
            }
            else
                _logger.Error($"Error reading from serial port ({this._portName})!  SerialError Event Type: {e.EventType.ToString()}");
        }

        public void Dispose()
        {
            if (_comPort != null)
            {
                try
                {
                    // Handlers are detached first so no events fire into a half-closed object.
                    _comPort.ErrorReceived -= _comPort_ErrorReceived;
                    _comPort.DataReceived -= _comPort_DataReceived;

                    // Closing runs inside a task waited for up to 3 seconds, so a close that hangs
                    // cannot block the caller longer than that. An exception from the task reaches
                    // Wait wrapped in an AggregateException and is logged below.
                    Task t = new Task(() =>
                    {
                        try
                        {
                            // Cancelling before the port closes makes the read loop and the event
                            // handler treat the IOException from the close as shutdown rather than
                            // a reason to reopen.
                            if (_cancelToken != null)
                                _cancelToken.Cancel();

                            if (this.IsOpen)
                                _comPort.Dispose();
                        }
                        catch (IOException)
                        { throw; }
                    });

                    t.Start();
                    t.Wait(TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Error closing serial port ({this._portName})!");
                }
                finally
                {
                    // Cleared even if closing failed, so IsOpen reports false and the read loop's
                    // condition ends.
                    _comPort = null;
                }
            }
        }
    }
}
