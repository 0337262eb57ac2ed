/*
 * Relays template hub notifications to its own subscribers while monitoring is on. Start hooks all
 * four template events on the given TemplateHubConnection and turns forwarding on. Each handler
 * checks IsMonitoring and then raises its event while holding a lock on the connection. Open and
 * close requests go straight to the connection whether or not monitoring is on, and Dispose stops
 * and disposes that connection.
 */
using System;
using System.Threading.Tasks;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.FileRepository;
using CALLAREL.DataManager.Client.Consumer;
using NLog;
using CALLAREL.DataManager.Client;

namespace CALLAREL.ConfigMonitoring.Client
{
    public sealed class TemplateMonitor : IDisposable
    {

        #region Fields
        private TemplateHubConnection _templateHub;
        #endregion

        #region Events
        public event EventHandler<Guid> OnTemplateUpdated;
        public event EventHandler<Guid> OnTemplateInvalidated;
        public event EventHandler<Guid> OnTemplateDeleted;
        public event EventHandler<Guid> OnTemplateAdded;
        #endregion
        #region Properties
        public bool IsMonitoring { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// hubConn must be a TemplateHubConnection. Any other type leaves _templateHub null, so
        /// Start and the open and close calls then fail.
        /// </summary>
        public TemplateMonitor(IHubConnection hubConn)
        {
            _templateHub = hubConn as TemplateHubConnection;
        }

        #endregion

        #region Methods

        public void Start()
        {
            _templateHub.OnTemplateAdded += onTemplateAdded;
            _templateHub.OnTemplateDeleted += onTemplateDeleted;
            _templateHub.OnTemplateInvalidated += onTemplateInvalidated;
            _templateHub.OnTemplateUpdated += onTemplateUpdated;
            IsMonitoring = true;

        }

        public void Stop()
        {
            if (_templateHub != null)
            {
                _templateHub.OnTemplateAdded -= onTemplateAdded;
                _templateHub.OnTemplateDeleted -= onTemplateDeleted;
                _templateHub.OnTemplateInvalidated -= onTemplateInvalidated;
                _templateHub.OnTemplateUpdated -= onTemplateUpdated;
            }
            IsMonitoring = false;
        }
        /// <summary>
        /// Does not check IsMonitoring, so templates can be opened before Start or after Stop.
        /// </summary>
        public Task OpenTemplate(Guid templateId)
        {
            return _templateHub.OpenTemplate(templateId);
        }
        public Task CloseTemplate(Guid templateId)
        {
            return _templateHub.CloseTemplate(templateId);
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Locking on the connection means only one of the four relayed events is raised at a time,
        /// and subscribers run while that lock is held.
        /// </summary>
        private void onTemplateAdded(object sender, Guid e)
        {
            if (!IsMonitoring)
                return;
            lock (_templateHub)
            {
                OnTemplateAdded?.Invoke(sender, e);
            }
        }

        private void onTemplateDeleted(object sender, Guid e)
        {
            if (!IsMonitoring)
                return;
            lock (_templateHub)
            {
                OnTemplateDeleted?.Invoke(sender, e);
            }
        }
        private void onTemplateInvalidated(object sender, Guid e)
        {
            if (!IsMonitoring)
                return;
            lock (_templateHub)
            {
                OnTemplateInvalidated?.Invoke(sender, e);
            }
        }
        
        private void onTemplateUpdated(object sender, Guid e)
        {
            if (!IsMonitoring)
                return;
            lock (_templateHub)
            {
                OnTemplateUpdated?.Invoke(sender, e);
            }
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// The connection passed to the constructor is disposed here too, so it must not be used
        /// elsewhere afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (_templateHub != null)
                _templateHub.Dispose();
            _templateHub = null;
        }
        #endregion
    }
}
