using System.Collections.Generic;
using System.Threading;

namespace CALLAREL.ACQModel.DataSinks
{
    public class BlockingInterfaceDataSink<T> : BaseInterfaceDataSink<T>
    {
        /// <summary>
        /// Waits for at least one item, then keeps taking only while items remain and a token was
        /// passed that is not cancelled; without a token exactly one item is returned.
        /// </summary>
        public override IEnumerable<T> GetData(CancellationTokenSource cancellationToken = null)
        {
            List<T> rtn = new List<T>();
            bool finished = false;

            // read at least 1 item and iterate for multiple until buffer is empty, one at a time, preventing a lock
            do
            {
                if (cancellationToken == null)
                    rtn.Add(this._dataBuffer.Take());
                else
                    rtn.Add(this._dataBuffer.Take(cancellationToken.Token));

                finished = this._dataBuffer.Count > 0 && cancellationToken != null && !cancellationToken.IsCancellationRequested;
            }
            while (finished);

            return rtn;
        }
    }
}
