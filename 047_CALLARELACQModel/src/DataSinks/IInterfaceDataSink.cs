/*
 * Generic sink contract: Add stores items, GetData returns them, and Clear empties the store.
 */
using System.Collections.Generic;
using System.Threading;

namespace CALLAREL.ACQModel.DataSinks
{
    public interface IInterfaceDataSink<T> 
    {
        IEnumerable<T> GetData(CancellationTokenSource cancellationToken = null);
        void Add(T dataToAdd);
        void Clear();
    }
}
