using NLog;
using CALLAREL.ConfigMonitoring.Client;
using static CALLAREL.EventLogger.Managers.MetaItemManager;
using static CALLAREL.EventLogger.Managers.TriggerManager;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventModel;
using static CALLAREL.EventModel.EventCommon;
using CALLAREL.EventModel.WCF;
using CALLAREL.Parsing;
using CALLAREL.TemplateRepositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManagerModel;

namespace CALLAREL.EventLogger
{
    /// <summary>
    /// WCF interface class for event logger service
    /// </summary>
    public class EventLogger : IEventLoggerCommand, IDisposable
    {
        #region Logging

        private Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Private Members

        /// <summary>
        /// The dictionary is keyed by EventID. Adds and removes outside the constructor take
        /// lock(RunningEvents).
        /// </summary>
        private Dictionary<Guid, RunningEvent> RunningEvents { get; set; }

        private IEventLoggerRepository _eventRepository;
        private IEditableTemplateRepository _templateRepository;
        private EventSignalRManager _signalRComms;
        private ConfigMonitor _configMonitor;
        private IObservationParser _parser;
        private IReferenceDataSources _refDataSources;

        internal static string RunningEventStateFile;
        
        private System.Timers.Timer _autoSaveTimer;

        private readonly object _saveToDiskLock = new object();

        /// <summary>
        /// This is set by loadStateFromFile when any event state could not be written to the
        /// database. LoadPriorState only deletes the state file while it is false.
        /// </summary>
        private bool _stateFileLoadFailed;

        #endregion

        #region Static Values

        /// <summary>
        /// Name of the computer the logger is running on
        /// </summary>
        public static readonly string Computer;

        /// <summary>
        /// Guid[empty] of the user that the logger runs as
        /// </summary>
        public static readonly string UserID;

        /// <summary>
        /// Display name of the user the computer is running as
        /// </summary>
        public static readonly string UserName;

        #endregion


        static EventLogger()
        {
            Computer = "SERVER";
            UserID = Guid.Empty.ToString();
            UserName = "EVENT LOGGER";
        }

        /// <summary>
        /// Create a new instance of the EventLogger service WCF interface
        /// </summary>
        public EventLogger(IEventLoggerRepository elRepo, IEditableTemplateRepository templateRepo, ConfigMonitor configMonitor, IObservationParser parser, IReferenceDataSources refDataSources, CALLAREL.AppSettingsRepositories.IAppSettingsRepository appSettingsRepo)
        {
            _logger.Info("Creating new Event Logger management singleton");
            
            //initialize members
            RunningEvents = new Dictionary<Guid, RunningEvent>();
            _eventRepository = elRepo;
            _templateRepository = templateRepo;
            _configMonitor = configMonitor;
            _parser = parser;
            _refDataSources = refDataSources;
            // The field is static, so the most recently constructed instance decides its value.
            // For example, a DefaultCALLARELFolder of "C:\Data" gives
            // "C:\Data\Services\EventLogger\RunningEventState.xml".
            RunningEventStateFile = Path.GetFullPath(Path.Combine(appSettingsRepo.GetApplicationSetting("DefaultCALLARELFolder"), "Services", "EventLogger", "RunningEventState.xml"));

            //start a config monitor so that we have an up-to-date copy of the last published version of the XML-Config file (configuration changes are handled at a server level, not by event)
            _configMonitor.Start();
            _configMonitor.OnConfigurationPublished += (s,e) =>
            {
                // Update entity rules on CFE files and then rebuild reference entity data
                _parser.ConfigurationChanged();
                _refDataSources.UpdateAfterPublish();
            };

            //create a link to SignalR
            CreateSignalRLink();

            //load any prior state information from the database
            LoadPriorState();                        
            
            //kick off the timer to do daily saves of state
            _autoSaveTimer = new System.Timers.Timer();
            _autoSaveTimer.Elapsed += AutoSaveTimer_Elapsed;
            // The first interval runs only to the next UTC midnight, so the daily save lands at
            // the start of a UTC day. For example, started at 18:00 UTC, the interval is 6 h =
            // 21,600,000 ms. AutoSaveTimer_Elapsed then switches it to a fixed 24 h.
            _autoSaveTimer.Interval = DateTime.UtcNow.AddDays(1).Date.Subtract(DateTime.UtcNow).TotalMilliseconds; //go to the very first millisecond                         
            _autoSaveTimer.Start();
            _logger.Trace($"Autosave timer started with interval {_autoSaveTimer.Interval} ms");
        }

        #region IEventLoggerCommand

        /// <summary>
        /// Fire a manual trigger for a given running event
        /// </summary>
        /// <param name="msg">Fire trigger message</param>
        /// <returns></returns>
        public bool FireTrigger(FireTriggerMessage msg) {

            _logger.Trace("Fire Trigger Called by {0} for EventID: {1} for TriggerID: {2}", msg.UserName, msg.EventID, msg.TriggerID);

            try
            {
                var runningEvent = FindRunningEvent(msg.EventID);
                // The result is false both when the event is not running and when the trigger
                // manager refuses the message.
                return runningEvent?.TriggerManagement.FireTrigger(msg, false) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Fire Trigger call");
                return false;
            }
        }

