using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace CALLAREL.IO.Serial
{
    /// <summary>
    /// Simple wrapper around <see cref="System.IO.Ports.SerialPort">SerialPort</see> with some niceties for asynchronously reading/processing the serial port data.
    /// </summary>
    public class SerialPortInterface : IDisposable
    {
        #region Fields

        /// <summary>
        /// Hands raw chunks from the read thread to the process thread; CompleteAdding signals both
        /// to stop.
        /// </summary>
        private BlockingCollection<ByteBuffer> _pendingBuffers;

        private SerialPort _serialPort;
        private Task _readTask;
        private Task _processTask;

        #endregion

        #region Properties

        public event EventHandler<SerialMessage> MessageReceived;
        public string PortName { get; }
        /// <summary>
        /// Marks the end of a message; subclasses may override it to split on another character.
        /// </summary>
        public virtual char EoM { get => '\n'; }
        public bool IsOpen { get; private set; } = false;

        #endregion

        #region Constructor

        public SerialPortInterface(string portName) => PortName = portName;

        #endregion

        #region Methods

        /// <summary>
        /// Opens the <see cref="SerialPortInterface">SerialPortInterface</see> with the configured port name.
        /// <para/>
        /// It will start reading tasks on seperate thread(s).
        /// </summary>
        public void Open()
        {
            // Calling Open twice does nothing, so no second set of tasks starts.
            if (IsOpen)
                return;

            // A new collection per Open because Close disposes the previous one.
            _pendingBuffers = new BlockingCollection<ByteBuffer>();

            _serialPort = new SerialPort(PortName, 9600, Parity.None, 8, StopBits.One)
            {
                DtrEnable = true, // Required for Arduino devices.
                Handshake = Handshake.None, // Disables XON/XOFF flow control.
                ReadBufferSize = 1024 * 4, // Sends back at most 4096 bytes. I figure that the amount of bytes are pretty small, but this will definitely cover us if something goes haywire.
            };

            // Created but not started until the port is open, as Read and Process both use
            // _serialPort.
            _readTask = new Task(Read, TaskCreationOptions.LongRunning);
            _processTask = new Task(Process, TaskCreationOptions.LongRunning);

            _serialPort.Open();
            // Drops bytes received before Open so the first message is not a stale fragment.
            _serialPort.DiscardInBuffer(); // Flush the buffer in case the Arduino is sitting on old data.
            _readTask.Start();
            _processTask.Start();

            IsOpen = true;
        }

        /// <summary>
        /// Closes the <see cref="SerialPortInterface">SerialPortInterface</see> and cleans up.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
                return;

            // Ends the consuming loop in Process once the queue drains, and stops Read at its next
            // loop check.
            _pendingBuffers.CompleteAdding();
            try
            {
                // Each wait is bounded to 60 seconds so Close cannot hang forever, and failures
                // are ignored so the rest of the cleanup still runs.
                _readTask.Wait(60000);
            }
            catch (Exception)
            {
            }
            try
            {
                _processTask.Wait(60000);
            }
            catch (Exception)
            {
            }

            try
            {
                _readTask.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                _processTask.Dispose();
            }
            catch (Exception)
            {
            }

            try
            {
                // Closing the port after the waits lets any pending ReadAsync end.
                _serialPort.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                _serialPort.Dispose();
            }
            catch (Exception)
            {
            }

            try
            {
                _pendingBuffers.Dispose();
            }
            catch (Exception)
            {
            }

            IsOpen = false;
        }

        /// <summary>
        /// Reads data received over the serial port and shoves it into the <code>_pendingBuffers</code> for later processing.
        /// </summary>
        private async void Read()
        {
            // Locals keep the references valid after Close or Dispose drops the fields.
            SerialPort serialPort = _serialPort;
            BlockingCollection<ByteBuffer> pendingBuffers = _pendingBuffers;
            int len;
            // One reusable buffer the size of the port's read buffer, 4096 bytes.
            var buffer = new byte[serialPort.ReadBufferSize];

            try
            {
                // A read of zero bytes ends the loop, as does completion of adding.
                while (!pendingBuffers.IsAddingCompleted && (len = await serialPort.BaseStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    // Copies only the bytes read, because the shared buffer is overwritten by the next
                    // read.
                    byte[] subBuffer = new byte[len];
                    Buffer.BlockCopy(buffer, 0, subBuffer, 0, len);

                    pendingBuffers.Add(new ByteBuffer(subBuffer));
                }
            }
            catch (Exception)
            {
                // The port or queue was closed while a read was pending; reading simply ends.
            }
        }

        /// <summary>
        /// Pulls buffers from the <code>_pendingBuffers</code> and parses the buffer byte data for each message.
        /// <para/>
        /// Each message is fired through the <see cref="SerialPortInterface.MessageReceived">MessageReceived</see> event as they arrive.
        /// </summary>
        private void Process()
        {
            // Uses the port's encoding so the text matches what SerialPort would decode itself.
            Encoding encoding = _serialPort.Encoding;
            char[] charBuffer = new char[_serialPort.ReadBufferSize];
            StringBuilder sb = new StringBuilder(charBuffer.Length);
            int charsLen;
            char c;
            DateTime timestamp = default(DateTime);

            foreach (ByteBuffer buffer in _pendingBuffers.GetConsumingEnumerable()) // Will block here when it completes a loop of _pendingBuffers until new buffers are available via Read().
            {
                // Each chunk is decoded on its own, so a multi-byte character split across two
                // chunks is not joined.
                charsLen = encoding.GetChars(buffer, 0, buffer.Length, charBuffer, 0);
                
                for(int i = 0; i < charsLen; i++)
                {
                    // A message gets the arrival time of the chunk holding its first character,
                    // even if it ends in a later chunk.
                    if (sb.Length == 0)
                        timestamp = buffer.Timestamp;
                    
                    c = charBuffer[i];
                    sb.Append(c);

                    if(c == EoM)
                    {
                        // Raised on the process thread; handlers run there and delay parsing of
                        // later data until they return.
                        MessageReceived?.Invoke(this, new SerialMessage(_serialPort.PortName, timestamp, sb.ToString()));
                        // Text after the last end-of-message stays in the builder and carries into
                        // the next chunk.
                        sb.Clear();
                    }
                }
            }
        }
        #endregion

        #region IDisposable Interface Implementation

        /// <summary>
        /// Boolean indicating that the instance has been disposed
        /// </summary>
        private bool _disposed = false;

        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Only when disposing does Close run; the fields are dropped either way.
                Close();
            }

            _processTask = null;
            _readTask = null;
            _serialPort = null;
            _pendingBuffers = null;

            _disposed = true; // indicate that disposing/cleanup has completed successfully
        }
        #endregion
    }
}
