using System;
using System.Collections.Concurrent;
using System.Threading;


namespace CALLAREL.ACQModel.DataSinks
{
    /// <summary>
    /// This class is not fully implemented and runs off of events, each new instance
    /// should implment it's own event handling...
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EventInterfaceDataSink<T> : BaseInterfaceDataSink<T>
    {
        /// <summary>
        /// Raised once for each item taken from the buffer by ListenForData.
        /// </summary>
        public EventHandler<T> DataSunk;

        public void ListenForData(CancellationTokenSource cancellationToken = null)
        {
            // Blocks until data arrives; with no token it cannot be cancelled, and the check below
            // returns after the first item.
            foreach (var data in this._dataBuffer.GetConsumingEnumerable(cancellationToken != null ? cancellationToken.Token : System.Threading.CancellationToken.None))
            {
                this.DataSunk?.Invoke(this, data);

                if (cancellationToken == null || cancellationToken.IsCancellationRequested)
                    return;
            }
        }
    }
}