        /// <summary>
        /// Update a MetaItem for a running event
        /// </summary>
        /// <param name="msg">Update meta item message</param>
        /// <returns></returns> 
        public bool UpdateMetaItem(UpdateMetaItemMessage msg) {

            _logger.Trace("Update Meta Item Called by {0} for EventID: {1} for MetaItemID: {2}", msg.UserName, msg.EventID, msg.MetaItemID);

            try
            {
                var runningEvent = FindRunningEvent(msg.EventID);
                return runningEvent?.MetaItemManagement.UpdateMetaItem(msg, false) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Update MetaItem call");
                return false;
            }
        }

        /// <summary>
        /// List events currently running on the event logger
        /// </summary>
        /// <param name="msg">List events message holding the optional filters</param>
        /// <returns>List of events found</returns>
        public IEnumerable<CALLARELEvent> ListEvents(ListEventsMessage msg) {

            _logger.Trace("List Events Called by {0} for TemplateID: {1} with start date: {2} and end date {3}", msg.UserName, msg.TemplateID, msg.StartDate, msg.EndDate);

            try
            {
                //get the active events
                var rval = RunningEvents.Values.Select(re => re.EventRef).AsQueryable();

                //filter based on optional inputs
                if (msg.EventID != Guid.Empty)
                    rval = rval.Where(curRE => (curRE.EventID == msg.EventID));

                if (msg.TemplateID.HasValue) //TemplateID filter
                    rval = rval.Where(curRE => (curRE.TemplateID == msg.TemplateID.Value));

                if (msg.StartDate.HasValue) //start date filter
                    rval = rval.Where(curRE => (curRE.StartDate >= msg.StartDate.Value));

                if (msg.EndDate.HasValue) //end date filter
                    rval = rval.Where(curRE => (curRE.EndDate <= msg.EndDate.Value));
                else if (rval.Any()) //this is an event search - force isn't null filter
                    rval = rval.Where(curRE => (curRE.EndDate == null)); //can't use IsNull in linq to object queries; 

                //common pattern; assigned here for TemplateName
                var RValReal = rval.ToList();
                // Participant counts are set only on running events. Completed events added below
                // keep whatever count the repository returned.
                RValReal.ForEach(mae => mae.CurrentParticipantCount = RunningEvents[mae.EventID].UserManagement.NumberOfParticipants);

                //now, if we're supposed to include old events, add those as well...
                if (msg.OnlyShowActive == false)
                {
                    //get the completed events
                    var oldRVal = _eventRepository.GetCompletedEvents(msg.TemplateID, msg.StartDate, msg.EndDate);

                    //combine and output
                    RValReal = RValReal.Concat(oldRVal).ToList();
                }

                //final update -- filter for user - ensure user has view access to the template the event is running against
                RValReal = RValReal
                    .Where(evt => _templateRepository.GetTemplateRightsForUser(evt.TemplateID, ((EventMessage)msg).UserName).CanRead)
                    .ToList();

                return RValReal;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in List Events call");
                return Enumerable.Empty<CALLARELEvent>();
            }
        }

        /// <summary>
        /// Start a new event using a Event Template published in Webapp Templates
        /// </summary>
        /// <param name="templateID">ID of the Event template to instantiate</param>
        /// <returns>The instance of the newly created event (with a GUID)</returns>
        public CALLARELEvent StartTemplate(Guid templateID) {

            _logger.Trace("Start Event Called by for TemplateID: {0}", templateID);

            try
            {
                //retrieve a new running event instance from the database... this will bring back template view (for validation) but return event instance...
                CALLARELEvent newEvt = _eventRepository.StartNewEvent(templateID, out var template);

                //create a new running event
                RunningEvent re = new RunningEvent(newEvt, template, _eventRepository, _signalRComms, _signalRComms, null);
                re.EventStopped += OnRunningEventEnded;
                // Add throws on a duplicate EventID. The catch then returns null, and the event is
                // not tracked.
                lock (RunningEvents) RunningEvents.Add(re.EventRef.EventID, re);

                _logger.Info("Event has STARTED (Event ID: {0}    TemplateID: {1})", newEvt.EventID, templateID);

                return newEvt;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Start Event call");
                return null;
            }
        }

