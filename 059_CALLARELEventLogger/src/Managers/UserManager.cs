/*
 * Tracks the participants connected to a running event, keyed by user ID. JoinEvent picks a
 * privilege level from the event's location right and adds the user, LeaveEvent removes one, and
 * both write log and diagnostics entries. Clients keep their entry alive through UpdateHeartbeat.
 * A one-second timer removes users whose last heartbeat is older than the idle limit by calling
 * LeaveEvent for them, until Dispose stops it.
 */
#region Using Directives

using NLog;
using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using static CALLAREL.TemplateManagerModel.ViewModels.EventTemplateViewModel;
using User = CALLAREL.EventModel.WCF.Participant;

using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using CALLAREL.EventLoggerRepositories;

#endregion

namespace CALLAREL.EventLogger.Managers
{
    public class UserManager : BaseManager
    {
        #region constructor
        /// <summary>
        /// Negative because it is passed to AddSeconds on the current time, which puts the cut-off
        /// 55555 seconds (15 h 25 min 55 s) in the past.
        /// </summary>
        private const int IDLE_LIMIT_BEFORE_BOOTED_IN_SECONDS = -55555;
        private Timer _userHeartbeatCheck;
        public UserManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms) :
            base(rEvt, elRepo, eventClientComms)
        {
            _userHeartbeatCheck = new Timer(1000);
            _userHeartbeatCheck.Elapsed += _userHeartbeatCheck_Elapsed;
            _userHeartbeatCheck.Enabled = true;
        }
        #endregion

        public int NumberOfParticipants { get { return _connectedUsers.Count(); } }

        #region private helper methods and data
        /// <summary>
        /// Keyed by the user ID from the join message. It is read and changed both by callers and
        /// by the heartbeat timer's thread-pool thread.
        /// </summary>
        private ConcurrentDictionary<string, Participant> _connectedUsers = new ConcurrentDictionary<string, Participant>();
        #endregion

        #region public methods
        public List<Participant> ListParticipants()
        {
            // Returns a snapshot list. Later joins and leaves don't change it, but its items are
            // the same Participant objects held in the dictionary.
            var retVal = _connectedUsers.Values.ToList();

            return retVal;
        }

        public Participant GetUser(string userID = null, string username = null)
        {
            Participant theUser = null;

            try
            {
                // The ID wins when both are given, blank or whitespace values count as absent, and
                // with neither the result is null. A username lookup returns the first exact match
                // in dictionary order, which is not fixed when names repeat.
                if (!string.IsNullOrWhiteSpace(userID))
                    _connectedUsers.TryGetValue(userID, out theUser);
                else if (!string.IsNullOrWhiteSpace(username))
                    theUser = _connectedUsers.Values.FirstOrDefault(u => u.Username == username);
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as not found rather than thrown.
                _logger.Error(ex, "Error finding user {0} {1}", userID, username);
                theUser = null;
            }

            return theUser;
        }

