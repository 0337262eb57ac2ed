using CALLAREL.ACQModel.DataSinks;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.ACQModel.Inputs.Network
{
    /// <summary>
    /// Base network interface class, mostly abstract - extend this to support TCP/UDP/etc. network interfaces
    /// </summary>
    public abstract class NetworkInterface : BaseSensorInterface
    {
        #region PrivateMembers
        private Task _readTask;
        private Task _processingTask;
        #endregion PrivateMembers

        #region AbstractMethods
        /// <summary>
        /// This method that must be child class implemented should do a "connection and open" action which
        /// Enables the instance for processing of incoming string-based data and typical SensorInterface.Open derivations
        /// </summary>
        /// <returns>Flag indicating the success of the open client call which should have tied this to the network</returns>
        protected abstract bool openClient();

        /// <summary>
        /// This method that must be child class implemented should do a "close" action of those items that should
        /// no longer be pulling data off the network - adhering to a typical SensorInterface.Close scenario
        /// </summary>
        protected abstract void closeClient();

        /// <summary>
        /// This method that must be child class implemented is the one that will read off of the data source and 
        /// deserialize the data into the incoming data buffer that is used to for encoding to strings (eventually) and 
        /// passed it to the message definition to form the data.
        /// </summary>
        /// <returns>Task - when performed, the task keeps reading data from the source until the CancelSource is requested
        /// to stop, typically it will do one long read request for data, block until data is received and then queue the data 
        /// into the the deserializedData buffer eq:  deserializedData.Add(new ByteBuffer(...)) 
        /// </returns>
        protected abstract Task readAsync();
        #endregion AbstractMethods

        /// <summary>
        /// Network endpoint (target) IP/Port on which this interface is growing (server) or listening on/opening (client) sockets for networked data
        /// </summary>
        public IPEndPoint Target
        {
            get
            {
                return new IPEndPoint(IP, Port);
            }
        }
       
        /// <summary>
        /// Gets the end-point (target) IP of this interface which must be set in the configuration
        /// </summary>
        public IPAddress IP
        {
            get
            {
                // Parsed again on every access; a malformed address throws FormatException each
                // time it is read.
                return IPAddress.Parse((this.DetailedConfiguration as NetworkInterfaceModel).IpAddress);
            }
        }

        /// <summary>
        /// Gets the end-point (target) Port of this interface which must be set in the configuration
        /// </summary>
        public int Port
        {
            get
            {
                return (this.DetailedConfiguration as NetworkInterfaceModel).PortNo;
            }
        }

        public NetworkInterface(IInterfaceDataSink<ByteBuffer> dataSink) : base(dataSink)
        {
        }

        /// <inheritdoc/>
        public override void Open()
        {
            // Stops any previous tasks and client first, so Open can be called again to reconnect.
            Close();

            if (!IsEnabled)
            {
                _logger.Warn("Open() called for network interface which is not enabled ({0}).  Aborting open request!", DetailedConfiguration.ID);
                return;
            }

            // Made before openClient and before the tasks start, because readAsync and
            // processIncomingData read this token.
            _cancelSource = new CancellationTokenSource();

            if (openClient())
            {
                _readTask = readAsync();
                _processingTask = Task.Run(() => processIncomingData(), _cancelSource.Token);
                OpenState = OpenStates.Open;
            }
            else
            {
                // Failed connects schedule a retry in 5 seconds rather than throwing.
                OpenState = OpenStates.Closed;
                if (!_cancelSource.IsCancellationRequested)
                    ResetInterface(5);
            }
        }

        /// <inheritdoc/>
        public override void Close()
        {
            try
            {
                _logger.Trace("Close called, network interface state is currently: " + OpenState.ToString());
                // Returning while Closing keeps a nested Close, such as one made from openClient,
                // from cancelling twice.
                if (OpenState == OpenStates.Closed || OpenState == OpenStates.Closing) return;
                OpenState = OpenStates.Closing;
                // Cancel first so the tasks stop before the client they read from is closed.
                stopWorkerThread();
                closeClient();
                _dataSink.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error closing interface {0}", DetailedConfiguration.Name);
            }

            OpenState = OpenStates.Closed;
        }

        protected void stopWorkerThread()
        {
            try
            {
                if ((_cancelSource != null) && !_cancelSource.IsCancellationRequested)
                    _cancelSource.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing network interface data cancellation successful.");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error canceling worker thread processing network interface data!");
            }

            try
            {
                if (_readTask != null)
                {
                    // Each wait is capped at 5 seconds; a task that has not finished by then is
                    // abandoned, not awaited further.
                    _readTask.Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (AggregateException e)
            {
                foreach (Exception ex in e.InnerExceptions)
                {
                    _logger.Error("Error canceling read thread processing network interface (" + DetailedConfiguration.Name + ") data", e);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error canceling read thread processing network interface ({0}) data!", DetailedConfiguration.Name);
            }
            finally
            {
                _readTask = null;
            }

            try
            {
                if (_processingTask != null)
                {
                    _processingTask.Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (AggregateException e)
            {
                foreach (Exception ex in e.InnerExceptions)
                {
                    _logger.Error(e, "Error canceling worker thread processing network interface ({0}) data", DetailedConfiguration.Name);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error canceling worker thread processing network interface ({0}) data!", DetailedConfiguration.Name);
            }
            finally
            {
                _processingTask = null;
            }

            try
            {
                if (_cancelSource != null) _cancelSource.Dispose();
            }
            catch (AggregateException e)
            {
                foreach (Exception ex in e.InnerExceptions)
                {
                    _logger.Error(e, "Error disposing of cancellation token for network interface ({0}) data", DetailedConfiguration.Name);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error disposing of cancellation token for network interface ({0}) data", DetailedConfiguration.Name);
            }
            finally
            {
                // Set to null so the loops that check _cancelSource for null treat the interface
                // as stopped.
                _cancelSource = null;
            }
        }

        /// <summary>
        /// Hides the base Dispose rather than overriding it, so this runs only when called through
        /// a NetworkInterface reference.
        /// </summary>
        public new void Dispose()
        {
            this.Close();
            if (this._dataSink is IDisposable)
            (this._dataSink as IDisposable).Dispose();
            base.Dispose();
        }
    }
}
