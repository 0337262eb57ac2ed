using CALLAREL.Exceptions;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.DataManager.Client
{
    /// <summary>
    /// Base of every service-side SignalR hub client: one connection to {baseUrl}signalr and one
    /// proxy for the hub, both made here so that invoke queues can be set up before Connect.
    /// A connection that closes without Cancel (SignalR gave up reconnecting, e.g. while the web
    /// app restarted) connects again, see <see cref="connectAgain"/>.
    /// </summary>
    public abstract class DataClient : IDisposable
    {
        public static NLog.Logger Logger = NLog.LogManager.GetLogger("CALLAREL.DataManager.Client");

        protected internal readonly string _clientName;
        protected readonly string _instanceIdentifier;

        public string BaseUrl { get; }
        public string HubName { get; }
        public HubConnection Conn { get; private set; }
        public IHubProxy Hub { get; private set; }
        public CancellationTokenSource CancellationToken { get; } = new CancellationTokenSource();
        public List<IInvokeQueue> InvokeQueues { get; } = new List<IInvokeQueue>();

        public event Action ConnectionClosed;
        public event Action<Exception> ConnectionError;

        protected DataClient(string baseUrl, string hubName) : this(baseUrl, hubName, hubName + "Client") { }

        protected DataClient(string baseUrl, string hubName, string clientName)
        {
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            HubName = hubName;
            _clientName = clientName;
            _instanceIdentifier = $"{clientName} ({hubName} client {Guid.NewGuid():N})";
            Conn = new HubConnection(BaseUrl);
            Hub = Conn.CreateHubProxy(HubName);
            Conn.Closed += () => { if (!CancellationToken.IsCancellationRequested) { ConnectionClosed?.Invoke(); connectAgain(); } };
            Conn.Error += e => ConnectionError?.Invoke(e);
            Conn.Reconnected += Conn_Reconnected;
        }

        /// <summary>
        /// Starts the connection; a failure is raised as <see cref="CALLARELHubConnectionException"/>.
        /// </summary>
        public virtual async Task Connect()
        {
            try
            {
                await Conn.Start();
                Logger.Info($"{_instanceIdentifier} connected to {BaseUrl} {HubName}.");
            }
            catch (Exception ex)
            {
                throw new CALLARELHubConnectionException($"{_instanceIdentifier} could not connect to {HubName} at {BaseUrl}: {ex.Message}", ex);
            }
        }

        public bool IsConnected()
        {
            return Conn != null && Conn.State == ConnectionState.Connected;
        }

        /// <summary>
        /// Starts a closed connection again 30 seconds later (its hub handlers stay on the proxy) and
        /// restores what the client had registered, as after a reconnect. A start that fails closes
        /// the connection again, which tries again; Cancel ends it.
        /// </summary>
        private async void connectAgain()
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            if (CancellationToken.IsCancellationRequested) return;
            try
            {
                await Conn.Start();
                Conn_Reconnected();
            }
            catch (Exception ex)
            {
                Logger.Warn($"{_instanceIdentifier} could not connect to {HubName} at {BaseUrl} again: {ex.Message}; trying again in 30 seconds.");
            }
        }

        /// <summary>
        /// Called when SignalR has brought a dropped connection back.
        /// </summary>
        protected virtual void Conn_Reconnected()
        {
            Logger.Info($"{_instanceIdentifier} reconnected to {HubName}.");
        }

        /// <summary>
        /// Stops the queues and the connection.
        /// </summary>
        public void Cancel()
        {
            CancellationToken.Cancel();
            Conn.Stop();
        }

        public virtual void Dispose()
        {
            if (!CancellationToken.IsCancellationRequested)
            {
                Cancel();
            }
            InvokeQueues.ForEach(q => q.Dispose());
            InvokeQueues.Clear();
            Conn.Dispose();
        }
    }

    /// <summary>
    /// A queued hub invocation that failed.
    /// </summary>
    public class FailedQueuedCallEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public string Method { get; set; }
        public object[] Arguments { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Hub methods the providers invoke by name.
    /// </summary>
    public enum HubMethodName
    {
        MessageObservationMade,
        ObservationMade,
        SendOnDataSourceDefinitionChanged,
        SendOnCatRefDataSourceChanged,
        SendOnSecondaryCatRefDataSourceChanged,
        SendOnRefSourceMessageFaulted,
        SendOnRefSourceMessageRestored
    }
}
