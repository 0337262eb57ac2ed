/*
 * Keeps every loaded custom message in a dictionary keyed by template id and connects it to the
 * template monitor and the dissemination hub. LoadCustomMessages fills the dictionary and opens
 * each template with the monitor, whose update, invalidate and delete events then mark items dirty
 * or stop and remove them. Start and stop requests, init-value requests and dirty notifications
 * from clients are routed to the stored items by id. GenerateDemoMessage works apart from the
 * stored items: it builds a one-off message from JSON components and sends it back for a demo id.
 * Dispose closes every template, disposes every item and detaches the event handlers.
 */
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.DataDisseminationModel;
using CALLAREL.Parsing;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.DataDisseminator.CustomMessages
{
    public class CustomMessageManager : IDisposable
    {
        #region Private Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Concurrent because the timer callbacks, monitor events and client requests can all reach
        /// it from different threads.
        /// </summary>
        private ConcurrentDictionary<Guid, CustomMessageItem> _customMessages = new ConcurrentDictionary<Guid, CustomMessageItem>();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Invalidated and updated templates are handled the same way: both only mark the item
        /// dirty.
        /// </summary>
        public CustomMessageManager()
        {
            Disseminator.TplMonitor.OnTemplateDeleted += _onTemplateDeleted;
            Disseminator.TplMonitor.OnTemplateInvalidated += _onTemplateUpdated;
            Disseminator.TplMonitor.OnTemplateUpdated += _onTemplateUpdated;
        }

        #endregion Public Constructors

        #region Public Methods

        public void StartCustomMessage(object sender, Guid id)
        {
            try
            {
                // An unknown id makes the indexer throw, which is logged here rather than passed
                // to the caller.
                _customMessages[id].Start();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error starting custom message with id: {0}", id);
            }
        }

        public void StopCustomMessage(object sender, Guid id)
        {
            try
            {
                _customMessages[id].Stop();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error stopping custom message with id: {0}", id);
            }
        }

        /// <summary>
        /// The values are copied to a list first so items added or removed meanwhile do not disturb
        /// the loop.
        /// </summary>
        public void SendInitValues(object sender, string signalRConnID)
        {
            foreach (var curSignal in _customMessages.Values.ToList())
            {
                // OutputData is null until an item has started, so never-started items send null
                // timestamp and value.
                Disseminator.DisseminationHub.SendCustomMessageInitDataAsync(signalRConnID, ((EditableTemplateViewModel)curSignal.CustomMessageRef).TemplateId, curSignal.OutputData?.LastMsgTimeStamp, curSignal.OutputData?.LastMsgValue, curSignal.IsDirty);
            }
        }

        /// <summary>
        /// Expects the JSON to carry selectedPkgFmt, demoID and messageComponents; a bad format or
        /// id is logged and nothing is sent, and any other failure is caught and logged.
        /// </summary>
        public void GenerateDemoMessage(object sender, JToken args)
        {
            try
            {
                CustomMessageViewModel.PackagingFormats pkgFmt;
                if (!Enum.TryParse<CustomMessageViewModel.PackagingFormats>(args["selectedPkgFmt"].Value<string>(), out pkgFmt))
                {
                    _logger.Error("Error generating a demo message, unable to parse packaging format!  JSON: {0}", args.ToString());
                    return;
                }

                var packager = Packagers.PackagerBase.GenMessagePackager(pkgFmt);

                Guid demoID;
                if (!Guid.TryParse(args["demoID"].Value<string>(), out demoID))
                {
                    _logger.Error("Error generating a demo message, unable to parse source custom message ID!  JSON: {0}", args.ToString());
                    return;
                }

                var components = args["messageComponents"].Select(curMC => CustomMessageViewModel.BaseCustomMessageComponent.GenComponenetFromJSON(curMC)).ToList();

                // Only sources the hub is not already watching are registered, so sources used by
                // running messages are not deregistered later by the cleanup task.
                var sensorIDs = components.Where(smc => smc is CustomMessageViewModel.SensorCustomMessageComponent).Cast<CustomMessageViewModel.SensorCustomMessageComponent>().Where(smc => !Disseminator.SensorDataHub.IsBeingMonitored(smc.SourceID)).Select(smc => SourceIdFactory.Unknown(smc.SourceID)).ToArray();
                if (sensorIDs.Length > 0)
                {
                    Disseminator.SensorDataHub.Register(sensorIDs, null);
                    // Cleanup runs on the thread pool after a delay, so repeated demos do not hold
                    // the caller up.
                    Task.Run(() => deregisterTemplatedSensors(sensorIDs));

                    // Blocks the calling thread for 1.2 seconds between registering the new
                    // sources and packaging the message.
                    Thread.Sleep(1200);
                }

                var msg = packager.PackageMessage(components);

                Disseminator.DisseminationHub.SendGeneratedDemoMessageAsync(demoID, msg);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error generating custom message example!");
            }
        }

        public void NotifyOfAllDirtyTemplates(object sender, EventArgs e)
        {
            foreach (var curTpl in _customMessages.Values.ToList().Where(t => t.IsDirty))
            {
                Disseminator.DisseminationHub.SendCustomMessageTemplateDirty(((EditableTemplateViewModel)curTpl.CustomMessageRef).TemplateId);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Keeps the demo sources registered for 30 minutes before deregistering them; being async
        /// void, any exception here escapes the caller's try block.
        /// </summary>
        private async void deregisterTemplatedSensors(SourceId[] sensorIDs)
        {
            await Task.Delay(TimeSpan.FromMinutes(30));

            Disseminator.SensorDataHub.Deregister(sensorIDs);
        }

        #endregion Private Methods

        #region Internal Methods

        /// <summary>
        /// Templates whose id is already loaded are skipped, so calling this again only adds new
        /// ones; a new item may start at once if its template is set to auto-start.
        /// </summary>
        internal void LoadCustomMessages(System.Collections.Generic.List<CustomMessageTemplate> customMsgTemplates, CALLAREL.AppSettingsRepositories.IAppSettingsRepository appSettings, CALLAREL.TemplateRepositories.IEditableTemplateRepository templateRepo)
        {
            foreach (var curCusMsg in customMsgTemplates)
            {
                if (!_customMessages.ContainsKey(((EditableTemplateModel)curCusMsg).Id))
                {
                    _customMessages[((EditableTemplateModel)curCusMsg).Id] = new CustomMessageItem(curCusMsg.ViewModel, appSettings, templateRepo);
                    // Opening the template with the monitor is what makes its update and delete
                    // events reach the handlers below.
                    Disseminator.TplMonitor.OpenTemplate(((EditableTemplateModel)curCusMsg).Id);
                }
            }
        }

        #endregion Internal Methods

        #region Private Methods

        private void _onTemplateUpdated(object sender, Guid id)
        {
            if (_customMessages.ContainsKey(id))
            {
                _customMessages[id].IsDirty = true;
                // The hub is told right away; running items also repeat the notice on every tick
                // while dirty.
                Disseminator.DisseminationHub.SendCustomMessageTemplateDirty(id);
            }
        }

        /// <summary>
        /// Stops the item before removing it, so its timer, output and sources are released before
        /// it leaves the dictionary.
        /// </summary>
        private void _onTemplateDeleted(object sender, Guid id)
        {
            if (_customMessages.ContainsKey(id))
            {
                StopCustomMessage(sender, id);
                Disseminator.DisseminationHub.SendCustomMessageTemplateDeleted(id);

                CustomMessageItem removedItem;
                _customMessages.TryRemove(id, out removedItem);
            }
        }

        /// <summary>
        /// Each template is closed with the monitor before its item is disposed; the monitor may be
        /// null at this point, so both uses check for it.
        /// </summary>
        public void Dispose()
        {
            foreach (var curCM in _customMessages.Values)
            {
                var x = Disseminator.TplMonitor;
                x?.CloseTemplate(((EditableTemplateViewModel)curCM.CustomMessageRef).TemplateId);
                curCM.Dispose();
            }

            if (Disseminator.TplMonitor != null)
            {
                Disseminator.TplMonitor.OnTemplateDeleted -= _onTemplateDeleted;
                Disseminator.TplMonitor.OnTemplateInvalidated -= _onTemplateUpdated;
                Disseminator.TplMonitor.OnTemplateUpdated -= _onTemplateUpdated;
            }
        }

        #endregion Private Methods
    }
}
