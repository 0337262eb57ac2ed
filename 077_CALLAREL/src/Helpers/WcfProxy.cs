using System;
using System.ServiceModel;

namespace CALLAREL.WCF.Helpers
{
    /// <summary>
    /// Holds one client of a WCF service, built from the program's endpoint configuration, whose
    /// calls time out after the given milliseconds; disposing closes it (or aborts it when
    /// faulted).
    /// </summary>
    public class WcfProxy<TClient, TChannel> : IDisposable where TClient : ClientBase<TChannel>, new() where TChannel : class
    {
        private readonly TClient _client;

        public WcfProxy(int timeoutMs)
        {
            _client = new TClient();
            _client.Endpoint.Binding.SendTimeout = TimeSpan.FromMilliseconds(timeoutMs);
        }

        public void Dispose()
        {
            if (_client.State == CommunicationState.Faulted)
                _client.Abort();
            else
                _client.Close();
        }
    }
}