        public bool JoinEvent(JoinEventMessage msg)
        {
            var userPriviledgeLevel = Participant.EventPriviledgeLevel.None;
            try
            {
                // Full makes every joiner a Leader. ReadOnly makes only the first joiner a Leader
                // and later ones (read-only) Participants. Single admits only the first joiner and
                // refuses the rest. Any other value leaves the level at None and still admits the
                // user.
                switch(_runningEvent.EventVM.LocationRight)
                {
                    case LocationRights.Full:
                        userPriviledgeLevel = Participant.EventPriviledgeLevel.Leader;
                        break;
                    case LocationRights.ReadOnly:
                        // The first joiner is recognised by an empty dictionary, so once everyone
                        // has left, the next joiner becomes Leader again.
                        if (_connectedUsers.Count() == 0)
                            userPriviledgeLevel = Participant.EventPriviledgeLevel.Leader;
                        else
                            userPriviledgeLevel = Participant.EventPriviledgeLevel.Participant;
                        break;
                    case LocationRights.Single:
                        if (_connectedUsers.Count() == 0)
                            userPriviledgeLevel = Participant.EventPriviledgeLevel.Leader;
                        else
                        {
                            userPriviledgeLevel = Participant.EventPriviledgeLevel.None;
                            _logger.Info("Rejecting join request from user '{0}' ({1}) from {2} to event '{3}' ({4}).",
                                msg.UserName, msg.UserID, msg.ComputerName, _runningEvent.EventVM.TemplateName, msg.EventID);
                            // A rejection returns before any user object is created, so only this
                            // log line records it; no diagnostics entry is written.
                            return false;
                        }
                        break;
                }

                var user = new User(msg, userPriviledgeLevel);

                // TryAdd fails when the user ID is already connected. In that case the existing
                // entry and its level stay, and the call returns false without logging.
                if (_connectedUsers.TryAdd(msg.UserID, user))
                {

                    _logger.Info("Joining user '{0}' ({1}) from {2} to event '{3}' ({4}).",
                                    msg.UserName, msg.UserID, msg.ComputerName, _runningEvent.EventVM.TemplateName, msg.EventID);

                    _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry()
                    {
                        Message = string.Format("{0} has JOINED the event", msg.UserName),
                        Source = DiagnosticsLogEntry.EventNotificationSource.System,
                        TimeStamp = DateTime.UtcNow,
                        UserInfo = user,
                        EventNotificationLevel = EventModel.EventCommon.EventNotificationLevel.Informative.ToString()
                    });

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and added to diagnostics as critical, and the join returns
                // false.
                var errMsg = string.Format("Error joining user {0} ({1}) to event {2}", msg.UserID, msg.UserName, msg.EventID);
                _logger.Error(ex, errMsg);

                _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, errMsg, EventModel.EventCommon.EventNotificationLevel.Critical.ToString(), Participant.EventPriviledgeLevel.None));
            }

            return false;
        }

        public bool LeaveEvent(LeaveEventMessage msg)
        {
            try
            {
                Participant existingUser;

                // An unknown user ID returns false with nothing logged. TryRemove can still fail
                // if another thread removed the user after the lookup; when it succeeds, it
                // replaces existingUser with the entry it removed.
                if (_connectedUsers.TryGetValue(msg.UserID, out existingUser))
                {
                    if (_connectedUsers.TryRemove(msg.UserID, out existingUser))
                    {
                        _logger.Info("User '{0}' ({1}) has left the event '{2}' ({3}).",
                            msg.UserName, msg.UserID, _runningEvent.EventVM.TemplateName, msg.EventID);

                        // The diagnostics entry carries the removed Participant, while the message
                        // text uses the name from the leave message.
                        _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry()
                        {
                            Message = msg.UserName + " has LEFT the event",
                            Source = DiagnosticsLogEntry.EventNotificationSource.System,
                            TimeStamp = DateTime.UtcNow,
                            UserInfo = existingUser,
                            EventNotificationLevel = EventModel.EventCommon.EventNotificationLevel.Informative.ToString()
                        });

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                var errMsg = string.Format("Error removing user {0} ({1}) from event {2}", msg.UserID, msg.UserName, msg.EventID);
                _logger.Error(ex, errMsg);

                _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, errMsg, EventModel.EventCommon.EventNotificationLevel.Critical.ToString(), Participant.EventPriviledgeLevel.None));
            }

            return false;
        }


        public bool UpdateHeartbeat(string userID)
        {
            // Looks the user up by ID only. False means the ID is not connected, and nothing is
            // stamped.
            var u = GetUser(userID);

            if (u != null)
            {
                // Stored in UTC to match the UTC cut-off that the heartbeat check compares
                // against.
                u.LastHeartbeat = DateTime.UtcNow;
                return true;
            }

            return false;
        }
        #endregion

        #region private methods
        private void _userHeartbeatCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            // With the limit above, a check at 12:00:00 UTC gives a cut-off of 20:34:05 the
            // previous day, and users whose last heartbeat is at or before that time are removed.
            var timeToBoot = DateTime.UtcNow.AddSeconds(IDLE_LIMIT_BEFORE_BOOTED_IN_SECONDS);
            var userEnumerator = _connectedUsers.GetEnumerator();

            // Idle users are gathered first and removed afterwards, so LeaveEvent's removals
            // happen after the scan rather than during it.
            var idleUsers = new List<KeyValuePair<string, string>>();

            while (userEnumerator.MoveNext())
            {
                var curUser = userEnumerator.Current;
                if (curUser.Value.LastHeartbeat <= timeToBoot)
                {
                    idleUsers.Add(new KeyValuePair<string, string>(curUser.Key, curUser.Value.Username));
                }
            }

            foreach (var curIdleUser in idleUsers)
            {
                _logger.Trace("Idle user ({0}) found for event ({1}), removing them from the list of users.", curIdleUser.Value, _runningEvent.EventRef.EventID);
                // Each removal goes through LeaveEvent, so removed idle users get the same log and
                // diagnostics entries as users who leave on their own.
                LeaveEvent(new LeaveEventMessage(_runningEvent.EventRef.EventID, "SERVER", curIdleUser.Key, curIdleUser.Value));
            }
        }
        #endregion

        #region IDisposable
        public override void Dispose()
        {
            // Disabling stops new checks, though a check already running can still finish.
            _userHeartbeatCheck.Enabled = false;
            _userHeartbeatCheck.Elapsed -= _userHeartbeatCheck_Elapsed;
            base.Dispose();
        }
        #endregion
    }
}
