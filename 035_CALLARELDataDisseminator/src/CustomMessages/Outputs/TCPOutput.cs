/*
 * Serves text messages to TCP clients. Open starts one listener task per local IPv4 address plus
 * loopback, all on the configured port. Each accepted client gets a handshake line and joins a
 * shared socket list, and Send writes every message to each socket in that list. Accept callbacks,
 * the dead-socket timer and Send reach the list from different threads, so each change or walk of
 * it locks on the list. Open calls Close first, so reopening cancels the old listeners and starts
 * with a new list and token source.
 */
using NLog;
using CALLAREL.Parsing;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;


namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class TCPOutput : BaseOutput
    {
        /// <summary>
        /// Shared by every listener loop: reset before each BeginAccept, set by acceptCallback or
        /// Close to release the waiting loop.
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);
        /// <summary>
        /// Connected client sockets; null until Open and again after Close, which the timer and
        /// Send check before use.
        /// </summary>
        private List<Socket> _sockets;
        private System.Timers.Timer _deadSocketTimer;
        private CancellationTokenSource _cancelTokenSrc;
        public IPCustomMessageOutput OutputRef { get; private set; }

        public TCPOutput(Guid cmID, IPCustomMessageOutput tcpRef) : base(cmID)
        {
            OutputRef = tcpRef;
            // 10 minutes is 600,000 ms; the timer only runs between Open and Close.
            _deadSocketTimer = new System.Timers.Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);
            _deadSocketTimer.Elapsed += _deadSocketTimer_Elapsed;

        }

        /// <summary>
        /// Open a connection and start listening/accepting connections
        /// </summary>
        public override void Open()
        {
            Close();
            _cancelTokenSrc = new CancellationTokenSource();

            _sockets = new List<Socket>();
            // Resolving the empty host name yields this machine's addresses, filtered to IPv4.
            var ipAddrs = Dns.GetHostEntry(string.Empty).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork);

            foreach(var curV4IP in ipAddrs)
            {
                // Each listener blocks in its accept loop, so each gets its own task instead of
                // holding up Open.
                Task.Run(() => listenOnIP(curV4IP));
            }

            var loopBackIP = IPAddress.Parse("127.0.0.1");
            Task.Run(() => listenOnIP(loopBackIP));
            _deadSocketTimer.Start();
            // Open returns after one second, which gives the listener tasks time to bind and set
            // IsOpen before the first Send.
            Thread.Sleep(1000);

        }
        /// <summary>
        /// Remove Sockets that are no longer connected
        /// </summary>
        private void _deadSocketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_sockets == null || _cancelTokenSrc == null)
                    return;

                List<Socket> socketsToClose = new List<Socket>();
                // Connection checks run on a copy outside the lock; only the removals below take
                // the lock.
                foreach(Socket curS in _sockets.ToList())
                {
                    if (isConnected(curS) == false)
                        socketsToClose.Add(curS);
                }

                lock (_sockets)
                {
                    foreach(Socket s in socketsToClose)
                    {
                        closeSocket(s);
                        _sockets.Remove(s);
                    }
                }
            }
            catch(Exception exp)
            {
                _logger.Error(exp, "Error closing dead socket");
            }
        }
        private void listenOnIP(IPAddress ipAddress)
        {
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, OutputRef.Port);
            // Captured locally so this loop watches the token of the Open that started it, not one
            // made by a later Open.
            CancellationTokenSource cancelTokenSrc = _cancelTokenSrc;
            Socket listener = null;
            lock (OutputRef)
            {
                listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            }
            // Bind the socket to the local endpoint and
            // listen for incoming connections.
            try
            {
                // Bind the socket to the local endpoint and listen for incoming connections.

                listener.Bind(localEndPoint);
                // Up to 100 pending connections can queue before accepts are taken.
                listener.Listen(100);
                IsOpen = true;
                // One pass per accepted connection; Close cancels the token and sets _allDone, so
                // the loop wakes, exits and closes the listener.
                while (cancelTokenSrc.IsCancellationRequested == false)
                {
                    // Set the event to nonsignaled state.
                    _allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    _logger.Info("Waiting for a TCP connection on port {0}", OutputRef.Port);
                    listener.BeginAccept(new AsyncCallback(acceptCallback), listener);

                    // Wait until a connection is made before continuing.
                    _allDone.WaitOne();

                }
                closeSocket(listener);
            }
            catch (OperationCanceledException)
            {
                // Any bind or accept failure on one address calls Close, which cancels all
                // listeners and closes every client.
                Close();
            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error encountered accepting/listening to TCP: {0}", OutputRef.Port);
                Close();
            }
        }

        public override void Close()
        {
            _logger.Info("Closing TCP port: {0}", OutputRef.Port);
            _deadSocketTimer?.Stop();
            // Nothing to release when Open never ran or Close already ran; the timer is stopped
            // either way.
            if (_sockets == null || _cancelTokenSrc == null)
                return;

            try
            {
                _cancelTokenSrc.Cancel();
                // Releases listener loops blocked in WaitOne so they can see the cancelled token.
                _allDone.Set();

                lock (_sockets)
                {
                    foreach (var curS in _sockets)
                    {
                        closeSocket(curS);
                    }
                }
            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error disposing of TCP port!");
            }
            finally
            {
                // Runs even if a close throws, so Send and the timer treat the output as closed.
                _sockets = null;
                IsOpen = false;
            }
        }
        private void closeSocket(Socket socketToClose)
        {
            try
            {
                // Shutting down the send side before Close lets data already queued be sent; if
                // either call throws, Dispose is tried and any further error is ignored.
                socketToClose.Shutdown(SocketShutdown.Send);
                socketToClose.Close();
            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error disposing of TCP socket connection!");
                try
                {
                    socketToClose.Dispose();
                }
                catch
                {
                }
                finally
                {
                    socketToClose = null;
                }
            }
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            if (_sockets != null && IsOpen == true)
            {
                try
                {
                    // ASCII encoding turns any non-ASCII character into '?'.
                    byte[] byteData = Encoding.ASCII.GetBytes(msg);
                    lock (_sockets)
                    {
                        foreach(var curSocket in _sockets)
                        {
                            try
                            {
                                // BeginSend only starts the write, so errors seen here are
                                // failures to start it; failures during the send are logged in
                                // sendCallback.
                                send(curSocket, byteData);
                            }
                            catch(SocketException se)
                            {
                                // An aborted connection is skipped quietly; the dead-socket timer
                                // later removes it.
                                if(se.SocketErrorCode != SocketError.ConnectionAborted)
                                _logger.Warn(se, "Unable to write message to TCP port {0}: ", OutputRef.Port, msg);
                            }
                            catch(Exception exp)
                            {
                                _logger.Error(exp, "Error writing message to TCP port {0}: ", OutputRef.Port, msg);
                            }
                        }


                    }
                    base.Send(msg, isDirty);
                }
                catch (Exception exp)
                {
                    _logger.Error(exp, "Error writing message to TCP port {0}: ", OutputRef.Port, msg);

                }

            }
        }
        private void acceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            _allDone.Set();
            try
            {
                // After Close, a pending accept completes here and is dropped without EndAccept.
                if (_cancelTokenSrc.IsCancellationRequested)
                    return;

                // Get the socket that handles the client request.
                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                string handShakeMsg = "Connection made to CALLAREL Custom Message TCP Server" + Environment.NewLine;
                byte[] hmsg = Encoding.ASCII.GetBytes(handShakeMsg);

                // The handshake line goes out before the socket joins the list, so it reaches the
                // client ahead of any message.
                send(handler, hmsg);

                lock (_sockets)
                {
                    _sockets.Add(handler);
                }
            }
            catch(Exception exp)
            {
                _logger.Error(exp, "Error accepting socket connection!");
            }

        }

        private void send(Socket handler, byte[] data)
        {
            // Begin sending the data to the remote device.
            handler.BeginSend(data, 0, data.Length, 0,
                new AsyncCallback(sendCallback), handler);
        }


        private void sendCallback(IAsyncResult ar)
        {
            try
            {
                // Complete sending the data to the remote device.
                Socket handler = (Socket)ar.AsyncState;
                int bytesSent = handler.EndSend(ar);

            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error sending data to TCP client on port {0}!", OutputRef.Port);

            }
        }

        /// <summary>
        /// Poll waits 1 microsecond. Readable with 0 bytes available means the peer closed: Poll
        /// true and Available 0 give false. Unread data (Available 5) or an idle link (Poll false)
        /// give true, and a SocketException gives false.
        /// </summary>
        private static bool isConnected(Socket socket)
        {
            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException) { return false; }
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_deadSocketTimer != null)
            {
                // Unhooks the handler so a tick after disposal cannot call back into this object.
                _deadSocketTimer.Elapsed -= _deadSocketTimer_Elapsed;
                _deadSocketTimer = null;
            }
        }
    }
}
