using Microsoft.AspNet.SignalR.Client;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;
using System;
using System.Threading.Tasks;

namespace CALLAREL.DataManager.Client.Provider
{
    /// <summary>
    /// Sends configuration, detection and sync events to the config hub. Each method logs an error
    /// and returns early when Hub is null.
    /// </summary>
    public class ConfigProvider : DataClient
    {

        /// <summary>
        /// An instance of the config provider client.
        /// </summary>
        /// <param name="clientName"></param>
        /// <param name="baseUrl"></param>
        /// <param name="hubName"></param>
        public ConfigProvider(string clientName, string baseUrl = "https://localhost", string hubName = "ConfigHub")
            : base(baseUrl, hubName, clientName)
        {
        }

        public override async Task Connect()
        {
            await base.Connect();
        }

        public async Task InvokeOnPublishedConfiguration(ConfigurationDeltaModel configDelta)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnPublishedConfiguration on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }
            // The configuration delta object is passed directly, so the client's serializer
            // converts it.
            await Hub.Invoke("OnPublishedConfiguration", configDelta);

        }

        public async Task InvokeOnMessagesDetected(int messageCount)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnMessagesDetected on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }
            await Hub.Invoke("OnMessagesDetected", messageCount);
        }

        public async Task InvokeOnDetectionComplete(string comPort, DetectionCompleteReason reason)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnDetectionComplete on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }
                // The reason is sent as its enum name, not its numeric value.
                await Hub.Invoke("OnDetectionComplete", comPort, reason.ToString());
        }

        public async Task InvokeListenOnSettingsStarted(ListenEventArgs args)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for ListenOnSettingsStarted on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }
            await Hub.Invoke("ListenOnSettingsStarted", args.ComPort);
        }

        /// <summary>
        /// Returns true once the invoke is started, not when it completes. The task is not awaited,
        /// so a server failure is not seen here.
        /// </summary>
        public bool InvokeOnFsdbReleasesToSync(int releasesToPush, int releasesToPull)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnFsdbReleasesToSync on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("OnFsdbReleasesToSync", releasesToPush, releasesToPull);
            // true means only that a Hub existed and the call was started.
            return true;
        }

        /// <summary>
        /// Not awaited, like the other bool-returning methods; false means only that there was no
        /// Hub.
        /// </summary>
        public bool InvokeOnNewWorkingConfigSet()
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnNewWorkingConfigSet on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("OnNewWorkingConfigSet");
            return true;
        }

        public bool InvokeFsdbSyncException(FsdbSyncFatalException exception)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnFsdbSyncException on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // The exception object is serialized and sent to the hub, not just its message.
            Hub.Invoke("OnFsdbSyncException", exception);
            return true;
        }

        public bool InvokeSetFsdbNotSyncing(string tooltip)
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for SetFsdbNotSyncing on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("SetFsdbNotSyncing", tooltip);
            return true;
        }

        public async Task InvokeRunFsdbSynchronization()
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for RunFsdbSynchronization on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return;
            }
            // Unlike the bool-returning methods, this call is awaited, so server errors reach the
            // caller.
            await Hub.Invoke("RunFsdbSynchronization");
        }

        public bool InvokeFsdbSyncRunStart()
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for FsdbSyncRunStart on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("FsdbSyncRunStart");
            return true;
        }

        public bool InvokeFsdbSyncRunComplete()
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for FsdbSyncRunComplete on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("FsdbSyncRunComplete");
            return true;
        }

        public bool InvokeOnSavedQaqc()
        {
            if (Hub == null)
            {
                string connState = (Conn == null) ? "Conn is null" : Conn.State.ToString();
                Logger.Error($"Cannot add an invoke for OnQaqcSaved on the config hub because the Hub is null.  IsConnected: {IsConnected()},  Conn State:  {connState}");
                return false;
            }
            // For some reason awaiting this invoke is making the thread block, so this is a hacky way to get around that
            Hub.Invoke("OnQaqcSaved");
            return true;
        }

    }
}
