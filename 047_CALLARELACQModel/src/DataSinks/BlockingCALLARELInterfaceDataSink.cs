using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace CALLAREL.ACQModel.DataSinks
{
    /// <summary>
    /// List-backed sink: GetData takes the whole list at once and waits on an event when the list
    /// is empty.
    /// </summary>
    public class BlockingCALLARELInterfaceDataSink<T> : IInterfaceDataSink<T>, IDisposable
    {
        protected List<T> _dataBuffer = null;
        protected Logger _logger = LogManager.GetCurrentClassLogger();

        object _readWriteLock = new object();
        ManualResetEventSlim _resetEvt = new ManualResetEventSlim(false);
        object _addChainLock = new object();
        Task _addChain = Task.FromResult(0);

        public BlockingCALLARELInterfaceDataSink()
        {
            this._dataBuffer = new List<T>();
        }

        #region IInterfaceDataSink<T>
        public virtual IEnumerable<T> GetData(CancellationTokenSource cancellationToken)
        {
            // up for debate, but it seems reading + reassigning is faster than a blocking while in itself...
            lock (_readWriteLock)
            {
                // The full list is swapped for a new one, so the caller owns the returned list and
                // later Adds go into the new one.
                if (this._dataBuffer.Count() != 0)
                {
                    var rtn = this._dataBuffer;
                    this._dataBuffer = new List<T>();
                    _resetEvt.Reset();

                    return rtn;
                }
            }

            // don't want to block the lock anymore...
            // relies on the wrapping task to wait for results to become available OR the odd chance
            // where reading is completed and no new data is available we wanted to get it to kick out its next sample...
            _resetEvt.Wait(cancellationToken.Token);

            return new List<T>();
        }

        /// <summary>
        /// Performance Profiler Results (10,000,000 size byte array):
        /// Add to buffer seems quick, the task results in a slight latency, but a small one...
        /// </summary>
        /// <param name="dataToAdd"></param>
        public virtual void Add(T dataToAdd)
        {
            // Seems adding to the collection may be a thread bound operation that can cause delays in instrument sampling...
            // Not sure if this will push to the background or not - but I want to have this operation complete without blocking the thread
            // and fully exit this method so the serialIO operation can continue without any interruption...
            lock (_addChainLock)
            {
                _addChain = _addChain.ContinueWith(_ =>
                {
                    lock (_readWriteLock)
                    {
                        this._dataBuffer.Add(dataToAdd);
                        _resetEvt.Set();
                    }
                }, TaskScheduler.Default);
            }
        }

        public virtual void Clear()
        {
            lock (_readWriteLock)
            {
                // Add tasks still queued can reach the new list after Clear returns.
                this._dataBuffer = new List<T>();
                _resetEvt.Reset();
            }
        }
        #endregion IInterfaceDataSink<T>

        #region Disposable

        /// <summary>
        /// Holds no resources to release; the event handle is not disposed here.
        /// </summary>
        public void Dispose()
        {}

        #endregion Disposable
    }
}
