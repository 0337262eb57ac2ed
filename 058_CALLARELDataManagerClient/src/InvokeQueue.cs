using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System;
using System.Threading.Tasks;
using System.Threading;
using SimpleLogging = NLog;
using System.Collections.Concurrent;
using CALLAREL.Parsing;

namespace CALLAREL.DataManager.Client
{
    /// <summary>
    /// Sends hub invocations through a single background consumer, so each callback runs after the
    /// ones queued before it.
    /// </summary>
    internal class InvokeQueue<T> : IInvokeQueue
    {
        private BlockingCollection<QueueItem<T>> _invokeQueue = null;
        private int _queueMaxLength;
        private DataClient _dataClient;
        private CancellationTokenSource _cts;
        private string _invokeQueueName;
        public event Action<FailedQueuedCallEventArgs> FailedQueuedCall;
        public InvokeQueue(DataClient dataClient, CancellationTokenSource cts, string invokeQueueName, int queueMaxLength = 500)
        {
            _dataClient = dataClient;
            // The BlockingCollection has no capacity limit of its own; the length limit is
            // enforced by the check in SendInvokeToQueue.
            _invokeQueue = new BlockingCollection<QueueItem<T>>();
            _queueMaxLength = queueMaxLength;
            _cts = cts;
            _invokeQueueName = invokeQueueName;
        }

        /// <summary>
        /// Queues invoke calls up to the point at which the QueueMaximumLength is reached
        /// </summary>
        /// <param name="method">The hub method to call</param>
        /// <param name="dataObjects">Array of data objects</param>
        /// <param name="callback">The callback to call when the invoke returns</param>
        public void SendInvokeToQueue(string method, object[] dataObjects, Action<T> callback = null)
        {
            //only queue the send if there is more room in the queue.
            if (_invokeQueue.Count <= _queueMaxLength)
            {
                // The hub invoke starts here, when the call is queued; the queue only sets the
                // order in which results are waited on and passed to callbacks.
                QueueItem<T> qItem = new QueueItem<T>
                {
                    InvokeTask = _dataClient.Hub.Invoke<T>(method, dataObjects),
                    Callback = callback,
                    Method = method,
                    Arguments = dataObjects
                };
                // Add throws InvalidOperationException once CompleteAdding has been called, which
                // happens once the client is cancelled.
                _invokeQueue.Add(qItem);
            }
            else
            {
                DataClient.Logger.Error(_dataClient._clientName + " InvokeQueue (name '" + _invokeQueueName + "') Invoke queue already at max length and cannot add calls. Method:  " + method + "  Max Queue Length:  " + _queueMaxLength + "  Current Queue Length:  " + _invokeQueue.Count);
            }
        }

        private void Conn_Closed()
        {
            // A connection closed without Cancel connects again (DataClient), and its queues go on.
            if (_cts.IsCancellationRequested) Stop();
        }


        /// <summary>
        /// Works off the Invoke queue. The queue only contains the Task to be invoked.
        /// </summary>
        /// <param name="startSending">Begins going through queue as soon as start is called.  Will block until something is added to the queue.  If false, start will block until SendCalls is called</param>
        public void Start(bool startSending = true)
        {
            // Start requires a live connection and a cancellation source, because it subscribes to
            // Conn.Closed.
            if (_dataClient.Conn == null || _cts == null)
            {
                throw new Exception("InvokeQueue (name '" + _invokeQueueName + "') must be initialized with a connection and cancellation token before starting.");
            }

            _dataClient.Conn.Closed += Conn_Closed;

            // The consumer loop runs on its own task and blocks there; ending the enumeration with
            // CompleteAdding causes the InvalidOperationException path to be logged as a stop.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (startSending)
                    {
                        SendCalls();
                    }
                }
                catch (InvalidOperationException)
                {
                    DataClient.Logger.Debug(_dataClient._clientName + " InvokeQueue (name '" + _invokeQueueName + "') Stopping Queue.");
                }
                catch (Exception ex)
                {
                    DataClient.Logger.Fatal(_dataClient._clientName + " InvokeQueue (name '" + _invokeQueueName + "') Error sending invokes: " + ex.ToString());
                }
            }, _cts.Token);
        }



        /// <summary>
        /// sends all calls to invoke in the queue.  Blocks until a call is ready to be invoked.
        /// This method is blocking, it returns only when CompleteAdding has been called on the queue.
        /// </summary>
        public void SendCalls()
		{
			// until this queue is marked as having no more content.
			foreach (var item in _invokeQueue.GetConsumingEnumerable())
			{
				// A failed invoke is handed to FailedQueuedCall and the loop goes on with the next.
				try
				{
					item.InvokeTask.Wait();
				}
				catch (AggregateException ex)
				{
					FailedQueuedCall?.Invoke(new FailedQueuedCallEventArgs { Exception = ex.GetBaseException(), Method = item.Method, Arguments = item.Arguments, Message = ex.GetBaseException().Message });
					continue;
				}
				item.Callback?.Invoke(item.InvokeTask.Result);
			}
		}

		public int QueueCount()
		{
			return _invokeQueue.Count;
		}

        public void QueueCalls()
        {
            for (int count = _invokeQueue.Count; count > 0 && _invokeQueue.TryTake(out var item); count--)
            {
                // Only the calls queued when this was called are taken and added back behind the
                // rest, so the pass ends and they keep their order among themselves.
                _invokeQueue.Add(item);
            }
        }

		private void Stop()
		{
            // Once CompleteAdding is called, the queue cannot accept items again; further
            // SendInvokeToQueue calls throw.
            _invokeQueue.CompleteAdding();
		}

		/// <summary>
		/// Wraps up an invoke call on a <see cref="Task"/> as well as a callack to be called with the result of the call.
		/// </summary>
		private class QueueItem<T2>
		{
			/// <summary>
			/// The task being invoked.
			/// </summary>
			public Task<T2> InvokeTask { get; set; }
			/// <summary>
			/// The callback to call with the result of the invocation.
			/// </summary>
			public Action<T2> Callback { get; set; }
			public string Method { get; set; }
			public object[] Arguments { get; set; }
		}

        #region IDispose
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (disposedValue)
            {
                return;
            }
            // Stop runs even on the non-disposing path, so a finalizer-style call still ends the
            // consumer loop.
            Stop();
            if (disposing)
            {
                _dataClient.Conn.Closed -= Conn_Closed;
                _invokeQueue.Dispose();
            }
            disposedValue = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
