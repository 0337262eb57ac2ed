/*
 * Receives UDP datagrams on the configured port and queues them in the shared data sink for the
 * base processing loop. openClient binds the socket, and readAsync loops on ReceiveAsync, keeping
 * only datagrams from the configured IP unless IsBroadcast is set. closeClient closes the socket.
 * Read errors other than disposal schedule a reset while the interface is not cancelled.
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
    /// Network interface using UDP protocol
    /// </summary>
    public class UDPInterface : NetworkInterface
    {
        private UdpClient _client;

        /// <summary>
        /// flag indicating this interface is in broadcast mode or not
        /// </summary>
        /// <remarks>This flag indicates to read service there will be a lot of incoming data from all ip's...</remarks>
        public bool IsBroadcast { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public UDPInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel) : base(dataSink)
        {
            this.DetailedConfiguration = cfgModel;
        }

        /// <summary>
        /// UDP network Open implementation
        /// </summary>
        protected override bool openClient()
        {
            try
            {
                // On the NetworkInterface.Open path the state is already Closed here, so this
                // Close returns at its first check without cancelling the new token.
                this.Close();

                if (!IsEnabled)
                {
                    _logger.Warn("Open() called for UDP interface which is not enabled ({0}).  Aborting open request!", DetailedConfiguration.ID);
                    return false;
                }

                OpenState = OpenStates.Opening;
                // Binds the configured Port on any local address; the configured IP is used only
                // to filter senders in readAsync.
                _client = new UdpClient(this.Port, System.Net.Sockets.AddressFamily.InterNetwork);
                // Datagrams that arrive faster than readAsync drains them queue in this buffer;
                // once it fills, further datagrams are lost.
                _client.Client.ReceiveBufferSize = 0X100000;    // 1048576 Bytes 
                if (IsBroadcast)
                    _client.EnableBroadcast = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening UDP/IP connection to: {0} on port {1}", (this.DetailedConfiguration as NetworkInterfaceModel).IpAddress, this.Port);
                _client = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// UDP network Close implementation
        /// </summary>
        protected override void closeClient()
        {
            if (_client != null)
            {
                try
                {
                    _client.Close();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error closing UDP/IP connection to: {0} on port {1}", (this.DetailedConfiguration as NetworkInterfaceModel).IpAddress, this.Port);
                }

            }
            _client = null;
        }

        protected override Task readAsync()
        {
            // Passing the token means the loop never starts if cancellation was already requested.
            return Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        // ReceiveAsync takes no token, so cancellation is checked only after a
                        // datagram arrives. After its 5-second wait for this task, Close disposes
                        // the socket in closeClient, and the resulting ObjectDisposedException
                        // ends the loop silently.
                        UdpReceiveResult receivedResults = await _client.ReceiveAsync();
                        // Datagrams from other senders are dropped unless broadcast mode is on.
                        if (IsBroadcast || receivedResults.RemoteEndPoint.Address.Equals(this.IP))
                            _dataSink.Add(new ByteBuffer(receivedResults.Buffer));
                    } while (!_cancelSource.IsCancellationRequested);
                }
                catch (System.ObjectDisposedException)
                {
                    // ignore...
                }
                catch (System.IO.IOException ex)
                {
                    _logger.Warn(ex, "Exception reading from UDP interface!");
                    // Resets after 1 second only if the interface was not being closed.
                    if (_cancelSource != null && !_cancelSource.Token.IsCancellationRequested)
                        await this.ResetInterface(1);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Exception reading from UDP interface!");
                    if (_cancelSource != null && !_cancelSource.Token.IsCancellationRequested)
                        await this.ResetInterface(1);
                    return;
                }
                
            }, _cancelSource.Token);
        }
    }
}