        private void OnRunningEventEnded(object sender, EventArgs e)
        {
            RunningEvent runEvt = sender as RunningEvent;
            // Unsubscribing first means this handler runs at most once per RunningEvent, even if
            // the event is stopped again.
            runEvt.EventStopped -= OnRunningEventEnded;
            // Compiling runs in the background, and the event is removed from RunningEvents below
            // without waiting for it. If compiling faults, the handler returns early and the temp
            // data is kept. Otherwise the notification is sent and the temp data is deleted,
            // whether or not the notification succeeded.
            Task.Run(() => { CompileEventData(runEvt.EventID); })
                .ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                    {
                        _logger.Error(t.Exception, $"Error compiling event data for Event ID {runEvt.EventID}; temp event data has been kept.");
                        return;
                    }
                    try
                    {
                        _signalRComms.SendEventDataFilesCreated(runEvt.EventRef.TemplateID, runEvt.EventID);
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "An error was encountered invoking EventDataFilesCreated.");
                    }
                    finally
                    {
                        // tempOnly is true, so only the temp event data is removed. The raw event
                        // files from the compile stay.
                        DeleteEventData(runEvt.EventID, true);
                    }
                });

            lock (RunningEvents) RunningEvents.Remove(runEvt.EventID);
            _logger.Debug("Event has ENDED (Event ID: {0})", runEvt.EventID);
        }

        /// <summary>
        /// Stop the indicated event if it is running
        /// </summary>
        /// <param name="eventID">ID of the event to stop</param>
        /// <returns></returns>
        public bool EndEvent(Guid eventID) {

            _logger.Trace("End Event Called by for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent == null)
                    return false;

                // Removing the event from RunningEvents is left to OnRunningEventEnded, which is
                // subscribed to EventStopped.
                runningEvent.EndEvent();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in End Event call");
                return false;
            }

            //if we're down here, we're done!
            return true;
        }

        /// <summary>
        /// List participants in an event that are still active
        /// </summary>
        /// <param name="eventID">ID of the event</param>
        /// <returns>List of participants that are being actively monitored</returns>
        public IEnumerable<Participant> ListParticipants(Guid eventID) {

            _logger.Trace("List Participants Called for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                return runningEvent?.UserManagement.ListParticipants() ?? Enumerable.Empty<Participant>();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in List Participants call");
                return Enumerable.Empty<Participant>();
            }
        }

        /// <summary>
        /// Get a list of the active alarms for a given event
        /// </summary>
        /// <param name="eventID">ID of the event to list active alarms for</param>
        /// <returns>List of currently active alarms</returns>
        public IEnumerable<EventAlarm> GetActiveAlarms(Guid eventID) {

            _logger.Trace("List Active Alarms Called for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                return runningEvent?.AlarmManagement.ListActiveAlarms() ?? Enumerable.Empty<EventAlarm>();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in List Active Alarms call");
                return Enumerable.Empty<EventAlarm>();
            }
        }

        #endregion


        #region IEventLoggerCommand - Participant Commands

        /// <summary>
        /// Add participant to an event
        /// </summary>
        /// <param name="msg">Join event message</param>
        /// <returns>TRUE if join was successful</returns>
        public bool JoinEvent(JoinEventMessage msg) {

            _logger.Trace("Join Event Called for EventID: {0} by user: {1} ({2})", msg.EventID, msg.UserID, msg.UserName);

            try
            {
                var runningEvent = FindRunningEvent(msg.EventID);
                return runningEvent?.UserManagement.JoinEvent(msg) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Join Event call");
                return false;
            }
        }

        /// <summary>
        /// Remove participant from an event
        /// </summary>
        /// <param name="msg">Leave event message</param>
        /// <returns>TRUE if leave was successful</returns>
        public bool LeaveEvent(LeaveEventMessage msg) {

            _logger.Trace("Leave Event Called for EventID: {0} by user: {1} ({2})", msg.EventID, msg.UserID, msg.UserName);

            try
            {
                var runningEvent = FindRunningEvent(msg.EventID);
                return runningEvent?.UserManagement.LeaveEvent(msg) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Leave Event call");
                return false;
            }
        }

        /// <summary>
        /// Acknowledge that a participant has seen an alarm
        /// </summary>
        /// <param name="eventID">EventID that the alarm fired on</param>
        /// <param name="alarmID">ID of the alarm being acknowledged</param>
        /// <returns></returns>
        public bool AcknowledgeAlarm(Guid eventID, Guid alarmID) {

            _logger.Trace("Acknowledge Alarm Called for EventID: {0} for AlarmID {1})", eventID, alarmID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                return runningEvent?.AlarmManagement.Acknowledge(alarmID) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in Acknowledge Alarm call");
                return false;
            }
        }

        /// <summary>
        /// Indicate that the service should save the current state of the running event
        /// </summary>
        /// <param name="eventID">ID of the event to save</param>
        /// <returns>TRUE if operation was successful</returns>
        public bool ManuallySaveEventState(Guid eventID)
        {

            _logger.Trace("ManuallySaveEventState Called for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                // Asking to save an event that is not running counts as success.
                if (runningEvent is null) return true;

                runningEvent.SaveCurrentState();
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in ManuallySaveEventState call");
                return false;
            }
        }

        /// <summary>
        /// Updates the heartbeat for a user, indicating they are still connected and app polling is active
        /// </summary>
        /// <param name="eventID">Event running to update heartbeat for</param>
        /// <param name="userID">User to update heartbeat for</param>
        public bool UpdateHeartbeat(Guid eventID, string userID)
        {
            try
            {
                var runningEvent = FindRunningEvent(eventID);
                // The result is false when the event is not running or has no UserManagement.
                return runningEvent?.UserManagement?.UpdateHeartbeat(userID) ?? false;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error updating heartbeat for user {userID}!");
                return false;
            }
        }

        /// <summary>
        /// Get the starting values for all of the observable items that can change in an event
        /// </summary>
        /// <param name="eventID">ID of the running event to get values for</param>
        /// <returns>List of the observable item IDs and current values</returns>
        public List<KeyValuePair<Guid, string>> GetValuesForInit(Guid eventID) {

            _logger.Trace("GetValuesForInit Called for EventID: {0}", eventID);

            // rval is replaced at the first step below. If a later step throws, the values already
            // added are still returned.
            var rval = new List<KeyValuePair<Guid, string>>();
            try
            {
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent is null) return rval;

                //build the composite list of all values across the managers
                rval = runningEvent.MetaItemManagement.GetCurrentValues();
                rval.AddRange(runningEvent.ProgressBarManagement.GetCurrentValues().Select(s => new KeyValuePair<Guid, string>(s.Key, s.Value.ToString())).ToList());
                rval.AddRange(runningEvent.TriggerManagement.GetNameChanges());
                rval.AddRange(runningEvent.TriggerManagement.GetCurrentStates().Select(s => new KeyValuePair<Guid, string>(s.Key, s.Value.ToString())).ToList());
                // Visibility values carry a "visible:" prefix, for example "visible:True". This
                // sets them apart from the plain state strings returned in the same list.
                rval.AddRange(runningEvent.TriggerManagement.GetCurrentVisibility().Select(s => new KeyValuePair<Guid, string>(s.Key, $"visible:{s.Value.ToString()}")).ToList());
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in GetValuesForInit call");
            }

            return rval;
        }

        /// <summary>
        /// Get the current states of the outputs of a running event
        /// </summary>
        /// <param name="eventID">ID of the running event to get output states for</param>
        /// <returns>List of the outputs with their current states</returns>
        public IEnumerable<OutputLogEntry> GetOutputStates(Guid eventID) {

            _logger.Trace("GetOutputStates Called for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent is null) return Enumerable.Empty<OutputLogEntry>();

                return runningEvent.OutputManagement.GetCurrentValues()
                    .Select(curOut => new OutputLogEntry()
                    {
                        ID = curOut.VmRef.ID,
                        IsEnabled = curOut.IsEnabled,
                        Name = curOut.Name,
                        RowCount = curOut.RowCount
                    })
                    .ToList()
                    .AsEnumerable();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in GetOutputStates call");
                return Enumerable.Empty<OutputLogEntry>();
            }
        }

        /// <summary>
        /// Get the diagnostics log entries of an event
        /// </summary>
        /// <param name="eventID">ID of the event to get logs for</param>
        /// <param name="startDate">Optional: only entries from this date on (running events only)</param>
        /// <returns>List of the diagnostics log entries</returns>
        public IEnumerable<DiagnosticsLogEntry> GetDiagnosticsLogs(Guid eventID, DateTime? startDate = null) {

            _logger.Trace("GetDiagnosticsLogs Called for EventID: {0}", eventID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                // Events that are not running fall back to the repository at Informative level,
                // and startDate is ignored on that path.
                if (runningEvent is null)
                    return _eventRepository.GetDiagnosticsMessages(eventID, EventNotificationLevel.Informative);

                return runningEvent.GetDiagnosticsLogs(startDate);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in GetDiagnosticsLogs call");
                return Enumerable.Empty<DiagnosticsLogEntry>();
            }
        }

        /// <summary>
        /// Gets the triggers held in a running event
        /// </summary>
        /// <param name="eventID"></param>
        /// <returns></returns>
        public IEnumerable<FireTriggerMessage> GetManualTriggerLog(Guid eventID, Guid manualTriggerID)
        {
            _logger.Trace("GetManualTriggerLog Called for EventID: {0} and TriggerID: {1}", eventID, manualTriggerID);

            try
            {
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent is null) return Enumerable.Empty<FireTriggerMessage>();

                return runningEvent.TriggerManagement.TriggerLog.Where(curTL => curTL.ID == manualTriggerID)
                    .OrderBy(curTL => curTL.Timestamp)
                    .Select(curTL =>
                    {
                        var rval = new FireTriggerMessage(eventID, "", "", "")
                        {
                            Timestamp = curTL.Timestamp,
                            TriggerID = manualTriggerID,
                            UserName = (curTL as ButtonPressRecord).PressedByUserName
                        };
                        return rval;
                    })
                    .ToList()
                    .AsEnumerable();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in GetManualTriggerLog call");
                return Enumerable.Empty<FireTriggerMessage>();
            }
        }


        /// <summary>
        /// Delete data from the database
        /// </summary>
        /// <param name="eventID">Event ID to delete data for</param>
        /// <param name="tempOnly">If true, only delete the temp event data (not the raw event files).</param>
        /// <returns></returns>
        public bool DeleteEventData(Guid eventID, bool tempOnly)
        {
            //First remove this RunningEvent from the activeEvents list if it is in there
            try
            {
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent != null)
                {
                    // EndEvent disposes the event. Its data is deleted here, so it is not compiled.
                    runningEvent.EventStopped -= OnRunningEventEnded;
                    runningEvent.EndEvent();
                    bool removed;
                    // This is false when the event was already removed elsewhere, for example by
                    // OnRunningEventEnded. That case is only logged.
                    lock (RunningEvents) removed = RunningEvents.Remove(eventID);
                    if (!removed)
                        _logger.Error($"Unable to delete an event from EventLogger memory (EventID: '{eventID}')");
                }
            }
            catch (Exception e)
            {
                // Shouldn't be any exceptions, but just in case, catch it and proceed
                // to repo delete call.
                _logger.Error(e, "Error removing an event from memory prior to deletion of data!");
            }

            // The repository delete runs even if taking the event out of memory failed above. Its
            // result is the method's result.
            return _eventRepository.DeleteEventData(eventID, tempOnly);
        }


        /// <summary>
        /// Create a link for event logger calls to SignalR
        /// </summary>
        /// <returns></returns>
        private void CreateSignalRLink()
        {
            _logger.Info("Connecting Event Logger to SignalR hub");

            // This must run before LoadPriorState. Each reloaded RunningEvent receives
            // _signalRComms when it is constructed, so a link created later would not reach them.
            _signalRComms = new EventSignalRManager(_refDataSources);
            _signalRComms.Open(true);//autoretry
        }

        #endregion

        #region IEventReporting

        /// <summary>
        /// Gets the basic run-related metadata for a named event
        /// </summary>
        /// <param name="eventID">EventID of the event to retrieve</param>
        /// <returns>The basic metadata that was found; Null if the call generated an error</returns>
        public EventRunMetadata GetEventRunMetadata(Guid eventID)
        {
            try
            {
                //Running Event goes first, as we should always prioritize live event data over event database data...
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent != null)
                {
                    return new EventRunMetadata()
                    {
                        CurrentParticipantCount = runningEvent.UserManagement.NumberOfParticipants,
                        EndDate = null,
                        EventID = eventID,
                        EventName = runningEvent.EventVM.TemplateName,
                        CALLARELVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        StartDate = runningEvent.EventRef.StartDate,
                        TemplateID = runningEvent.EventRef.TemplateID
                    };
                }

                //ok, if we're down here -- let's look for one in the event
                var eventDoc = _eventRepository.GetEventDataCached(eventID);
                // A missing event document gives null, the same result as an error.
                if (eventDoc is null) return null;


                var evtTemplateNode = eventDoc.Descendants("EventTemplate").FirstOrDefault();

                //if we're here, we found one
                return new EventRunMetadata()
                {
                    CurrentParticipantCount = 0,
                    EndDate = XmlHelpers.ParseXmlDateTimeString(eventDoc.Root.Attribute("event-end-time").Value),
                    EventID = eventID,
                    EventName = evtTemplateNode.Attribute("name").Value,
                    CALLARELVersion = eventDoc.Root.Attribute("collection-system").Value.Remove(0, "CALLAREL v".Length),
                    StartDate = XmlHelpers.ParseXmlDateTimeString(eventDoc.Root.Attribute("event-start-time").Value),
                    TemplateID = Guid.Parse(evtTemplateNode.Attribute("id").Value),
                };
            }
            catch (Exception e)
            {
                _logger.Error(e,"Error gathering event run metadata!");
            }

            return null;
        }

        /// <summary>
        /// Gets a message timeline of the meta item updates that took place during a given event run
        /// </summary>
        /// <param name="eventID">EventID of the event to retrieve</param>
        /// <returns>The updates that were found; An empty collection if no updates were found or the request generates an error</returns>
        public IEnumerable<EventRunMetaItemUpdate> GetEventRunMetaItemUpdates(Guid eventID)
        {
            // Default Fallback
            var rval = Enumerable.Empty<EventRunMetaItemUpdate>().ToList();
            try
            {
                //Running Event goes first, as we should always prioritize live event data over event database data...
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent != null)
                {
                    foreach (var logEntry in runningEvent.GetDiagnosticsLogs().Where(dle => dle.Message.StartsWith("Meta Item (")).ToList())
                    {
                        // "Meta Item (" is 11 characters. For "Meta Item (Speed) set to: 42", the
                        // name is "Speed" and the value is "42", the text after the last colon.
                        var name = logEntry.Message.Remove(0,11);
                        name = name.Substring(0, name.IndexOf(")"));
                        rval.Add(new EventRunMetaItemUpdate()
                        {
                            MetaItemID = runningEvent.MetaItemManagement.MetaItemsRef.First(o => o.Name == name).ID,
                            Name = name,
                            Timestamp = logEntry.TimeStamp,
                            Value = logEntry.Message.Remove(0, logEntry.Message.LastIndexOf(":") + 1).Trim()
                        });
                    }
                }
                else //OK, a database read is required
                {
                    //read the event run XML from the database
                    var eventDoc = _eventRepository.GetEventDataCached(eventID);
                    // An event that is neither running nor stored gives an empty list.
                    if (eventDoc is null) return rval;

                    var evtNode = eventDoc.Descendants("EventTemplate").FirstOrDefault();
                    // The lookup is keyed by meta item id, and a duplicate id throws in
                    // ToDictionary. Every "metaitem-id" in EventData must appear here, or the
                    // indexer below throws.
                    var metaItemNames = evtNode.Descendants("MetaItem").ToDictionary(mi => mi.Attribute("id").Value, mi => mi.Attribute("name").Value);

                    var dataNode = eventDoc.Descendants("EventData").FirstOrDefault();
                    rval = dataNode.Descendants("MetaItem").Select(mi => new EventRunMetaItemUpdate()
                    {
                        MetaItemID = Guid.Parse(mi.Attribute("metaitem-id").Value),
                        Name = metaItemNames[mi.Attribute("metaitem-id").Value],
                        Timestamp = XmlHelpers.ParseXmlDateTimeString(mi.Attribute("timestamp").Value),
                        Value = mi.Value
                    }).ToList();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error gathering event run metaitem updates!");
            }

            return rval;
        }

        /// <summary>
        /// Gets a message timeline of the outputs that were enabled during a given event run
        /// </summary>
        /// <param name="eventID">EventID of the event to retrieve</param>
        /// <returns>The outputs that were found; An empty collection if no outputs were found or the request generates an error</returns>
        public IEnumerable<EventRunOutputs> GetEventRunOutputs(Guid eventID)
        {
            // Default Fallback
            var rval = Enumerable.Empty<EventRunOutputs>().ToList();
            try
            {
                //Running Event goes first, as we should always prioritize live event data over event database data...
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent != null)
                {
                    foreach (var logEntry in runningEvent.GetDiagnosticsLogs().Where(dle => dle.Message.StartsWith("Output ")).ToList())
                    {
                        // "Output '" is 8 characters, so the name is the text up to the next
                        // quote. For "Output 'Sales' enabled", the name is "Sales" and the action
                        // is "STARTED". A message ending in "triggered" gives "Updated", and any
                        // other ending gives "STOPPED".
                        var name = logEntry.Message.Remove(0, 8);
                        name = name.Substring(0, name.IndexOf("'"));
                        rval.Add(new EventRunOutputs()
                        {
                            Name = name,
                            OutputID = runningEvent.OutputManagement.OutputsRef.First(o => o.Name == name).ID,
                            Timestamp = logEntry.TimeStamp,
                            Action = logEntry.Message.EndsWith("triggered") ? "Updated" : logEntry.Message.EndsWith("enabled") ? "STARTED" : "STOPPED"
                        });
                    }
                }
                else  //OK, a database read is required
                {
                    //read the event run XML from the database
                    var eventDoc = _eventRepository.GetEventDataCached(eventID);
                    if (eventDoc is null) return rval;

                    var evtNode = eventDoc.Descendants("EventTemplate").FirstOrDefault();
                    // This dictionary is keyed by output name, not id. Two outputs with the same
                    // name make ToDictionary throw, and the catch then returns an empty list.
                    var outputNames = evtNode.Descendants("Output").ToDictionary(op => op.Attribute("name").Value, op => Guid.Parse(op.Attribute("id").Value));

                    var dataNode = eventDoc.Descendants("EventData").FirstOrDefault();
                    var diagMsgs = dataNode.Descendants("DiagnosticsLogEntry").Where(dle => dle.Value.StartsWith("Output ")).ToList();
                    foreach (var logEntry in diagMsgs)
                    {
                        // This uses the same "Output '" parsing as the live path. A name missing
                        // from outputNames throws, leaving only the entries gathered so far.
                        var name = logEntry.Value.Remove(0, 8);
                        name = name.Substring(0, name.IndexOf("'"));
                        rval.Add(new EventRunOutputs()
                        {
                            Name = name,
                            OutputID = outputNames[name],
                            Timestamp = XmlHelpers.ParseXmlDateTimeString(logEntry.Attribute("timestamp").Value),
                            Action = logEntry.Value.EndsWith("triggered") ? "Updated" : logEntry.Value.EndsWith("enabled") ? "STARTED" : "STOPPED"
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e,"Error gathering event run output updates!");
            }

            return rval;
        }

        /// <summary>
        /// Gets a message timeline of the trigger firings that took place during a given event run
        /// </summary>
        /// <param name="eventID">EventID of the event to retrieve</param>
        /// <returns>The trigger events that were found; An empty collection if no updates were found or the request generates an error</returns>
        public IEnumerable<EventRunTrigger> GetEventRunTriggers(Guid eventID)
        {
            // Default Fallback
            var rval = Enumerable.Empty<EventRunTrigger>().ToList();
            try
            {
                //Running Event goes first, as we should always prioritize live event data over event database data...
                var runningEvent = FindRunningEvent(eventID);
                if (runningEvent != null)
                {
                    // Every trigger log entry's id must resolve through GetTriggerByID. A failure
                    // ends the loop, and the catch returns what was gathered so far.
                    foreach (var trigger in runningEvent.TriggerManagement.TriggerLog)
                    {
                        rval.Add(new EventRunTrigger()
                        {
                            Name = runningEvent.TriggerManagement.GetTriggerByID(trigger.ID).Name,
                            Timestamp = trigger.Timestamp,
                            TriggerID = trigger.ID,
                            Action = "Triggered"
                        });
                    }
                    // add trigger history to the end of this list so that when a trighger rename happens at the same time as a trigger, the
                    // trigger occurrs first.  This helps both for timelines showing proper trigger history, as wellas
                    // matching up DWR message IDs with the proper trigger ID in archives created in this way.
                    foreach (var logEntry in runningEvent.GetDiagnosticsLogs().Where(dle => dle.Message.StartsWith("Renaming manual trigger")).ToList())
                    {
                        // The trigger id is read between the first "(" and the next ")", and the
                        // new name is the text after the last colon. For "Renaming manual trigger
                        // (<id>) to: Start", the action is "RENAMED: Start".
                        var msg = logEntry.Message.Remove(0, logEntry.Message.IndexOf("(") + 1);
                        var id = Guid.Parse(msg.Substring(0, msg.IndexOf(")")));
                        rval.Add(new EventRunTrigger()
                        {
                            Name = runningEvent.TriggerManagement.GetTriggerByID(id).Name,
                            Timestamp = logEntry.TimeStamp,
                            TriggerID = id,
                            Action = "RENAMED: " + logEntry.Message.Remove(0, logEntry.Message.LastIndexOf(":") + 1).Trim()
                        });
                    }
                }
                else  //OK, a database read is required
                {
                    //read the event run XML from the database
                    var eventDoc = _eventRepository.GetEventDataCached(eventID);
                    if (eventDoc is null) return rval;

                    var evtNode = eventDoc.Descendants("EventTemplate").FirstOrDefault();

                    // For this one we will need to map guid -> name for both conditions and manual triggers
                    var conditionNames = evtNode.Descendants("Condition").ToDictionary(op => op.Attribute("id").Value,
                        op => op.Attribute("name").Value);
                    var mtNames = evtNode.Descendants("ManualTrigger")
                        .ToDictionary(op => op.Attribute("id").Value, op => op.Attribute("name").Value);
                    // Combine the dictionaries into one of type <id,name>
                    var allTriggerNames = conditionNames.Concat(mtNames).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    var dataNode = eventDoc.Descendants("EventData").FirstOrDefault();
                    var triggers = dataNode.Descendants("Trigger").ToList();
                    foreach (var trigger in triggers)
                    {
                        var triggerID = trigger.Attribute("trigger-id").Value;
                        rval.Add(new EventRunTrigger()
                        {
                            Name = allTriggerNames[triggerID],
                            Timestamp = XmlHelpers.ParseXmlDateTimeString(trigger.Attribute("timestamp").Value),
                            TriggerID = Guid.Parse(triggerID),
                            Action = "Triggered"
                        });
                    }
                    var renameMessages = dataNode.Descendants("DiagnosticsLogEntry").Where(dle => dle.Value.StartsWith("Renaming manual trigger")).ToList();
                    foreach (var logEntry in renameMessages)
                    {
                        var msg = logEntry.Value.Remove(0, logEntry.Value.IndexOf("(") + 1);
                        var id = Guid.Parse(msg.Substring(0, msg.IndexOf(")")));
                        rval.Add(new EventRunTrigger()
                        {
                            Name = allTriggerNames[msg.Substring(0, msg.IndexOf(")"))],
                            Timestamp = XmlHelpers.ParseXmlDateTimeString(logEntry.Attribute("timestamp").Value),
                            TriggerID = id,
                            Action = "RENAMED: " + logEntry.Value.Remove(0, logEntry.Value.LastIndexOf(":") + 1).Trim()
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error gathering event run metaitem updates!");
            }

            // OrderBy is a stable sort, so entries with equal timestamps keep the order they were
            // added in. Triggers were added before renames, which is what the ordering comment
            // above depends on.
            return rval.OrderBy(t => t.Timestamp);
        }

        #endregion


        #region Common/Auxiliary methods

        /// <summary>
        /// Sends output update; Should only be invoked by a running event
        /// </summary>
        /// <param name="eventID"></param>
        /// <param name="outputID"></param>
        /// <param name="isEnabled"></param>
        /// <param name="rowCount"></param>
        internal void SendUpdateOutput(Guid eventID, Guid outputID, bool isEnabled, int rowCount)
        {
            _signalRComms.SendOutputUpdated(eventID, outputID, isEnabled, rowCount);
        }

        internal void SendMetaItemUpdated(UpdateMetaItemMessage msg)
        {
            // A numeric value, when present, takes precedence over UpdatedString and is sent as
            // text.
            _signalRComms.SendMetaItemUpdated(msg.EventID, msg.ComputerName, msg.UserID, msg.UserName, msg.MetaItemID,
                msg.UpdatedNumeric.HasValue ? msg.UpdatedNumeric.Value.ToString() : msg.UpdatedString, msg.Timestamp);
        }

        /// <summary>
        /// Find the running event with the incoming EventID
        /// </summary>
        /// <param name="eventID"></param>
        /// <returns>A RunningEvent, or NULL if no events could be found with the specified EventID</returns>
        private RunningEvent FindRunningEvent(Guid eventID)
        {
            // A null result means "not running". Every public caller turns it into false, an empty
            // result or a repository fallback.
            if (RunningEvents.TryGetValue(eventID, out var rval))
            {
                return rval;
            }

            _logger.Warn("Unable to find a running event with the ID: '{0}'", eventID);
            return null;
        }

        /// <summary>
        /// Load the prior state of the event manager to resume to where it left off...
        /// </summary>
        private void LoadPriorState()
        {
            _logger.Info("Loading prior state of event manager so it can resume where it left off");

            // The finally block deletes the state file even when reloading from the database
            // throws. It is kept only when moving the file into the database failed.
            try
            {
                //load any prior state from file (in case of abnormal termination/database failure)
                loadStateFromFile();

                //get metadata on all prior running events
                var preEvents = _eventRepository.GetRunningEvents();

                //create a new event manager for every prior event
                foreach (var preEvt in preEvents)
                {
                    _logger.Trace("Loading prior running event ({0}) for TemplateID {1}", preEvt.EventItem.EventID, preEvt.EventItem.TemplateID);
                    try
                    {
                        //create a new running event - load all of the TVM with the serialized state information
                        var re = new RunningEvent(preEvt.EventItem, preEvt.ViewModel, _eventRepository, _signalRComms, _signalRComms, preEvt.PriorState);
                        re.EventStopped += OnRunningEventEnded;
                        // This Add is not locked. It runs inside the constructor, before the
                        // autosave timer starts. A duplicate EventID is caught per event, so the
                        // others still load.
                        RunningEvents.Add(re.EventRef.EventID, re);

                        _logger.Info("Running Event has been reloaded from database (Event ID: {0}    TemplateID: {1})", preEvt.EventItem.EventID, preEvt.EventItem.TemplateID);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error in Load Prior State call");
                    }
                }
            }
            finally
            {
                //if the ... state file ... still exists and was fully loaded, delete it
                if (!_stateFileLoadFailed && File.Exists(RunningEventStateFile))
                    File.Delete(RunningEventStateFile);
            }

            _logger.Trace("Loading of event prior state complete");
        }

        private void loadStateFromFile()
        {
            // This runs before GetRunningEvents in LoadPriorState. States kept in the file are
            // written to the database first, so the reload that follows picks them up.
            if (File.Exists(RunningEventStateFile))
            {
                _logger.Debug($"Running event state file {RunningEventStateFile} exists -- loading event state from file to database");
                XDocument preRunStates = XDocument.Load(RunningEventStateFile);

                //for each running event state, load into db
                foreach (var res in preRunStates.Descendants("RunningEventState"))
                {
                    // This starts as Guid.Empty so the error log below has a value even when the
                    // id attribute is missing or cannot be parsed.
                    Guid id = Guid.Empty;
                    try
                    {
                        id = Guid.Parse(res.Attribute("id").Value);
                        // Wrapping the element in a new XDocument copies it. The new document then
                        // has a root of its own, separate from preRunStates.
                        XDocument stateDoc = new XDocument(res.Element("RunningEvent")); //create a blank doc and add a copy of the state node to it (xelement isn't a child of xdocument above, so it can be reused below)

                        _logger.Debug($"Loading event state for Event ID {id} from file to database");
                        // A refused write sets the flag, the same as an exception. The state file
                        // then survives for the next start, and the remaining events still get
                        // loaded.
                        if (!_eventRepository.SetEventState(id, stateDoc, true))
                            _stateFileLoadFailed = true;
                    }
                    catch (Exception e)
                    {
                        _stateFileLoadFailed = true;
                        _logger.Error(e, $"Error loading state for Event ID {id} from file {RunningEventStateFile} to the database.");
                    }
                }
            }
        }

        /// <summary>
        /// Save the state of the event manager to resume to where it is now should the server fail / maintenance be performed
        /// </summary>
        private void saveStateToDisk()
        {
            // The autosave task and Dispose can both call this. The lock makes their saves run one
            // after the other.
            lock(_saveToDiskLock) {
                _logger.Info("Saving current state of event manager so it can be reloaded when service restarts");
                
                List<RunningEvent> snapshot;
                // The values are copied under the lock. This lets SaveCurrentState run outside it,
                // so Start/End calls adding or removing events can't break the loop.
                lock (RunningEvents) snapshot = RunningEvents.Values.ToList();
                foreach (var running in snapshot)
                {
                    _logger.Trace("Saving current state of running event ({0}) for TemplateID {1}", running.EventID, running.EventVM.TemplateId);
                    try
                    {
                        running.SaveCurrentState();
                        _logger.Info("Running Event state has been saved (Event ID: {0}    TemplateID: {1})", running.EventID, running.EventVM.TemplateId);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error in Save Event State call");
                    }
                }

                _logger.Trace("Save of event manager complete");
            }
        }


        /// <summary>
        /// Launch a task to compile event data converted from CFEs to CSV after event has completed
        /// </summary>
        /// <param name="eventID">ID of event to run</param>
        private void CompileEventData(Guid eventID)
        {
            // For stopping an event the compile is non-interuptable
            _eventRepository.CompileEventData(eventID);
        }

        /// <summary>
        /// 24 hour cycle save of any running events to the database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoSaveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Trace("Autosave elapsed, saving state of all running events to the database");

            // After the first midnight-aligned firing, the interval becomes a full day (86,400,000
            // ms). The check makes this a one-time change; later firings leave it alone.
            if (_autoSaveTimer.Interval != TimeSpan.FromDays(1).TotalMilliseconds)
                _autoSaveTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;

            //save state to disk in the background
            Task.Run(() => saveStateToDisk());
        }

        #endregion

        #region Disposal

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            _logger.Info("Disposing of Event Logger management module");

            // The timer is stopped before the final save, so no new autosave is queued once
            // disposal starts.
            if (_autoSaveTimer != null)
            {
                try
                {
                    _autoSaveTimer.Stop();
                    _autoSaveTimer.Elapsed -= AutoSaveTimer_Elapsed;
                    _autoSaveTimer.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of _autoSaveTimer");
                }
                finally
                {
                    // The field is cleared even when stopping or disposing the timer throws, so a
                    // second Dispose skips this block.
                    _autoSaveTimer = null;
                }
            }

            //Make sure all events save and shut down properly before exit
            saveStateToDisk();
            // Events are disposed only after their state has been saved above. The SignalR link is
            // closed after them, and the repository is disposed last.
            foreach (var runEvt in RunningEvents.Values)
            {
                runEvt.Dispose();
            }

            try
            {
                _signalRComms.Close();
                _signalRComms.Dispose();
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error attempting to dispose of event logger service signalR manager!");
            }
            finally
            {
                _signalRComms = null;
            }

            try
            {
                _eventRepository.Dispose();
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error attempting to dispose of event logger service repository!");
            }
            finally
            {
                _eventRepository = null;
            }

            _logger.Trace("Disposed of Event Logger management module");
        }


        #endregion
    }
}
