/*
 * Contract for a disposable queue of hub invokes that is started, drained and counted.
 */
using System;

namespace CALLAREL.DataManager.Client
{
    public interface IInvokeQueue : IDisposable
    {
        void QueueCalls();
        void SendCalls();
        void Start(bool startSending = true);
        int QueueCount();
    }
}
