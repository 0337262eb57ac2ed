/*
 * Passes the configuration hub's Fsdb sync requests on to its own subscribers while monitoring is
 * on. Start subscribes and turns forwarding on, and Stop unsubscribes and turns it off. Dispose
 * also disposes the connection it was given.
 */
using System;
using System.Collections.Concurrent;
using NLog;

namespace CALLAREL.ConfigMonitoring.Client
{
    public sealed class FsdbSyncMonitor : IDisposable
    {

        #region Fields
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private ConfigHubConnection _configHub;
        #endregion

        #region Events

        public event EventHandler RunFsdbSyncRequested;
        #endregion
        #region Properties
        public bool IsMonitoring { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Only a ConfigHubConnection works here. Another connection type leaves _configHub null,
        /// and Start then fails.
        /// </summary>
        public FsdbSyncMonitor(IHubConnection hubConn)
        {
            _configHub = hubConn as ConfigHubConnection;
        }
        #endregion

        #region Methods

        public void Start()
        {
            _configHub.RunFsdbSyncRequested += runFsdbSyncRequested;
            IsMonitoring = true;
        }
        public void Stop()
        {
            if (_configHub != null)
                _configHub.RunFsdbSyncRequested -= runFsdbSyncRequested;
            IsMonitoring = false;
        }
        #endregion

        #region Event Handlers

        private void runFsdbSyncRequested(object sender, EventArgs e)
        {
            // IsMonitoring is publicly settable, so forwarding can be paused this way without
            // unsubscribing.
            if (!IsMonitoring)
                return;
            RunFsdbSyncRequested?.Invoke(sender, e);
        }
        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Stop();
            if (_configHub != null)
                _configHub.Dispose();
            _configHub = null;
        }
        #endregion

    }
}
