using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CALLAREL.ACQModel.DataSinks
{
    /// <summary>
    /// A purely blocking data sink.  Use this if synchronous reads/writes are required with no buffer size limits
    /// </summary>
    /// <example>
    /// example data flow: sample through interface => add to data sink => blocking task removes data from buffer and ACQ handles sending it to S/W
    /// </example>
    /// <typeparam name="T"></typeparam>
    public abstract class BaseInterfaceDataSink<T> : IInterfaceDataSink<T>, IDisposable
    {
        #region Properties

        /// <summary>
        /// FIFO order comes from the ConcurrentQueue backing the BlockingCollection.
        /// </summary>
        protected BlockingCollection<T> _dataBuffer = null;
        protected Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion Properties

        #region ctor*
        
        public BaseInterfaceDataSink()
        {
            this._dataBuffer = new BlockingCollection<T>(new ConcurrentQueue<T>());
        }

        #endregion ctor*

        #region IDataSink<T>

        // Note:  While I had originally desired this monitor to be blocking until data is available
        // the implementation of how ACQ reads data does not allow this (concurrent data sample timestamp calculation) - it could possibly be implemented/revisited later
        // but for now - iterate thru the buffer once, final time, remove items when there are NO items left to consume...
        public virtual IEnumerable<T> GetData(CancellationTokenSource cancellationToken = null)
        {
            List<T> rtn = new List<T>();

            // Drains only what is queued and never waits for new data; an empty buffer returns an
            // empty list.
            while (this._dataBuffer.Count > 0)
            {
                // not sure if this is right, but I need to be able to pull off any remaing items when cancelation is requested...
                // otherwise it becomes a ghost thread that never exits...
                if (cancellationToken == null)
                    rtn.Add(this._dataBuffer.Take());
                else
                    rtn.Add(this._dataBuffer.Take(cancellationToken.Token));

            }

            return rtn;
        }

        public virtual void Add(T dataToAdd)
        {
            // After Dispose the buffer is null and items are dropped silently.
            this._dataBuffer?.Add(dataToAdd);
        }

        public virtual void Clear()
        {
            if (this._dataBuffer == null)
                return;

            while (this._dataBuffer.Count > 0)
            {
                // this will complete a request to take even if externally cancellation token requests cancelation
                this._dataBuffer.Take();
            }
        }

        #endregion IDataSink<T>

        #region IDisposable

        public void Dispose()
        {
            try
            {
                if(this._dataBuffer != null)
                {
                    // Cleared before disposal so Take is never called on a disposed collection.
                    this.Clear();
                    this._dataBuffer.Dispose();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error disposing of concurrent blocking collection for interface storage.");
            }
            finally
            {
                this._dataBuffer = null;
            }
        }
        #endregion IDisposable
    }
}
