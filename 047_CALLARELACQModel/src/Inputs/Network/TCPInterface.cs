/*
 * Connects a TCP client to the configured IP and port and streams what it receives into the shared
 * data sink, where the base class's processing task decodes and parses it. NetworkInterface.Open
 * calls openClient, then starts readAsync and the processing loop; Close cancels both before
 * calling closeClient. A read error while not cancelled triggers ResetInterface, which reconnects
 * through the same path.
 */
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CALLAREL.ACQModel.Inputs.Network
{
    /// <summary>
    /// Network interface using TCP protocol
    /// </summary>
    public class TCPInterface : NetworkInterface
    {
        private TcpClient _client;
        private System.IO.Stream _ioStream;
        /// <summary>
        /// One receive buffer is reused by every read, so each read is copied into its own array
        /// before being queued.
        /// </summary>
        private byte[] _buffer = new byte[4096];

        /// <summary>
        /// Default constructor
        /// </summary>
        public TCPInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel) : base(dataSink)
        {
            this.DetailedConfiguration = cfgModel;
        }

        /// <summary>
        /// TCP network Connect/Open implementation
        /// </summary>
        /// <returns>Flag indicating the success of the client socket to be opened (connected)</returns>
        protected override bool openClient()
        {
            try
            {
                if (!IsEnabled)
                {
                    _logger.Warn("Open() called for TCP interface which is not enabled ({0}).  Aborting open request!", DetailedConfiguration.ID);
                    return false;
                }

                // IPv4 only; NoDelay turns off Nagle batching for anything sent on this socket.
                _client = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ExclusiveAddressUse = false,
                    NoDelay = true,
                };
                // Opening is set before the blocking Connect; NetworkInterface.Open sets Open once
                // this returns true.
                OpenState = OpenStates.Opening;
                _logger.Debug("TCP client connecting...");
                _client.Connect(this.IP, this.Port);
                _logger.Debug("TCP client connected!");
                _ioStream = _client.GetStream();
                _logger.Info("TCP connection established with " + Target.Address.ToString() + " and IO stream obtained");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening TCP/IP connection to: {0} on port {1}", (this.DetailedConfiguration as NetworkInterfaceModel).IpAddress, this.Port);
                // Returning false makes NetworkInterface.Open mark the interface Closed and
                // schedule a reset after 5 seconds.
                _client = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// TCP network close implementation
        /// </summary>
        protected override void closeClient()
        {
            if (_client != null)
            {
                try
                {
                    // Closing the TcpClient also disposes its network stream, so only the
                    // reference is dropped here.
                    _ioStream = null;
                    _client.Close();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error closing TCP/IP connection to: {0} on port {1}", (this.DetailedConfiguration as NetworkInterfaceModel).IpAddress, this.Port);
                }

            }
            _client = null;
        }

        /// <summary>
        /// Reads chunks of up to 4096 bytes in a loop. A zero-byte read means
        /// the remote side closed the stream, which ends the loop without a reset.
        /// </summary>
        protected override async Task readAsync()
        {
            _logger.Trace("Beginning read of TCP stream");
            int numBytesRead = 0;

            do
            {
                try
                {
                    numBytesRead = await _ioStream.ReadAsync(_buffer, 0, _buffer.Length, _cancelSource.Token);
                    // For example, a 512-byte read copies 512 bytes into a fresh array. A
                    // zero-byte read still queues an empty buffer before the loop ends.
                    var received = new byte[numBytesRead];
                    Buffer.BlockCopy(_buffer, 0, received, 0, numBytesRead);
                    _dataSink.Add(new ByteBuffer(received));
                }
                catch (System.IO.IOException ex)
                {
                    _logger.Warn(ex, "Exception reading from TCP interface!");
                    // A stream failure while the interface is still wanted awaits a reset after 1
                    // second before this loop returns.
                    if (_cancelSource != null && !_cancelSource.Token.IsCancellationRequested)
                        await this.ResetInterface(1);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Exception reading from TCP interface!");
                    // When Close cancels the token, the ReadAsync cancellation lands here with the
                    // token already cancelled, so no reset is made.
                    if (_cancelSource != null && !_cancelSource.Token.IsCancellationRequested)
                        await this.ResetInterface(1);
                    return;
                }
            }
            while (numBytesRead > 0);
        }
    }
}
