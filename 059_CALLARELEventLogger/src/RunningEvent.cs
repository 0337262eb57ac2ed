/*
 * Holds one live event. It builds a manager for each area of the event, all sharing this instance,
 * the repository and the client notifier. On a fresh start it sets up meta item values and fires
 * the start auto trigger on a background task; otherwise it restores state from the prior XML.
 * Diagnostics entries are kept in memory, written to the repository and forwarded to clients at or
 * above the template's default level. State is saved as one RunningEvent element made from each
 * manager's section, to the repository or else to a shared file; EndEvent runs the end steps in a
 * fixed order and then disposes the managers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventLogger.Managers;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel;
using static CALLAREL.EventModel.EventCommon;
using CALLAREL.EventModel.WCF;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Events;

namespace CALLAREL.EventLogger
{
    public class RunningEvent : IXmlObject, IDisposable
    {
        #region Private Members

        private IEventLoggerRepository _eventRepository;
        private IEventClientNotifier _eventClientComms;

        /// <summary>
        /// Template for entries this class creates: it carries the Participant built in the
        /// constructor, and the message overload of AddToDiagnosticsLog clones it.
        /// </summary>
        private DiagnosticsLogEntry _genericDiagEntry { get; set; }

        protected Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// In-memory history of diagnostics for this run; when prior state is loaded it is refilled
        /// from the repository in timestamp order.
        /// </summary>
        private ConcurrentQueue<DiagnosticsLogEntry> _diagLogEntries = new ConcurrentQueue<DiagnosticsLogEntry>();

        #endregion

        #region Internal Members

        /// <summary>
        /// Set to true at the start of EndEvent and never set back here.
        /// </summary>
        internal bool IsEnding { get; private set; }

        /// <summary>
        /// Set by every GetXml call and, on restore, by LoadXml from the saved serialized-time-utc
        /// attribute.
        /// </summary>
        internal DateTime LastSerializedTimeStamp { get; set; }

        internal ActionSequenceManager ActionManagement { get; private set; }
        internal TriggerManager TriggerManagement { get; private set; }
        internal UserManager UserManagement { get; private set; }
        internal MetaItemManager MetaItemManagement { get; set; }
        internal OutputManager OutputManagement { get; private set; }
        internal ProgressBarManager ProgressBarManagement { get; private set; }
        internal TimerManager TimerManagement { get; private set; }
        internal AlarmManager AlarmManagement { get; private set; }

        #endregion

        #region Public Members

        public CALLARELEvent EventRef { get; set; }
        public Guid EventID => EventRef.EventID;
        public EventTemplateViewModel EventVM { get; private set; }
        public ISensorDataFeed SensorFeed;
        /// <summary>
        /// Raised in EndEvent after summaries are calculated and before the managers are disposed.
        /// </summary>
        public event EventHandler<EventArgs> EventStopped;

        #endregion

        #region Constructors

        /// <summary>
        /// A null priorState means a fresh start; otherwise the event resumes from the saved XML.
        /// </summary>
        public RunningEvent(CALLARELEvent evt, EventTemplateViewModel vm, IEventLoggerRepository elRepo, ISensorDataFeed sensorFeed,
            IEventClientNotifier eventComms, XDocument priorState = null)
        {
            IsEnding = false;
            EventRef = evt;
            EventVM = vm;
            SensorFeed = sensorFeed;
            _eventRepository = elRepo;
            _eventClientComms = eventComms;

            // Uses the logger's own computer, user ID and user name with NormalVerifier privilege,
            // so entries raised by the event itself are attributed to this process.
            _genericDiagEntry = new DiagnosticsLogEntry()
            {
                EventNotificationLevel = EventNotificationLevel.Verbose.ToString(),
                Message = String.Empty,
                Source = DiagnosticsLogEntry.EventNotificationSource.RunningEvent,
                TimeStamp = DateTime.UtcNow,
                UserInfo = new Participant(new JoinEventMessage()
                {
                    EventID = EventRef.EventID,
                    ComputerName = EventLogger.Computer,
                    Timestamp = DateTime.UtcNow,
                    UserID = EventLogger.UserID,
                    UserName = EventLogger.UserName
                }, Participant.EventPriviledgeLevel.NormalVerifier)
            };

            // The managers are built after EventRef and EventVM are set, because the alarm manager
            // already reads alarm definitions from this event's template while it is being
            // constructed.
            TriggerManagement = new TriggerManager(this, elRepo, _eventClientComms);
            ActionManagement = new ActionSequenceManager(this, elRepo, _eventClientComms);
            UserManagement = new UserManager(this, elRepo, _eventClientComms);
            MetaItemManagement = new MetaItemManager(this, elRepo, _eventClientComms);
            OutputManagement = new OutputManager(this, elRepo, _eventClientComms);
            ProgressBarManagement = new ProgressBarManager(this, elRepo, _eventClientComms);
            TimerManagement = new TimerManager(this, elRepo, _eventClientComms);
            AlarmManagement = new AlarmManager(this, elRepo, _eventClientComms);

            //Load prior state on start
            if (priorState == null)
            {
                // Meta item values are set up only on a fresh start; a resumed event gets them
                // from the XML instead.
                MetaItemManagement.SetDefaultValues();
                MetaItemManagement.InitializeAutoIncrementValues();
                MetaItemManagement.InitializeRestorePreviousValues();
                MetaItemManagement.InitializeSummaryMetaItemValues();

                // Because of Task.Run, the constructor returns before the start auto trigger
                // fires; the trigger and the start log entry run on a thread pool thread.
                Task.Run(() =>
                {
                    //Fire start autotrigger
                    TriggerManagement.FireStartEventAutoTrigger();

                    //Add to diagnostics log
                    AddToDiagnosticsLog(new DiagnosticsLogEntry()
                    {
                        EventNotificationLevel = EventNotificationLevel.Minimal.ToString(),
                        Message = $"Running event '{EventVM.TemplateName}' with ID: {EventID} has been successfully started",
                        Source = DiagnosticsLogEntry.EventNotificationSource.EventLogger,
                        TimeStamp = DateTime.UtcNow,
                        UserInfo = _genericDiagEntry.UserInfo
                    });
                });
            }
            else
                loadPriorState(priorState);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Order matters: the end trigger fires while the managers still exist, the repository
        /// supplies the end time that summaries and the log entry use, and Dispose comes last.
        /// </summary>
        public void EndEvent()
        {
            _logger.Info("Stopping Event with ID: {0}", EventID);
            // Marks the event as ending before the end auto trigger runs.
            IsEnding = true;

            //Fire the End of Event auto trigger
            TriggerManagement.FireEndEventAutoTrigger();

            //Stop the event
            _eventRepository.EndRunningEvent(EventRef.EventID, out var endTime);

            //Calculate summaries before saving the final state of the event.
            MetaItemManagement.CalculateSummaries(endTime);

            //Fire on event stopped
            EventStopped?.Invoke(this, new EventArgs());

            // Uses the end time returned by the repository, so the log entry matches the recorded
            // end of the event.
            AddToDiagnosticsLog(new DiagnosticsLogEntry()
            {
                EventNotificationLevel = EventNotificationLevel.Minimal.ToString(),
                Message = $"Running event with ID: {EventID} has been successfully stopped",
                Source = DiagnosticsLogEntry.EventNotificationSource.EventRunner,
                TimeStamp = endTime,
                UserInfo = _genericDiagEntry.UserInfo
            });
            _logger.Info("Stopped Event with ID: {0}", EventID);

            // After this every disposed manager property is null, so no further manager calls can
            // be made on this instance.
            Dispose();
        }

        /// <summary>
        /// The start date is inclusive; ToList copies the concurrent queue into a snapshot, and any
        /// exception is logged and gives an empty result.
        /// </summary>
        public IEnumerable<DiagnosticsLogEntry> GetDiagnosticsLogs(DateTime? startDate = null)
        {
            IEnumerable<DiagnosticsLogEntry> retLogEntries;

            //Filter by date if a start date is specified
            try
            {
                // For example, with startDate at 10:00 an entry stamped 10:00 is returned and one
                // stamped 09:59 is not.
                if (startDate.HasValue)
                    retLogEntries = _diagLogEntries.Where(dle => dle.TimeStamp >= startDate.Value).ToList();
                else
                    retLogEntries = _diagLogEntries.ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in GetDiagnosticsLogs call");
                retLogEntries = Enumerable.Empty<DiagnosticsLogEntry>();
            }

            return retLogEntries;
        }

        /// <summary>
        /// Each entry is queued in memory, stored in the repository and traced, and then may also
        /// be sent to clients.
        /// </summary>
        public void AddToDiagnosticsLog(DiagnosticsLogEntry entry)
        {
            _diagLogEntries.Enqueue(entry);
            _eventRepository.AddDiagnosticsMessages(entry);
            _logger.Trace("DIAGNOSTICS LOG MSG: {0}", entry.Message);

            //Send event notification to the client (only send if >= the default diagnostics level)
            if (Enum.TryParse<EventNotificationLevel>(EventVM.DefaultDiagnosticsLevel, out var defaultLevel))
            {
                Enum.TryParse<EventNotificationLevel>(entry.EventNotificationLevel, out var lvl);
                // Levels are compared by their enum values. An entry level string that fails to
                // parse leaves lvl at default(EventNotificationLevel), and when the template's
                // default level does not parse, nothing is sent to clients.
                if (defaultLevel <= lvl)
                    _eventClientComms.WriteToClientDiagnosticsLog(EventRef.EventID, entry.TimeStamp, (int) entry.Source,
                        (int) lvl, entry.UserInfo.Computer, entry.UserInfo.Username, entry.Message);
            }
        }

        public void AddToDiagnosticsLog(EventNotificationLevel lvl, string updatedMsg, params object[] msgArgs)
        {
            // Starts from _genericDiagEntry, which is Verbose, so the level is then overwritten
            // with lvl.
            var newEntry = _genericDiagEntry.Clone(updatedMsg, msgArgs);
            newEntry.EventNotificationLevel = lvl.ToString();
            AddToDiagnosticsLog(newEntry);
        }

        public void PlayAudio(string filename) { _eventClientComms.SendPlayAudioTriggered(EventRef.EventID, filename); }

        #endregion

        #region Internal Methods


        /// <summary>
        /// Two fixed IDs count as lat/lon directly; any other ID is looked up in the current device
        /// configuration and counts only if it is a data field whose category reference is named
        /// Latitude or Longitude. Any exception is logged and gives false.
        /// </summary>
        internal bool isSensorNavSec(Guid srcID)
        {
            try
            {
                if(srcID == Guid.Parse("852829d4-26e1-4edf-8797-f8eae03e6b64") || srcID == Guid.Parse("b53a7df4-17a3-4308-970d-9a1867926834"))
                    return true;
                else
                {
                    DeviceConfigurationModel curConfig = _eventRepository.GetCurrentDeviceConfiguration();
                    if (curConfig.ConfigModels.TryGetValue(srcID, out var cm) && cm is DataFieldDefinitionModel)
                    {
                        DataFieldDefinitionModel dfdm = cm as DataFieldDefinitionModel;
                        return dfdm.Category.SelectedRefModel.Name == "Latitude" ||
                               dfdm.Category.SelectedRefModel.Name == "Longitude";
                    }
                    else
                        return false;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error determining if data field with ID {0} is a LAT/LON sensor or not!", srcID);
            }

            return false;
        }

        internal string getDataFieldDisplayName(Guid dfId)
        {
            // The device configuration is checked first, then the static reference model is
            // searched by DataHubSourceID, and if both fail the text "INVALID SENSOR!" is
            // returned.
            DeviceConfigurationModel curConfig = _eventRepository.GetCurrentDeviceConfiguration();
            if (curConfig.ConfigModels.ContainsKey(dfId))
            {
                return (curConfig.ConfigModels[dfId] as IDisplayNameObject).DisplayName;
            }
            else
            {
                //Check the static environment
                var dataField = ReferenceModel.Instance.DataFieldCategories.Values.FirstOrDefault(dfc => dfc.DataHubSourceID == dfId);
                return dataField?.Name ?? "INVALID SENSOR!";
            }
        }

        internal IEnumerable<T> getItemsForCategory<T>(ElementCategoryViewModel.ElementCategory category)
        {
            // First throws when the template lacks the category; Cast is lazy, so an item of
            // another type only throws when the sequence is enumerated.
            return EventVM.Categories.First(cat => cat.Category == category).Items.Cast<T>();
        }

        /// <summary>
        /// Returns null when the category holds no item with this ID.
        /// </summary>
        internal T getItemFromCategory<T>(ElementCategoryViewModel.ElementCategory category, Guid id) where T : class, IElementItemViewModel
        {
            return getItemsForCategory<T>(category).FirstOrDefault(item => item.ID == id);
        }

        #region State Management

        /// <summary>
        /// Diagnostics history is reloaded before the XML; an exception in either step is logged
        /// and stops the remaining loading, but construction still completes.
        /// </summary>
        private void loadPriorState(XDocument priorState)
        {
            _logger.Debug("Loading event state for EventID: {0}", EventID);
            try
            {
                foreach(var dm in _eventRepository.GetDiagnosticsMessages(EventID, EventNotificationLevel.Verbose).OrderBy(dm => dm.TimeStamp))
                {
                    _diagLogEntries.Enqueue(dm);
                }

                if (priorState != null)
                {
                    // Expects a RunningEvent element as produced by GetXml.
                    LoadXml(priorState.Descendants("RunningEvent").First());
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error loading event state for EventID: {0}", EventID);
            }
        }

        /// <summary>
        /// When the repository reports failure, the state goes to the shared state file instead;
        /// exceptions are logged, not thrown.
        /// </summary>
        internal void SaveCurrentState()
        {
            _logger.Debug("Saving event state for EventID: {0}", EventID);
            try
            {
                var currentState = new XDocument();
                currentState.Add(GetXml());
                if(!_eventRepository.SetEventState(EventID, currentState, false))
                {
                    _logger.Trace($"An error was encountered saving state to the database for running Event ID {EventID}.  Saving the state to file instead.");
                    saveStateToFile(currentState);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error saving event state for EventID: {0}", EventID);
            }
        }

        private void saveStateToFile(XDocument currentState)
        {
            _logger.Info($"Saving state for EventID:  {EventID} to file {EventLogger.RunningEventStateFile}");
            // The file has a RunningEventStates root with one RunningEventState child per event,
            // so several running events share it.
            XDocument stateFile =
                File.Exists(EventLogger.RunningEventStateFile) ? XDocument.Load(EventLogger.RunningEventStateFile) 
                    : new XDocument(new XElement("RunningEventStates"));

            //Clear out any current saved state for this event id
            stateFile.Descendants("RunningEventState")?.Where(el => Guid.Parse(el.Attribute("id").Value) == EventID).Remove();

            // Wraps the RunningEvent element in an entry tagged with this event's ID.
            var evtState = new XElement("RunningEventState", new XAttribute("id", EventID), currentState.Root);
            stateFile.Root.Add(evtState);
            stateFile.Save(EventLogger.RunningEventStateFile);
            _logger.Trace($"State saved to file for running Event ID {EventID}");
        }

        #endregion

        #endregion

        #region Interface Implementations

        public XElement GetXml()
        {
            // Calling GetXml also refreshes LastSerializedTimeStamp.
            LastSerializedTimeStamp = DateTime.UtcNow;
            // Each manager adds its own section under RunningEvent; LoadXml hands the whole
            // element back to each manager to find its section.
            return new XElement("RunningEvent",
                new XAttribute("serialized-time-utc", LastSerializedTimeStamp.GetXmlDateTimeString()),
                ActionManagement.GetXml(),
                MetaItemManagement.GetXml(),
                OutputManagement.GetXml(),
                ProgressBarManagement.GetXml(),
                TimerManagement.GetXml(),
                AlarmManagement.GetXml(),
                TriggerManagement.GetXml());
        }

        public void LoadXml(XElement xml)
        {
            // Throws if the serialized-time-utc attribute is missing; loadPriorState catches this.
            LastSerializedTimeStamp = xml.Attribute("serialized-time-utc").Value.ParseXmlDateTimeString();

            // Each manager receives the whole RunningEvent element and picks out its own section,
            // as AlarmManager does with ActiveAlarms.
            ActionManagement.LoadXml(xml);
            MetaItemManagement.LoadXml(xml);
            OutputManagement.LoadXml(xml);
            ProgressBarManagement.LoadXml(xml);
            TimerManagement.LoadXml(xml);
            AlarmManagement.LoadXml(xml);
            TriggerManagement.LoadXml(xml);
        }

        public void LoadXml(string xml)
        {
            // Parses the string as an element and reuses the element overload.
            LoadXml(XElement.Parse(xml));
        }

        /// <summary>
        /// Each manager listed here is disposed in its own try block, so a failure in one is logged
        /// and the rest are still disposed; finally sets each property to null even after an error.
        /// </summary>
        public void Dispose()
        {
            try { TriggerManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of trigger manager for running event with ID: {0}.", EventRef.EventID); }
            finally { TriggerManagement = null; }

            try { ActionManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of action manager for running event with ID: {0}.", EventRef.EventID); }
            finally { ActionManagement = null; }

            try { OutputManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of output manager for running event with ID: {0}.", EventRef.EventID); }
            finally { OutputManagement = null; }

            try { UserManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of user manager for running event with ID: {0}.", EventRef.EventID); }
            finally { UserManagement = null; }

            try { MetaItemManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of meta item manager for running event with ID: {0}.", EventRef.EventID); }
            finally { MetaItemManagement = null; }

            try { TimerManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of timer manager for running event with ID: {0}.", EventRef.EventID); }
            finally { TimerManagement = null; }

            try { AlarmManagement?.Dispose(); }
            catch (Exception e) { _logger.Error(e, "Error attempting to dispose of alarm manager for running event with ID: {0}.", EventRef.EventID); }
            finally { AlarmManagement = null; }

            _logger.Trace("Disposed of event with ID: {0}.", EventRef.EventID);
        }

        #endregion
    }
}
