/*
 * Exposes a SignalR hub that browser and service clients use to manage events. Through it they
 * list, start, end, join and leave events, read an event's participants, outputs, alarms and
 * diagnostics, fire manual triggers and update meta items, and every such call is handed to the
 * injected event-server command object. Client-facing calls first resolve the caller's user name
 * and IP address and log the request. Most read calls also look up the caller's participant entry,
 * matched on its SignalR connection id, and check read or write rights before forwarding.
 * Successful changes are broadcast through the static HubContext to SignalR groups: one group per
 * event, named by the event Guid's string form, plus three fixed groups that clients join through
 * the Register methods. The Send methods push server-side changes to those groups on thread-pool
 * tasks and report only whether the push call threw.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using System.Threading.Tasks;

using Microsoft.CSharp;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

using NLog;

using CALLAREL.Data;
using CALLAREL.EventLogger.WCF;
using CALLAREL.SignalR;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventModel.WCF;
using CALLAREL.Exceptions;
using CALLAREL.Extensions;
using CALLAREL.Parsing;

namespace CALLAREL.EventModel
{
#pragma warning disable CA1416
    /// <summary>
    /// SignalR creates a hub object per invocation, so the fields below hold only the injected
    /// services and no per-client state; broadcasts go through the static HubContext, which is why
    /// several Send methods can be static.
    /// </summary>
    public class EventHub : CallarelHub<EventHub>, IDisposable
    {
#pragma warning restore CA1416
        /// <summary>
        /// Shared by every hub instance and by the static Send methods, so log lines from all
        /// connections land in the same class logger.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed group names used both in Groups.Add and in HubContext.Clients.Group; changing a
        /// value means clients registered under the old name stop receiving that group's broadcasts
        /// until they register again.
        /// </summary>
        private const string EVENT_MANAGEMENT_SERVICE_GROUP = "EventManagementService";
        private const string EVENT_MANAGEMENT_WEB_GROUP = "EventManagementWeb";
        private const string EVENT_PARTICIPANT_MONITORING_WEB_GROUP = "EventPartcipantMonitorWeb";

        /// <summary>
        /// Every event operation is delegated to this object; its failures show up as exceptions
        /// that each public method catches and turns into false, an empty result or a placeholder
        /// object.
        /// </summary>
        private EventLogger.WCF.IEventLoggerCommand _eventServer;
        /// <summary>
        /// Maps the SignalR request to the user name that is logged and copied into every outgoing
        /// message.
        /// </summary>
        private IUserIdProvider _userIdProvider;

        public EventHub(EventLogger.WCF.IEventLoggerCommand eventServer, IUserIdProvider userIdProvider)
        {
            _eventServer = eventServer;
            _userIdProvider = userIdProvider;
        }

        /// <summary>
        /// Builds a list message whose event id is Guid.Empty, so the query is driven by the
        /// template id plus the optional date range and active flag; the caller's connection id, IP
        /// and user name ride along in the message.
        /// </summary>
        public IEnumerable<CALLARELEvent> ListEvents(Guid templateID, DateTime? endDate = null, bool onlyShowActive = false, DateTime? startDate = null)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event list request from client {0} ({1}) from {2} for templateID {3} ", Context.ConnectionId, userName, ipAddress, templateID);

            try
            {
                var curMessage = new ListEventsMessage(Guid.Empty, ipAddress, Context.ConnectionId, userName)
                {
                    EndDate = endDate,
                    OnlyShowActive = onlyShowActive,
                    StartDate = startDate,
                    TemplateID = templateID
                };

                // The server's sequence is handed back as is; unlike the participant-level reads
                // further down, no participant rights lookup happens before listing events.
                return _eventServer.ListEvents(curMessage);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to fire list events as requested by client {0} ({1}) for templateID {3}!", Context.ConnectionId, userName, templateID);
            }

            // Reached only after an exception, so a client receives an empty list both when the
            // template has no events and when the server call failed.
            return Enumerable.Empty<CALLARELEvent>();
        }

        /// <summary>
        /// Returns a dynamic ExpandoObject that SignalR serializes as a plain JSON object; success
        /// starts false and eventID is added only after a successful start, so on failure the
        /// client gets just success, joinAfterCreate and templateID.
        /// </summary>
        public object StartTemplate(Guid templateID, bool joinAfterCreate = false)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event START request from client {0} ({1}) from {2} for templateID {3}", Context.ConnectionId, userName, ipAddress, templateID);

            dynamic result = new ExpandoObject();
            result.success = false;
            result.joinAfterCreate = joinAfterCreate;
            result.templateID = templateID;

            try
            {
                // The event is started before counting, so the active count sent next includes it;
                // for example, with two events already running for the template the broadcast
                // carries 3.
                var curEvent = _eventServer.StartTemplate(templateID);

                // This count query is built with the parameterless message constructor, so only
                // computer, user, template and active flag are set and no connection id is
                // included.
                int currentActiveCount = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = ipAddress, UserName = userName, TemplateID = templateID, OnlyShowActive = true }).Count();
                // The returned broadcast task is not awaited; the start result goes back to the
                // caller regardless of whether management UIs have received the notification.
                SendOnEventStarted(templateID, curEvent.EventID, currentActiveCount);

                result.success = true;
                result.eventID = curEvent.EventID;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start event as requested by client {0} ({1}) for templateID {3}!", Context.ConnectionId, userName, templateID);
            }

            return result;
        }

        /// <summary>
        /// Ends one event and, when the server accepts, notifies the event's own group, the
        /// management UI group and the participant-count monitors in that order; returns false if
        /// the server refuses or anything throws.
        /// </summary>
        public bool EndEvent(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event STOP/END request from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                // The event is looked up before ending it so its template id is still known
                // afterwards; First throws when nothing matches, which lands in the catch below
                // and yields false plus a diagnostics entry.
                var curEvent = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = ipAddress, UserName = userName, EventID = eventID }).First();
                var success = _eventServer.EndEvent(eventID);

                if (success)
                {
                    // The event's own group hears about the end first, before the template-level
                    // counts are recomputed.
                    HubContext.Clients.Group(eventID.ToString()).OnEventEnded(eventID);

                    // Queried after EndEvent succeeded, so the ended event is no longer among the
                    // active ones; with three active before the call, 2 is sent.
                    var activeEvents = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = ipAddress, UserName = userName, TemplateID = curEvent.TemplateID, OnlyShowActive = true });
                    var activeCount = activeEvents.Count();

                    SendOnEventStopped(curEvent.TemplateID, eventID, activeCount, userName, ipAddress);
                    // The participant total is the sum of CurrentParticipantCount over the
                    // template's remaining active events, for example 3 + 4 = 7 for two remaining
                    // events.
                    var curParticipantCount = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = ipAddress, UserName = userName, OnlyShowActive = true, TemplateID = curEvent.TemplateID });
                    SendOnEventParticipationChanged(curEvent.TemplateID, eventID, curParticipantCount.Sum(curActiveEvent => curActiveEvent.CurrentParticipantCount));
                }
                else
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The same message text goes to the server log and, through
                // WriteToClientDiagnosticsLog, to every client in the event's group at Warnings
                // level.
                var logMsg = $"Failed to stop event as requested by client {Context.ConnectionId} ({userName}) for eventID {eventID}!";
                _logger.Error(ex, logMsg);
                WriteToClientDiagnosticsLog(eventID, DateTime.UtcNow, DiagnosticsLogEntry.EventNotificationSource.NotificationManager, EventCommon.EventNotificationLevel.Warnings, ipAddress, userName, logMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists the template's active events once and calls EndEvent for each on a thread-pool
        /// task; the result is false only if the listing itself throws, because each EndEvent
        /// catches its own failures and its bool is not checked.
        /// </summary>
        public async Task<bool> EndAllEventsForTemplate(Guid templateID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var clientLocation = this.GetIpAddress();
            _logger.Info("All Event STOP/END request from client {0} ({1}) from {2} for templateID {3}", Context.ConnectionId, userName, clientLocation, templateID);

            var killTask = Task.Run<bool>(() =>
            {
                try
                {
                    var events = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = clientLocation, UserName = userName, TemplateID = templateID, OnlyShowActive = true });

                    foreach (CALLARELEvent curEvent in events)
                    {
                        // Events are ended one after another, so each iteration also sends its own
                        // stopped and participation notifications with the counts shrinking by one
                        // per event.
                        EndEvent(curEvent.EventID);
                    }
                }
                catch (Exception ex)
                {
                    var logMsg = $"Failed to stop all events as requested by client {Context.ConnectionId} ({userName}) for templateID {templateID}!";
                    _logger.Error(ex, logMsg);
                    return false;
                }

                return true;
            });

            // Awaiting first means reading Result afterwards does not block, because the task has
            // already completed.
            await killTask;

            return killTask.Result;
        }

        /// <summary>
        /// Returns the full participant list only when the caller appears in it with CanRead true;
        /// the caller is identified by Details.UserID equal to the current connection id, so a
        /// client that joined on a different connection gets an empty list.
        /// </summary>
        public IEnumerable<Participant> ListParticipants(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event participant list requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                // The first fetch is used only for the rights check; the list is fetched a second
                // time for the return value.
                var self = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (self != null && self.CanRead == true)
                {
                    return _eventServer.ListParticipants(eventID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to list participants for event as requested by client {0} ({1}) for eventID {3}!", Context.ConnectionId, userName, eventID);
            }

            return Enumerable.Empty<Participant>();
        }

        /// <summary>
        /// Asks the server to admit the caller and, only if it agrees, adds the connection to the
        /// event's group, broadcasts the join and pushes updated participant totals to UIs.
        /// </summary>
        public async Task<bool> JoinEvent(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var clientLocation = this.GetIpAddress();
            _logger.Info("Event client join request from client {0} ({1}) from {2} for eventID {3} ", Context.ConnectionId, userName, clientLocation, eventID);

            try
            {
                var msg = new JoinEventMessage(eventID, clientLocation, Context.ConnectionId, userName);
                var completed = _eventServer.JoinEvent(msg);

                if (completed)
                {
                    // The connection is added to the group before the broadcast, so the joining
                    // client also receives its own OnJoinedEvent.
                    await Groups.Add(Context.ConnectionId, msg.EventID.ToString());
                    HubContext.Clients.Group(eventID.ToString()).OnJoinedEvent(msg);

                    //inform web ui of changes
                    var modifiedEvent = FindEvent(eventID);
                    var updatedCount = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = clientLocation, UserName = userName, OnlyShowActive = true, TemplateID = modifiedEvent.TemplateID });
                    // The total summed across all active events of the same template, matching the
                    // calculation in EndEvent and LeaveEvent.
                    await SendOnEventParticipationChanged(modifiedEvent.TemplateID, eventID, updatedCount.Sum(curEvent => curEvent.CurrentParticipantCount));
                }
                else
                {
                    _logger.Warn("Error in call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to join client {0} ({1}) to eventID {2}!", Context.ConnectionId, userName, eventID);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors JoinEvent in reverse: the server removes the participant, the connection leaves
        /// the event group, the remaining group members are told, and participant totals are
        /// re-broadcast.
        /// </summary>
        public bool LeaveEvent(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var clientLocation = this.GetIpAddress();
            _logger.Info("Event client removal request from client {0} ({1}) from {2} for eventID {3} ", Context.ConnectionId, userName, clientLocation, eventID);

            try
            {
                var msg = new LeaveEventMessage(eventID, clientLocation, Context.ConnectionId, userName);
                var completed = _eventServer.LeaveEvent(msg);

                if (completed)
                {
                    // The returned task from Groups.Remove is not awaited before the group
                    // broadcast that follows.
                    Groups.Remove(Context.ConnectionId, msg.EventID.ToString());
                    HubContext.Clients.Group(eventID.ToString()).OnLeftEvent(msg);

                    //inform web ui of changes
                    var modifiedEvent = FindEvent(eventID);
                    var updatedCount = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = clientLocation, UserName = userName, OnlyShowActive = true, TemplateID = modifiedEvent.TemplateID });
                    SendOnEventParticipationChanged(modifiedEvent.TemplateID, eventID, updatedCount.Sum(curEvent => curEvent.CurrentParticipantCount));
                }
                else
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to remove client {0} ({1}) from eventID {2}!", Context.ConnectionId, userName, eventID);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The hub adds only logging and error mapping here; the result is the server's bool,
        /// turned into false when the call throws.
        /// </summary>
        public bool AcknowledgeAlarm(Guid eventID, Guid alarmID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event alarm acknowledgement request from client {0} ({1}) from {2} for eventID {3} ", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var success = _eventServer.AcknowledgeAlarm(eventID, alarmID);
                if (!success)
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to acknowledge event alarm!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Forwards a manual save request for the event; false means either the server reported
        /// failure or the call threw.
        /// </summary>
        public bool ManuallySaveEventState(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event save state request from client {0} ({1}) from {2} for eventID {3} ", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var success = _eventServer.ManuallySaveEventState(eventID);
                if (!success)
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to save event state!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called often by joined clients, so nothing is logged on success; the heartbeat is keyed
        /// by event id and the caller's connection id, which ties it to the same participant entry
        /// the rights checks use.
        /// </summary>
        public bool UpdateHeartbeat(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var clientLocation = this.GetIpAddress();

            try
            {
                var msg = new LeaveEventMessage(eventID, clientLocation, Context.ConnectionId, userName);
                return _eventServer.UpdateHeartbeat(eventID, Context.ConnectionId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to send heartbeat from client {0} ({1}) for eventID {2} to server!", Context.ConnectionId, userName, eventID);
                return false;
            }
        }

        /// <summary>
        /// Only a participant with CanRead gets the initial values, reshaped from key/value pairs
        /// into objects with ID and Value properties; any other caller receives an empty string.
        /// </summary>
        public object GetValuesForInit(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Debug("GetValuesForInit requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            // There is no try block in this method, so an exception from the event server reaches
            // the client as a failed hub invocation instead of a fallback value.
            var callerParticipantEntry = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
            if (callerParticipantEntry != null && callerParticipantEntry.CanRead == true)
            {
                var returnData = _eventServer.GetValuesForInit(eventID).Select(curItem => new { ID = curItem.Key, Value = curItem.Value }).ToList();
                return returnData;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Fetches the participant list once and uses it both for the rights check and for the
        /// result; each entry exposes CanWrite as CanAdmin along with user name and computer.
        /// </summary>
        public object GetParticipantsInfo(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Debug("GetParticipantsInfo requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var allParticipants = _eventServer.ListParticipants(eventID);
                var callerParticipantEntry = allParticipants.FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (callerParticipantEntry != null && callerParticipantEntry.CanRead == true)
                {
                    return allParticipants.Select(p => new { CanAdmin = p.CanWrite, User = p.Username, Computer = p.Computer }).ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting participants listing for event {0}", eventID);
            }

            // Reached on denial or failure, and it returns one placeholder object rather than a
            // list, so clients must handle both shapes.
            return new { CanAdmin = false, User = " - ", Computer = " - " };
        }

        /// <summary>
        /// Returns the server's output states to readable participants; otherwise it returns a
        /// single placeholder whose outputID is a fresh Guid on every call.
        /// </summary>
        public object GetOutputsInfo(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Debug("GetOutputsInfo requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var callerParticipantEntry = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (callerParticipantEntry != null && callerParticipantEntry.CanRead == true)
                {
                    return _eventServer.GetOutputStates(eventID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting participants listing for event {0}", eventID);
            }

            return new { outputID = System.Guid.NewGuid(), Enabled = false, User = " - ", Computer = " -1 " };
        }

        /// <summary>
        /// Active alarms for readable participants, otherwise an empty sequence, whether access was
        /// refused or the call failed.
        /// </summary>
        public object GetActiveAlarms(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Debug("GetActiveAlarms requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var callerParticipantEntry = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (callerParticipantEntry != null && callerParticipantEntry.CanRead == true)
                {
                    return _eventServer.GetActiveAlarms(eventID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting active alarm listing for event {0}", eventID);
            }

            return Enumerable.Empty<EventAlarm>();
        }

        /// <summary>
        /// Passes null as the second argument to the diagnostics query; a denied or failed call
        /// returns a single placeholder object instead of log entries.
        /// </summary>
        public object GetDiagnosticsLogInfo(Guid eventID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("GetDiagnosticsLogInfo requested from client {0} ({1}) from {2} for eventID {3}", Context.ConnectionId, userName, ipAddress, eventID);

            try
            {
                var callerParticipantEntry = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (callerParticipantEntry != null && callerParticipantEntry.CanRead == true)
                {
                    return _eventServer.GetDiagnosticsLogs(eventID, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting diagnostics log for event {0}", eventID);
            }

            return new { Enabled = false, User = " - ", Computer = " -1 " };
        }

        /// <summary>
        /// Never contacts the event server; it builds 30000 generated entries in memory whose
        /// messages run from "test0" to "test29999", each with a new random event id and
        /// full-control participant data.
        /// </summary>
        public IEnumerable<WCF.DiagnosticsLogEntry> LoadDiagnosticsLog()
        {
            var log = new List<WCF.DiagnosticsLogEntry>();
            for (int i = 0; i < 30000; i++)
            {
                log.Add(new WCF.DiagnosticsLogEntry()
                {
                    Message = "test" + i.ToString(),
                    Source = WCF.DiagnosticsLogEntry.EventNotificationSource.Template,
                    TimeStamp = DateTime.UtcNow,
                    UserInfo = new WCF.Participant(new WCF.JoinEventMessage()
                    {
                        ComputerName = "Localhost",
                        EventID = Guid.NewGuid(),
                        Timestamp = DateTime.Now,
                        UserID = "ABID",
                        UserName = "ABUN"
                    }, WCF.Participant.EventPriviledgeLevel.FullControl)
                });
            }

            return log.AsEnumerable();
        }

        /// <summary>
        /// Only a participant with CanWrite may fire a trigger; after the server accepts, the
        /// trigger message is broadcast to the event's group.
        /// </summary>
        public bool FireTrigger(Guid eventID, Guid triggerID)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event manual trigger request from client {0} ({1}) from {2} for eventID {3} for triggerID {4}", Context.ConnectionId, userName, ipAddress, eventID, triggerID);

            try
            {
                var user = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                // A caller with no participant entry makes user null, and the null-coalescing
                // fallback turns that into a silent false, the same as a participant without write
                // rights.
                if (!(user?.CanWrite ?? false))
                {
                    return false;
                }

                var msg = new FireTriggerMessage(eventID, ipAddress, Context.ConnectionId, userName)
                {
                    TriggerID = triggerID
                };

                var success = _eventServer.FireTrigger(msg);
                if (success)
                {
                    // Sent only after the server confirmed the trigger, so group members never see
                    // a trigger that the server rejected.
                    HubContext.Clients.Group(eventID.ToString()).OnFireTrigger(msg);
                }
                else
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                var logMsg = $"Failed to fire manual event trigger {triggerID} as requested by client {Context.ConnectionId} ({userName}) for eventID {eventID}!";
                _logger.Error(ex, logMsg);
                WriteToClientDiagnosticsLog(eventID, DateTime.UtcNow, DiagnosticsLogEntry.EventNotificationSource.NotificationManager, EventCommon.EventNotificationLevel.Warnings, ipAddress, userName, logMsg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires CanWrite like FireTrigger and forwards both a numeric and a string form of the
        /// new value; no broadcast happens here.
        /// </summary>
        public bool UpdateMetaItem(Guid eventID, Guid miID, float? numVal, string strVal)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();
            _logger.Info("Event meta item update request from client {0} ({1}) from {2} for eventID {3} for MetaItemID {4}", Context.ConnectionId, userName, ipAddress, eventID, miID);

            try
            {
                var user = _eventServer.ListParticipants(eventID).FirstOrDefault(p => p.Details.UserID == Context.ConnectionId);
                if (!(user?.CanWrite ?? false))
                {
                    return false;
                }

                // When only a number is supplied, the string form is filled from it using the
                // current culture; for example, 2.5 becomes "2.5", or "2,5" under a comma-decimal
                // culture, while a non-blank strVal is left untouched.
                if (numVal.HasValue && string.IsNullOrWhiteSpace(strVal))
                {
                    strVal = numVal.Value.ToString();
                }

                var msg = new UpdateMetaItemMessage(eventID, ipAddress, Context.ConnectionId, userName)
                {
                    MetaItemID = miID,
                    UpdatedNumeric = numVal,
                    UpdatedString = strVal
                };

                var success = _eventServer.UpdateMetaItem(msg);
                if (!success)
                {
                    _logger.Warn("Unable to complete call to event server proxy, sending fail to client");
                    return false;
                }
            }
            catch (Exception ex)
            {
                var logMsg = $"Failed to update meta item {miID} as requested by client {Context.ConnectionId} ({userName}) for eventID {eventID}!";
                _logger.Error(ex, logMsg);
                WriteToClientDiagnosticsLog(eventID, DateTime.UtcNow, DiagnosticsLogEntry.EventNotificationSource.NotificationManager, EventCommon.EventNotificationLevel.Warnings, ipAddress, userName, logMsg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks an event up by id among active events by default and returns the first match or
        /// null; it rebuilds the caller's identity itself so it can be called from any hub method.
        /// </summary>
        private CALLARELEvent FindEvent(Guid eventID, bool isActive = true)
        {
            var userName = _userIdProvider.GetUserId(Context.Request);
            var ipAddress = this.GetIpAddress();

            var events = _eventServer.ListEvents(new ListEventsMessage() { ComputerName = ipAddress, UserName = userName, EventID = eventID, OnlyShowActive = isActive });
            return (events.Count() > 0 ? events.First() : null);
        }

        /// <summary>
        /// Static so it can be called without a hub instance; only the management UI group receives
        /// the started event and the template's current active count.
        /// </summary>
        public static Task SendOnEventStarted(Guid templateID, Guid eventID, int currentNumberActive)
        {
            _logger.Trace("Sending event started notification for templateID: {0}  eventID: {1} and total active count of {2}", templateID, eventID, currentNumberActive);
            return HubContext.Clients.Group(EVENT_MANAGEMENT_WEB_GROUP).OnEventStarted(templateID, eventID, currentNumberActive);
        }

        /// <summary>
        /// Besides telling the management UIs, this writes a Server-sourced Warnings-level entry to
        /// the event's own group diagnostics log saying the event was stopped.
        /// </summary>
        public Task SendOnEventStopped(Guid templateID, Guid eventID, int currentNumberActive, String byUser, String userLocation)
        {
            _logger.Trace("Sending event stopped notification for templateID: {0}  eventID: {1} with a total remaining active count of {2}", templateID, eventID, currentNumberActive);
            WriteToClientDiagnosticsLog(eventID, DateTime.UtcNow, DiagnosticsLogEntry.EventNotificationSource.Server, EventCommon.EventNotificationLevel.Warnings, userLocation, byUser, "Event has been stopped and marked as completed");
            return HubContext.Clients.Group(EVENT_MANAGEMENT_WEB_GROUP).OnEventStopped(templateID, eventID, currentNumberActive, byUser, userLocation);
        }

        /// <summary>
        /// Sends the same count to the event's group and to the participant-monitoring group; only
        /// the second send's task is returned, so awaiting the result does not cover the first.
        /// </summary>
        public static Task SendOnEventParticipationChanged(Guid templateID, Guid eventID, int participantCount)
        {
            _logger.Trace("Sending event participation count changed notification for templateID: {0}  eventID: {1} with a total participation count of {2}", templateID, eventID, participantCount);
            HubContext.Clients.Group(eventID.ToString()).OnEventPartcipantCountChanged(templateID, eventID, participantCount);
            return HubContext.Clients.Group(EVENT_PARTICIPANT_MONITORING_WEB_GROUP).OnEventPartcipantCountChanged(templateID, eventID, participantCount);
        }

        /// <summary>
        /// Builds a meta item update from a string value and pushes it to the event's group on a
        /// thread-pool task, keeping the caller's timestamp instead of the message default.
        /// </summary>
        public Task<bool> SendOnUpdateMetaItem(Guid eventID, string computerSrc, string usrID, string usrName, Guid miID, string newVal, DateTime timeStamp)
        {
            var msg = new UpdateMetaItemMessage(eventID, computerSrc, usrID, usrName)
            {
                MetaItemID = miID,
                UpdatedString = newVal,
                Timestamp = timeStamp
            };

            float numParse = 0F;
            // The numeric form is set only when the string parses as a float in the current
            // culture; for example, "12.5" sets 12.5, while "abc" leaves UpdatedNumeric unset and
            // only the string travels.
            if (float.TryParse(newVal, out numParse))
                msg.UpdatedNumeric = numParse;

            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                // Only exceptions thrown synchronously by the proxy call become false; the task
                // that the client proxy returns is not awaited, so later delivery failures are not
                // seen here.
                try
                {
                    _logger.Trace("Sending event metaitem updated ( '{0}' changed to '{1}' ) notification for eventID: {2}", msg.MetaItemID, msg.UpdatedString, msg.EventID);
                    HubContext.Clients.Group(msg.EventID.ToString()).OnUpdateMetaItem(msg);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to update event metaitem ( '{0}' changed to '{1}' ) notification for eventID: {2}!", msg.MetaItemID, msg.UpdatedString, msg.EventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Sends one notification per trigger in array order; the first failure returns false and
        /// skips the rest, and an empty array sends nothing and returns true.
        /// </summary>
        public Task<bool> SendManualTriggersIsEnabledChanged(Tuple<Guid, bool>[] triggersToChange, Guid eventID)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                foreach (var curItem in triggersToChange)
                {
                    try
                    {
                        _logger.Trace("Sending event manual trigger state changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", curItem.Item1, curItem.Item2 ? "enabled" : "disabled", eventID);
                        HubContext.Clients.Group(eventID.ToString()).OnManualTriggersIsEnabledChanged(eventID, curItem.Item1, curItem.Item2);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to update event metaitem ( '{0}' changed to '{1}' ) notification for eventID: {3}!", curItem.Item1, curItem.Item2 ? "enabled" : "disabled", eventID);
                        return false;
                    }

                }

                return true;
            });
        }

        /// <summary>
        /// Pushes a manual trigger's new display name to the event's group; the bool reflects only
        /// whether the send call threw.
        /// </summary>
        public Task<bool> SendManualTriggerNameChanged(Guid eventID, Guid triggerID, string newName)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event manual trigger name changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, newName, eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnManualTriggerNameChanged(eventID, triggerID, newName);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event manual trigger name changed( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, newName, eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Pushes whether a manual trigger is currently enabled by an action to the event's group.
        /// </summary>
        public Task<bool> SendManualTriggerActionEnabledChanged(Guid eventID, Guid triggerID, bool isEnabledByAction)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event manual trigger Enabled by Action changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, isEnabledByAction, eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnManualTriggerActionEnabledChanged(eventID, triggerID, isEnabledByAction);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event manual trigger Enabled by Action changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, isEnabledByAction, eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Pushes a manual trigger's visibility flag to the event's group so clients can show or
        /// hide it.
        /// </summary>
        public Task<bool> SendManualTriggerVisibilityChanged(Guid eventID, Guid triggerID, bool isVisible)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event manual trigger Visibility changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, isVisible, eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnManualTriggerVisibilityChanged(eventID, triggerID, isVisible);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event manual trigger Visibility changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", triggerID, isVisible, eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Tells the event's group that a manual trigger was pressed, including who pressed it,
        /// from which computer and when.
        /// </summary>
        public Task<bool> SendManualTriggerPressed(Guid eventID, Guid manualTriggerID, string manualTriggerName, DateTime timestamp, String username, String computer)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace($"Sending event manual trigger pressed notification for eventID: {eventID}, manualTriggerID {manualTriggerID}");
                    HubContext.Clients.Group(eventID.ToString()).OnManualTriggerPressed(eventID, manualTriggerID, manualTriggerName, timestamp, username, computer);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to send event manual trigger pressed notification for eventID: {eventID}, manualTriggerID {manualTriggerID}");
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Pushes an output's enabled state and its current row count to the event's group.
        /// </summary>
        public Task<bool> SendOutputUpdated(Guid eventID, Guid outputID, bool isEnabled, int rowCount)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event output updated ( '{0}' is '{1}' with {2} rows of data) notification for eventID: {3}", outputID, isEnabled, rowCount, eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnOutputUpdated(eventID, outputID, isEnabled, rowCount);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event output updated ( '{0}' is '{1}' with {2} rows of data) notification for eventID: {3}", outputID, isEnabled, rowCount, eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Pushes a progress bar's new integer value to the event's group.
        /// </summary>
        public Task<bool> SendProgressBarUpdated(Guid eventID, Guid pbID, int newValue)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event progress bar value changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", pbID, newValue, eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnProgressBarUpdated(eventID, pbID, newValue);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event progress bar value changed ( '{0}' changed to '{1}' ) notification for eventID: {3}", pbID, newValue, eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// The timer value travels as an already formatted string together with the flag for
        /// exceeding the upper limit; the hub does not interpret either.
        /// </summary>
        public Task<bool> SendEventTimerUpdated(Guid eventID, Guid timerID, string newValue, bool exceedsUpperLimit)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnMetaItemUpdated
            {
                try
                {
                    _logger.Trace("Sending event timer updated notification for eventID: {0}", eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnEventTimerUpdated(eventID, timerID, newValue, exceedsUpperLimit);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send event timer updated notification ({1}) for eventID: {0}", eventID, newValue);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Routes the alarm by its own EventID; a null alertDetails throws inside the try while
        /// logging, so it yields false instead of a faulted task.
        /// </summary>
        public Task<bool> SendEventAlarmTriggered(EventAlarm alertDetails)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnEventAlarm
            {
                try
                {
                    _logger.Trace("Sending event alarm triggered/updated notification for eventID: {0}", alertDetails.EventID);
                    HubContext.Clients.Group(alertDetails.EventID.ToString()).OnEventAlarm(alertDetails);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failure sending event alarm triggered/updated notification for eventID: {0}", alertDetails.EventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Tells the event's group which alarm model was acknowledged.
        /// </summary>
        public Task<bool> SendEventAlarmAcknowledged(Guid eventID, Guid alarmModelID)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnEventAlarm
            {
                try
                {
                    _logger.Trace("Sending event alarm acknowledged notification for eventID: {0}", eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnEventAlarmAcknowledged(eventID, alarmModelID);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failure sending event alarm acknowledged notification for eventID: {0}", eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Passes the audio file name to the event's group; no check is made that the file exists.
        /// </summary>
        public Task<bool> SendPlayAudioTriggered(Guid eventID, string filename)
        {
            return Task.Run(() => //don't call these on the same thread as calling OnEventPlayAudio
            {
                try
                {
                    _logger.Trace("Sending event play audio triggered notification for eventID: {0}", eventID);
                    HubContext.Clients.Group(eventID.ToString()).OnEventPlayAudio(eventID, filename);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failure sending event play audio triggered notification for eventID: {0}", eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Unlike the other Send methods, this one goes to the management UI group, not to the
        /// event's group, because it carries the template id for listing views.
        /// </summary>
        public Task<bool> EventDataFilesCreated(Guid templateID, Guid eventID)
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.Trace("Sending event data files created notification for eventID: {0}", eventID);
                    HubContext.Clients.Group(EVENT_MANAGEMENT_WEB_GROUP).OnEventDataFilesCreated(templateID, eventID);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failure sending event data files created notification for eventID: {0}", eventID);
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Adds the calling connection to the management UI group, which receives started, stopped
        /// and data-file notifications; a failure is logged at Fatal level and returns false.
        /// </summary>
        public async Task<bool> RegisterAsEventManagerUI()
        {
            _logger.Info("Event Logging Management UI registration request from client {0}", Context.ConnectionId);
            try
            {
                await Groups.Add(Context.ConnectionId, EVENT_MANAGEMENT_WEB_GROUP);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Unable to register event log management UI with SignalR! ClientID: {0}", Context.ConnectionId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the calling connection to the management service group; nothing in this hub
        /// broadcasts to that group.
        /// </summary>
        public async Task<bool> RegisterAsEventManager()
        {
            _logger.Info("Event Manager Service registration request from client {0}", Context.ConnectionId);
            try
            {
                await Groups.Add(Context.ConnectionId, EVENT_MANAGEMENT_SERVICE_GROUP);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Unable to register event management service with SignalR! ClientID: {0}", Context.ConnectionId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the calling connection to the participant-monitoring group, which receives every
        /// participant-count change sent through SendOnEventParticipationChanged.
        /// </summary>
        public async Task<bool> RegisterForPartcipantCountChanged()
        {
            _logger.Info("Event Logging Participation monitoring request from client {0}", Context.ConnectionId);
            try
            {
                await Groups.Add(Context.ConnectionId, EVENT_PARTICIPANT_MONITORING_WEB_GROUP);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Unable to register event log participation monitor with SignalR! ClientID: {0}", Context.ConnectionId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a diagnostics line to every client in the event's group on a thread-pool task;
        /// callers in this hub do not await the result.
        /// </summary>
        public Task<bool> WriteToClientDiagnosticsLog(Guid eventID, DateTime timeStamp, DiagnosticsLogEntry.EventNotificationSource source, EventCommon.EventNotificationLevel msgLevel, string computer, string username, string msg)
        {
            return Task.Run(() =>
            {
                try
                {
                    // ToUniversalTime leaves a Utc value unchanged and shifts Local or Unspecified
                    // values, then "u" formats it as yyyy-MM-dd HH:mm:ssZ, so clients always
                    // receive a sortable UTC string.
                    HubContext.Clients.Group(eventID.ToString()).OnNewDiagnosticsLogEntry(eventID, timeStamp.ToUniversalTime().ToString("u"), source, msgLevel, computer, username, msg);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to write log message ({0}) as requested by client {1} ({2}) for eventID {3}!", msg, Context.ConnectionId, username, eventID);
                    return false;
                }

                return true;
            });
        }
    }
}
