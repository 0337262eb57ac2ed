/*
 * Tracks the manual (button) and automatic triggers of one running event and decides when each may
 * fire. The constructor loads every manual trigger into a Button state, rebuilds the trigger log
 * from stored records, sorts buttons into named groups, and replays the log so each group knows
 * its last forced-order press. FireTrigger holds a lock while canFireTrigger checks the
 * end-of-event, multi-press, forced-order and write-access rules. _fireTrigger then logs the
 * press, starts the action sequences and stores a record. Each non start/stop auto trigger gets an
 * AutoTriggerMonitor that collects observations, polls its rules on a timer and calls back into
 * FireTrigger. GetXml and LoadXml save and restore names, visibility, action-set enabled states
 * and active auto triggers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel;
using static CALLAREL.EventModel.EventCommon;
using CALLAREL.EventModel.WCF;
using static CALLAREL.EventModel.WCF.Participant;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels.Events;

namespace CALLAREL.EventLogger.Managers
{
    /// <summary>
    /// Every member works on the single running event passed to the constructor, and uses the
    /// repository and client notifier passed with it.
    /// </summary>
    public class TriggerManager : BaseManager
    {
        public List<ManualTriggerItemViewModel> ManualTriggersRef { get; private set; }
        public List<AutoTriggerItemViewModel> AutoTriggersRef { get; private set; }
        /// <summary>
        /// Holds every trigger fired so far, in the order it was added: first the records loaded in
        /// the constructor, then each fire. passesMultiPressTest reads it, so any entry with a
        /// button's ID blocks another press of a button that is not multi-press.
        /// </summary>
        public List<TriggerRecord> TriggerLog { get; private set; }
        /// <summary>
        /// Maps each non-blank group name to its buttons, sorted by DisplayOrder. The lists hold
        /// the same Button objects as _currentButtonStates, so a change made through either one
        /// shows in both.
        /// </summary>
        ConcurrentDictionary<string, List<Button>> _currentButtonGrpStates;
        /// <summary>
        /// One monitor for each auto trigger except the start/stop triggers, which are fired
        /// directly.
        /// </summary>
        List<AutoTriggerMonitor> _autoTriggerMonitors;

        /// <summary>
        /// Makes FireTrigger run one call at a time across client requests and monitor timer
        /// threads, so a check and the log entry it depends on happen as one step.
        /// </summary>
        object _fireLock = new object();
        /// <summary>
        /// Keyed by manual trigger ID and filled once in the constructor with one Button per manual
        /// trigger. No entries are added later, so lookups by any ID in ManualTriggersRef succeed.
        /// </summary>
        ConcurrentDictionary<Guid, Button> _currentButtonStates;
        /// <summary>
        /// Set by the first FireEndEventAutoTrigger call, so every later call is refused.
        /// </summary>
        bool _autoTrigger_StopExecuted = false;

        public TriggerManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms)
            : base(rEvt, elRepo, eventClientComms)
        {
            ManualTriggersRef = _runningEvent.getItemsForCategory<ManualTriggerItemViewModel>(ElementCategoryViewModel.ElementCategory.ManualTriggers).ToList();
            AutoTriggersRef = _runningEvent.getItemsForCategory<AutoTriggerItemViewModel>(ElementCategoryViewModel.ElementCategory.AutoTriggers).ToList();
            _currentButtonStates = new ConcurrentDictionary<Guid, Button>();
            foreach (ManualTriggerItemViewModel btnVm in ManualTriggersRef)
            {
                _currentButtonStates.TryAdd(btnVm.ID, new Button(btnVm));
            }

            TriggerLog = new List<TriggerRecord>();
            // Rebuilds the in-memory log from stored records so that multi-press and forced-order
            // state survive a restart. A record whose ID matches a manual trigger becomes a
            // ButtonPressRecord. Every other record, including one that matches no trigger,
            // becomes an AutoTriggerRecord.
            foreach (event_trigger_record curTR in _eventRepository.GetTriggerRecords(_runningEvent.EventID))
            {
                TriggerRecord tr = null;
                if (ManualTriggersRef.Any(mt => mt.ID == curTR.trigger_id))
                    tr = new ButtonPressRecord { PressedByUserName = curTR.user_name };
                else
                    tr = new AutoTriggerRecord();
                tr.ID = curTR.trigger_id;
                // SpecifyKind only marks the stored value as UTC and does not shift it.
                // setupButtonGroupSequences later replays the log sorted by these timestamps.
                tr.Timestamp = DateTime.SpecifyKind(curTR.timestamp, DateTimeKind.Utc);

                TriggerLog.Add(tr);
            }

            // Must follow the two loops above: group setup reads _currentButtonStates and replays
            // TriggerLog.
            setupButtonGroupSequences();
            setupAutoTriggers();
        }

        #region Internal Methods
        /// <summary>
        /// Compares each button's current name with its name at construction and returns the ID and
        /// new name for each button that differs. A button renamed back to its first name drops
        /// out. ToList returns a snapshot instead of a live query.
        /// </summary>
        internal IEnumerable<KeyValuePair<Guid, string>> GetNameChanges()
        {
            IEnumerable<KeyValuePair<Guid, string>> retVal = _currentButtonStates.Values.Where(curBtn => curBtn.CurrentName != curBtn.OriginalName).Select(curBtn => new KeyValuePair<Guid, string>(curBtn.ButtonVM.ID, curBtn.CurrentName));
            return retVal.ToList();
        }

        /// <summary>
        /// A value set by EnableTrigger or DisableTrigger wins. Otherwise the state is worked out
        /// by canFireTrigger with ignoreWarnings, which logs nothing and skips the write-access
        /// check. For example, a button that is not multi-press and already appears in TriggerLog
        /// reports false. This runs without _fireLock, and its out values are thrown away.
        /// </summary>
        internal IEnumerable<KeyValuePair<Guid, bool>> GetCurrentStates()
        {
            var retVal = new List<KeyValuePair<Guid, bool>>();
            TriggerItemBaseViewModel tempTrigger = null;
            List<Tuple<Guid, bool>> tempTriggersWhichWouldChange;
            foreach (ManualTriggerItemViewModel curManualTrigger in ManualTriggersRef)
            {
                Button btn;
                bool isEnabled = _currentButtonStates.TryGetValue(curManualTrigger.ID, out btn) && btn.IsEnabledByAction.HasValue
                                     ? btn.IsEnabledByAction.Value
                                     : canFireTrigger(curManualTrigger.ID, null, out tempTrigger, out tempTriggersWhichWouldChange, ignoreWarnings: true);
                var entry = new KeyValuePair<Guid, bool>(curManualTrigger.ID, isEnabled);
                retVal.Add(entry);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the IsVisible flag for each manual trigger, in ManualTriggersRef order.
        /// </summary>
        internal IEnumerable<KeyValuePair<Guid, bool>> GetCurrentVisibility()
        {
            var retVal = new List<KeyValuePair<Guid, bool>>();
            Button btn;
            foreach (ManualTriggerItemViewModel curManualTrigger in ManualTriggersRef)
            {
                _currentButtonStates.TryGetValue(curManualTrigger.ID, out btn);
                retVal.Add(new KeyValuePair<Guid, bool>(curManualTrigger.ID, btn.IsVisible));
            }
            return retVal;
        }

        /// <summary>
        /// First throws if no start/stop trigger has EventStart as its first rule. When the trigger
        /// has actions, the thread blocks for 1200 ms before firing. The true argument makes its
        /// actions start through the blocking call in _fireTrigger.
        /// </summary>
        internal void FireStartEventAutoTrigger()
        {
            var startEventAT = AutoTriggersRef.First(at => at.IsStartStopTrigger && at.TriggerRules.First().RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.EventStart);
            if (startEventAT.TriggeredActions.Any())
                Task.Delay(1200).Wait();

            FireTrigger(new FireTriggerMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName) { TriggerID = startEventAT.ID }, true);
        }

        /// <summary>
        /// The flag is set before the fire is attempted, so later calls are refused even if this
        /// fire fails. PrepForEndOfEvent runs before the trigger fires.
        /// </summary>
        internal void FireEndEventAutoTrigger()
        {
            _logger.Trace("Event ID: {0} - {1}", _runningEvent.EventID, "Firing 'End Event' Auto Trigger");
            if (_autoTrigger_StopExecuted)
            {
                var msg = string.Format("Attempt made to stop event after event has already been stopped.  EventID: {0}", _runningEvent.EventRef.EventID);
                _logger.Warn(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, msg);
                return;
            }
            _autoTrigger_StopExecuted = true;
            var endEventAT = AutoTriggersRef.First(at => at.IsStartStopTrigger && at.TriggerRules.First().RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.EventStop);
            // While the event is ending, canFireTrigger still lets this trigger through, because
            // its auto branch exempts the EventStop trigger's ID.
            _runningEvent.ActionManagement.PrepForEndOfEvent();
            FireTrigger(new FireTriggerMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName) { TriggerID = endEventAT.ID }, true);
            _logger.Trace("Event ID: {0} - {1}", _runningEvent.EventID, "'End Event' Auto Trigger Completed");
        }

        /// <summary>
        /// Unknown IDs are ignored without logging. The method updates both Button.CurrentName and
        /// the view model's Name, so GetNameChanges and GetXml see the new name. Clients are then
        /// told of it.
        /// </summary>
        internal void RenameTrigger(Guid id, string replacementValue)
        {
            var mTrigger = ManualTriggersRef.FirstOrDefault(mt => mt.ID == id);
            if (mTrigger != null)
            {
                var msg = string.Format("Renaming manual trigger {0} ({1}) to: {2}", mTrigger.Name, mTrigger.ID, replacementValue);
                _logger.Info(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, msg);
                Button btn;
                _currentButtonStates.TryGetValue(mTrigger.ID, out btn);
                btn.CurrentName = replacementValue;
                mTrigger.Name = replacementValue;
                _eventClientComms.SendManualTriggerNameChanged(_runningEvent.EventID, id, replacementValue);
            }
        }

        /// <summary>
        /// IsEnabledByAction is read only by GetCurrentStates and GetXml; canFireTrigger does not
        /// consult it. The value lasts until a forced-order press in the button's group resets it
        /// to null through updateButtonSequences.
        /// </summary>
        internal void EnableTrigger(Guid id)
        {
            var mTrigger = ManualTriggersRef.FirstOrDefault(mt => mt.ID == id);
            if (mTrigger != null)
            {
                var msg = string.Format("Enabling manual trigger {0} ({1})", mTrigger.Name, mTrigger.ID);
                _logger.Info(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, msg);
                Button btn;
                _currentButtonStates.TryGetValue(mTrigger.ID, out btn);
                btn.IsEnabledByAction = true;
                _eventClientComms.SendManualTriggerActionEnabledChanged(_runningEvent.EventID, id, true);
            }
        }

        /// <summary>
        /// Mirrors EnableTrigger with false; the value is cleared in the same way by a forced-order
        /// press in the group.
        /// </summary>
        internal void DisableTrigger(Guid id)
        {
            var mTrigger = ManualTriggersRef.FirstOrDefault(mt => mt.ID == id);
            if (mTrigger != null)
            {
                var msg = string.Format("Disabling manual trigger {0} ({1})", mTrigger.Name, mTrigger.ID);
                _logger.Info(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, msg);
                Button btn;
                _currentButtonStates.TryGetValue(mTrigger.ID, out btn);
                btn.IsEnabledByAction = false;
                _eventClientComms.SendManualTriggerActionEnabledChanged(_runningEvent.EventID, id, false);
            }
        }

        /// <summary>
        /// IsVisible is only reported to clients and saved by GetXml; it has no effect on whether
        /// the trigger can fire.
        /// </summary>
        internal void ShowTrigger(Guid id)
        {
            var mTrigger = ManualTriggersRef.FirstOrDefault(mt => mt.ID == id);
            if (mTrigger != null)
            {
                var msg = string.Format("Showing manual trigger {0} ({1})", mTrigger.Name, mTrigger.ID);
                _logger.Info(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, msg);
                Button btn;
                _currentButtonStates.TryGetValue(mTrigger.ID, out btn);
                btn.IsVisible = true;
                _eventClientComms.SendManualTriggerVisibilityChanged(_runningEvent.EventID, id, true);
            }
        }

        /// <summary>
        /// Mirrors ShowTrigger with false.
        /// </summary>
        internal void HideTrigger(Guid id)
        {
            var mTrigger = ManualTriggersRef.FirstOrDefault(mt => mt.ID == id);
            if (mTrigger != null)
            {
                var msg = string.Format("Hiding manual trigger {0} ({1})", mTrigger.Name, mTrigger.ID);
                _logger.Info(msg);
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, msg);
                Button btn;
                _currentButtonStates.TryGetValue(mTrigger.ID, out btn);
                btn.IsVisible = false;
                _eventClientComms.SendManualTriggerVisibilityChanged(_runningEvent.EventID, id, false);
            }
        }

        /// <summary>
        /// Returns false when the checks refuse the trigger or any step throws, and true otherwise.
        /// The whole sequence runs under _fireLock. For example, when two presses of a button that
        /// is not multi-press arrive together, the first adds its TriggerLog entry before the
        /// second is checked, so the second is refused.
        /// </summary>
        internal bool FireTrigger(FireTriggerMessage msg, bool isStartEndAutoTrigger = false)
        {
            lock (_fireLock)
            {
                try
                {
                    TriggerItemBaseViewModel triggerVMToFire = null;
                    List<Tuple<Guid, bool>> triggersWhichWouldChange;
                    if (!canFireTrigger(msg.TriggerID, msg.UserID, out triggerVMToFire, out triggersWhichWouldChange))
                        return false;

                    if (triggerVMToFire == null)
                    {
                        var errorMsg = String.Format("Fire Trigger called but no matching trigger found!  EventID: {0}   TriggerID: {1}",
                                                     _runningEvent.EventRef.EventID, msg.TriggerID);
                        _logger.Error(errorMsg);
                        _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, errorMsg, EventNotificationLevel.Critical.ToString()));
                        return false;
                    }

                    // Firing happens before clients get the enable changes and the press notice,
                    // so they are told only about a fire that has already completed.
                    _fireTrigger(msg, triggerVMToFire, isStartEndAutoTrigger);

                    if (triggersWhichWouldChange.Count() > 0)
                    {
                        // Tuple compares by value, so the repeated (id, false) pairs added by the
                        // multi-press and group tests for the same button collapse into one. A
                        // pair with true and one with false for the same ID both remain.
                        triggersWhichWouldChange = triggersWhichWouldChange.Distinct().ToList();
                        _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, String.Format("Enabling/Disabling ({0}) buttons in group as a result of this trigger being fired (forced order, multi-press, etc).", triggersWhichWouldChange.Count()), EventNotificationLevel.Informative.ToString()));
                        _eventClientComms.SendManualTriggersIsEnabledChanged(msg.EventID, triggersWhichWouldChange);
                    }

                    // Only manual presses are announced to clients; auto triggers send no press
                    // notice.
                    if (triggerVMToFire is ManualTriggerItemViewModel)
                    {
                        _eventClientComms.SendManualTriggerPressed(msg.EventID, triggerVMToFire.ID, triggerVMToFire.Name, msg.Timestamp, msg.UserName, msg.ComputerName);
                    }
                }
                catch (Exception ex)
                {
                    // Any step can throw, including starting actions or writing to the repository.
                    // Steps completed before the exception, such as the TriggerLog entry, stay in
                    // place.
                    var msgError = String.Format("Error firing trigger!  EventID: {0}   TriggerID: {1}",
                                                 _runningEvent.EventRef.EventID, msg.TriggerID);
                    _logger.Error(ex, msgError);
                    _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, msgError, EventNotificationLevel.Critical.ToString()));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The order is: append to TriggerLog, update forced-order group state, write the
        /// diagnostics entry, start the linked action sequences, then store the record that the
        /// constructor reloads after a restart.
        /// </summary>
        void _fireTrigger(FireTriggerMessage msg, TriggerItemBaseViewModel trigger, bool isStartEndAutoTrigger = false)
        {
            var actionSequenceIDsToStart = trigger.TriggeredActions.Select(ta => ta.Item).ToList();
            #region Log it!
            updateTriggerLog(msg, trigger, actionSequenceIDsToStart);
            // Auto triggers get an "Auto" prefix, giving "AutoTrigger fired: <name>"; manual
            // triggers log "Trigger fired: <name>".
            var log = new DiagnosticsLogEntry(msg, string.Format("{0}Trigger fired: {1}", trigger is AutoTriggerItemViewModel ? "Auto" : "", trigger.Name), EventNotificationLevel.Verbose.ToString());
            if (trigger is ManualTriggerItemViewModel)
            {
                // Uses the default resetEnabledByActions of true, so a forced-order press clears
                // the action-set enabled state of every button in its group.
                updateButtonSequences(trigger as ManualTriggerItemViewModel);
                log.Source = DiagnosticsLogEntry.EventNotificationSource.TouchInterface;
            }
            _runningEvent.AddToDiagnosticsLog(log);
            #endregion

            // Start and end triggers use StartActionSequencesAndBlock; every other trigger uses
            // StartActionSequencesAsync.
            if (!isStartEndAutoTrigger)
                _runningEvent.ActionManagement.StartActionSequencesAsync(actionSequenceIDsToStart, msg.TriggerID);
            else
                _runningEvent.ActionManagement.StartActionSequencesAndBlock(actionSequenceIDsToStart, msg.TriggerID);

            _eventRepository.AddTriggerRecord(msg.EventID, msg.TriggerID, msg.Timestamp, msg.UserName);

            _logger.Trace("Trigger fire completed by manager.  EventID: {0}   TriggerID: {1}", _runningEvent.EventRef.EventID, msg.TriggerID);
        }

        /// <summary>
        /// Looks the trigger up by ID and returns false when none matches. A manual trigger is
        /// refused while the event is ending, then must pass the multi-press test, then the group
        /// test, and finally a write-access check. An auto trigger is refused while ending, except
        /// the EventStop trigger. The list of enable changes is filled as a side output even when
        /// the result is false.
        /// </summary>
        bool canFireTrigger(Guid triggerID, string userID, out TriggerItemBaseViewModel trigger, out List<Tuple<Guid, bool>> triggersWhichWouldChange, bool ignoreWarnings = false)
        {
            triggersWhichWouldChange = new List<Tuple<Guid, bool>>();

            trigger = GetTriggerByID(triggerID);
            if (trigger == null)
            {
                _logger.Trace("Unable to determine if trigger can execute as no matching trigger found with ID {0}", triggerID);
                return false;   // nothing to do...
            }

            // Manual Trigger processing
            var mTrigger = trigger as ManualTriggerItemViewModel;
            if (mTrigger != null)
            {
                if (_runningEvent.IsEnding)
                {
                    var msg = string.Format("Attempt made to press manual trigger after event has been stopped.  EventID: {0}  TriggerID: {1}", _runningEvent.EventRef.EventID, triggerID);
                    _logger.Warn(msg);
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, msg);
                    return false; // Can't press buttons after the event ends
                }

                // If MultiPress is false and the button has already been pressed, don't allow it to be pressed again.
                if (!passesMultiPressTest(mTrigger, ref triggersWhichWouldChange))
                {
                    if (!ignoreWarnings)
                    {
                        var msg = string.Format("Attempt made to press manual trigger multiple times when IsMultiPress is set to false.  EventID: {0}  TriggerID: {1}", _runningEvent.EventRef.EventID, triggerID);
                        _logger.Warn(msg);
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, msg);
                    }
                    return false;
                }

                if (!passesButtonGroupClickTest(mTrigger, ref triggersWhichWouldChange))
                {
                    if (!ignoreWarnings)
                    {
                        var msg = string.Format("Attempt made to press manual trigger out of order.  EventID: {0}  TriggerID: {1}", _runningEvent.EventRef.EventID, triggerID);
                        _logger.Warn(msg);
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, msg);
                    }
                    return false;
                }

                // The write-access check is skipped when ignoreWarnings is set or the caller is
                // the logger's own UserID, which auto triggers and the start/end triggers use.
                // Because it runs after the group test, enable changes may already have been added
                // when it refuses.
                if (!ignoreWarnings && userID != EventLogger.UserID)
                {
                // Only let users with write access press the button
                Participant pUser = _runningEvent.UserManagement.GetUser(userID, null);
                // An unknown user is refused, and so is a known user without CanWrite.
                return pUser != null && pUser.CanWrite;
                }
            }

            else // Auto Trigger processing
            {
                if (_runningEvent.IsEnding)
                {
                    // First throws if no EventStop start/stop trigger exists; in that case
                    // FireTrigger catches the exception and returns false.
                    var endEventAT = AutoTriggersRef.First(at => at.IsStartStopTrigger && at.TriggerRules.First().RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.EventStop);
                    if (trigger.ID != endEventAT.ID) // end event auto trigger can occur
                    {
                        var msg = string.Format("Attempt made to execute an auto trigger after event has been stopped.  EventID: {0}  TriggerID: {1}", _runningEvent.EventRef.EventID, triggerID);
                        _logger.Warn(msg);
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, msg);
                        return false; // Can't press buttons after the event ends
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Multi-press buttons always pass and add nothing. Any other button passes only if
        /// TriggerLog has no entry with its ID. Passing adds (id, false), so clients disable the
        /// button once this press goes through.
        /// </summary>
        bool passesMultiPressTest(ManualTriggerItemViewModel mTrigger, ref List<Tuple<Guid, bool>> triggersWhichWouldChange)
        {
            if (!mTrigger.IsMultiPress)
            {
                if (TriggerLog.Any(bp => bp.ID == mTrigger.ID))
                    return false;
                else
                    triggersWhichWouldChange.Add(new Tuple<Guid, bool>(mTrigger.ID, false));
            }
            return true;
        }

        /// <summary>
        /// A blank group name, a group not in the map, or a single-button group passes. A button
        /// without IsForcedOrder passes with no changes. For example, with group [A, B, C] all in
        /// forced order and A pressed last: iBegin is 1, so B is expected. Pressing C adds (C,
        /// false) and fails. Pressing B adds (B, false), then finds C from index 2 and adds (C,
        /// true).
        /// </summary>
        bool passesButtonGroupClickTest(ManualTriggerItemViewModel mTrigger, ref List<Tuple<Guid, bool>> triggersWhichWouldChange)
        {
            if (!string.IsNullOrWhiteSpace(mTrigger.ButtonGroupName))
            {
                List<Button> btnGrp = null;
                _currentButtonGrpStates.TryGetValue(mTrigger.ButtonGroupName, out btnGrp);
                if (btnGrp == null || btnGrp.Count() == 1)
                    return true;

                if (mTrigger.IsForcedOrder)
                {
                    var helpOrder = btnGrp.Count();
                    var lastBtnClicked = btnGrp.FirstOrDefault(b => b.LastForcedOrderClicked);
                    var iBegin = lastBtnClicked == null ? 0 : btnGrp.IndexOf(lastBtnClicked) + 1;
                    // When no forced-order button is found, the result is Guid.Empty rather than
                    // null, so the ID comparison below refuses the press.
                    Guid? btnToClick = getNextButtonInGroupToEnable(iBegin, btnGrp);

                    if (btnToClick == null)
                        return false;

                    if (mTrigger.ID != btnToClick.Value)
                    {
                        triggersWhichWouldChange.Add(new Tuple<Guid, bool>(mTrigger.ID, false));
                        return false;
                    }
                    else
                    {
                        if (helpOrder == 1)
                        {
                            if (!mTrigger.IsRepeatingSequence) 
                                triggersWhichWouldChange.Add(new Tuple<Guid, bool>(mTrigger.ID, false));
                        }
                        else
                        {
                            triggersWhichWouldChange.Add(new Tuple<Guid, bool>(mTrigger.ID, false));
                        }
                    }

                    // Finds the expected button's position so the search for the button to enable
                    // starts just after it.
                    iBegin = btnGrp.IndexOf(btnGrp.First(b => b.ButtonVM.ID == btnToClick.Value));
                    Guid? nextBtnToClick = getNextButtonInGroupToEnable(iBegin + 1, btnGrp);
                    // Guid.Empty means no following button was found, so nothing is enabled.
                    if (nextBtnToClick != null && nextBtnToClick != Guid.Empty)
                        triggersWhichWouldChange.Add(new Tuple<Guid, bool>(nextBtnToClick.Value, true));
                }
            }
            return true;
        }

        /// <summary>
        /// The first pass wraps startIndex modulo the group size and takes the first forced-order
        /// button at or after it. If none is found, or startIndex is past the end, a second pass
        /// looks only at repeating buttons (forced order, multi-press and repeating sequence). For
        /// example, with group [A, B, C] where only B and C repeat and startIndex is 3: startIndex
        /// becomes 3 - (3 - 2) = 2, and 2 % 2 = 0, so B is returned. The cycle therefore goes back
        /// to B, not A.
        /// </summary>
        Guid? getNextButtonInGroupToEnable(int startIndex, List<Button> btnGrp, bool subsequentRun = false)
        {
            if (startIndex >= btnGrp.Count())
            {
                subsequentRun = true;   // the Repeating Sequences should be kicking in (all the way back to the start...)
            }
            IEnumerable<Button> possNextBtnsInGrp;
            if (subsequentRun)
            {
                possNextBtnsInGrp = btnGrp.Where(curBtn => curBtn.ButtonVM.IsForcedOrder && curBtn.ButtonVM.IsMultiPress && curBtn.ButtonVM.IsRepeatingSequence);
                var totalRepeaterBtns = possNextBtnsInGrp.Count();
                startIndex -= btnGrp.Count() - totalRepeaterBtns;
                if (totalRepeaterBtns != 0)
                    startIndex %= totalRepeaterBtns;
                possNextBtnsInGrp = possNextBtnsInGrp.Skip(startIndex);
            }
            else
            {
                startIndex %= btnGrp.Count();
                possNextBtnsInGrp = btnGrp.Skip(startIndex)
                    .Where(curBtn => curBtn.ButtonVM.IsForcedOrder);
            }

            Guid? retVal = possNextBtnsInGrp.Select(curBtn => curBtn.ButtonVM.ID).FirstOrDefault();
            // The retry receives startIndex after it has been wrapped by the first pass, not the
            // caller's value.
            if ((retVal == null || retVal == Guid.Empty) && !subsequentRun)
                retVal = getNextButtonInGroupToEnable(startIndex, btnGrp, true);
            return retVal;
        }

        /// <summary>
        /// This runs on the monitor's timer thread. The logger's own user ID is sent, as for the
        /// start and end triggers; the diagnostics log stores it as a Guid.
        /// </summary>
        void onAutoTriggerActivated(object sender, EventArgs e)
        {
            var at = sender as AutoTriggerMonitor;
            var msg = new FireTriggerMessage();
            msg.EventID = _runningEvent.EventRef.EventID;
            msg.Timestamp = DateTime.UtcNow;
            msg.TriggerID = at.AutoTriggerRef.ID;
            msg.UserID = EventLogger.UserID;
            msg.ComputerName = "LOCALHOST";
            msg.UserName = "EventLogger";
            // The monitor set IsActive before raising this call, so even when FireTrigger refuses
            // the trigger, the monitor does not raise it again until its rules evaluate false.
            FireTrigger(msg);
        }

        /// <summary>
        /// Builds a ButtonPressRecord with the user name for a manual trigger and an
        /// AutoTriggerRecord otherwise, both stamped with the message timestamp.
        /// </summary>
        void updateTriggerLog(FireTriggerMessage msg, TriggerItemBaseViewModel trigger, List<Guid> actionSeqIDs)
        {
            if (trigger == null)
                return;
            TriggerRecord tr;
            var mTrigger = trigger as ManualTriggerItemViewModel;
            if (mTrigger != null)
                tr = new ButtonPressRecord() { ID = mTrigger.ID, PressedByUserName = msg.UserName, Timestamp = msg.Timestamp };
            else
            {
                var atTrigger = trigger as AutoTriggerItemViewModel;
                tr = new AutoTriggerRecord() { ID = atTrigger.ID, Timestamp = msg.Timestamp };
            }
            TriggerLog.Add(tr);
        }

        /// <summary>
        /// Acts only on forced-order buttons in a non-blank group. It leaves the clicked button as
        /// the only one marked LastForcedOrderClicked, which passesButtonGroupClickTest uses to
        /// find the next expected button. Live presses also clear every IsEnabledByAction in the
        /// group; the constructor's replay passes false.
        /// </summary>
        void updateButtonSequences(ManualTriggerItemViewModel clickedManualTrigger, bool resetEnabledByActions = true)
        {
            if (clickedManualTrigger == null)
                return;
            if (!string.IsNullOrWhiteSpace(clickedManualTrigger.ButtonGroupName) && clickedManualTrigger.IsForcedOrder)
            {
                List<Button> btnGrp = null;
                _currentButtonGrpStates.TryGetValue(clickedManualTrigger.ButtonGroupName, out btnGrp);
                // Every non-blank group name of a manual trigger was registered in
                // setupButtonGroupSequences, so this lookup finds the list.
                btnGrp.ForEach(b => b.LastForcedOrderClicked = false);
                btnGrp.First(b => b.ButtonVM.ID == clickedManualTrigger.ID).LastForcedOrderClicked = true;
                if (resetEnabledByActions)
                {
                    btnGrp.ForEach(b => b.IsEnabledByAction = null);
                }
            }
        }

        /// <summary>
        /// Auto triggers are searched first, so an ID present in both lists resolves to the auto
        /// trigger. Returns null if neither list has the ID.
        /// </summary>
        public TriggerItemBaseViewModel GetTriggerByID(Guid triggerID)
        {
            TriggerItemBaseViewModel retVal = AutoTriggersRef.FirstOrDefault(t => t.ID == triggerID);
            if (retVal == null)
                retVal = ManualTriggersRef.FirstOrDefault(t => t.ID == triggerID);

            return retVal;
        }

        /// <summary>
        /// The DisplayOrder sort fixes the positions that forced-order sequencing counts through.
        /// Manual log entries are then replayed oldest first, so each group ends with its most
        /// recent forced-order press marked. For example, if B was logged before A, A is marked.
        /// </summary>
        void setupButtonGroupSequences()
        {
            _currentButtonGrpStates = new ConcurrentDictionary<string, List<Button>>();
            var allBtns = _currentButtonStates.Values.Where(mt => !string.IsNullOrWhiteSpace(mt.ButtonVM.ButtonGroupName)).OrderBy(mt => mt.ButtonVM.DisplayOrder).ToList();
            var allBtnGrps = allBtns.Select(b => b.ButtonVM.ButtonGroupName).Distinct().ToList();
            foreach (string curBtnGrp in allBtnGrps)
            {
                List<Button> curGrp = new List<Button>();
                // The list is registered before it is filled; the dictionary holds the same
                // reference, so the AddRange below is visible through it.
                _currentButtonGrpStates.TryAdd(curBtnGrp, curGrp);
                var btns = allBtns.Where(curBtn => curBtn.ButtonVM.ButtonGroupName == curBtnGrp).ToList();
                curGrp.AddRange(btns);
            }

            foreach (TriggerRecord curTL in TriggerLog.Where(tl => ManualTriggersRef.Any(mtr => mtr.ID == tl.ID)).OrderBy(tl => tl.Timestamp))
            {
                updateButtonSequences(ManualTriggersRef.First(mtr => mtr.ID == curTL.ID), false);
            }
        }

        /// <summary>
        /// Start/stop triggers get no monitor. Each monitor starts its timer in its own
        /// constructor. The sensor IDs each monitor needs are registered with the feed, and the
        /// single observation handler is attached after the loop.
        /// </summary>
        void setupAutoTriggers()
        {
            _autoTriggerMonitors = new List<AutoTriggerMonitor>();
            foreach (AutoTriggerItemViewModel curAT in AutoTriggersRef)
            {
                if (curAT.IsStartStopTrigger) // don't need to worry about polling for the start and stop triggers...
                    continue;

                var atMonitor = new AutoTriggerMonitor(curAT);
                atMonitor.OnTriggered += onAutoTriggerActivated;
                _autoTriggerMonitors.Add(atMonitor);

                _runningEvent.SensorFeed.RegisterForDataFeeds(atMonitor.SensorsForThisTrigger.Select(curSensorID => SourceIdFactory.Unknown(curSensorID, "")).ToArray());
            }
            _runningEvent.SensorFeed.SensorObservationMade += OnIncomingSensorData;
        }

        /// <summary>
        /// Passes the observation to every monitor whose sensor set contains the source ID. ToList
        /// takes a snapshot before the loop. This runs on whatever thread the feed raises its event
        /// on.
        /// </summary>
        void OnIncomingSensorData(object sender, Observation obs)
        {
            var curATs = _autoTriggerMonitors.Where(curAT => curAT.SensorsForThisTrigger.Contains(obs.Source.Id));
            foreach (var cur in curATs.ToList())
            {
                cur.HandleNewSensorData(obs);
            }
        }

        /// <summary>
        /// Public entry point for meta item observations; nothing here subscribes it. It forwards
        /// the observation to the monitors whose meta item set contains the source ID.
        /// </summary>
        public void OnIncomingMetaItemData(Observation obs)
        {
            var curATs = _autoTriggerMonitors.Where(curAT => curAT.MetaItemsForThisTrigger.Contains(obs.Source.Id));
            foreach (var cur in curATs.ToList())
            {
                cur.HandleNewMetaItemData(obs);
            }
        }

        #endregion

        /// <summary>
        /// The hidden-by-action attribute holds IsVisible, and LoadXml reads it back into
        /// IsVisible, so the pair round-trips. enabled-by-action is empty when no action has set
        /// the state. ActiveAutoTriggers lists only the monitors that are currently IsActive.
        /// </summary>
        public override XElement GetXml()
        {
            return new XElement("Triggers",
                new XElement("TriggerNames", ManualTriggersRef.Select(curMT => new XElement("ManualTrigger",
                    new XAttribute("id", curMT.ID),
                    new XAttribute("name", curMT.Name),
                    new XAttribute("hidden-by-action", _currentButtonStates[curMT.ID].IsVisible),
                    new XAttribute("enabled-by-action", _currentButtonStates[curMT.ID].IsEnabledByAction.HasValue ? _currentButtonStates[curMT.ID].IsEnabledByAction.Value.ToString() : ""))).ToList()),
                new XElement("ActiveAutoTriggers", _autoTriggerMonitors.Where(curAT => curAT.IsActive).Select(curAT => new XElement("AutoTrigger", new XAttribute("id", curAT.AutoTriggerRef.ID))).ToList()));
        }

        /// <summary>
        /// Searches below the given element for a Triggers element and does nothing if none exists.
        /// A restored name is written to both the view model and the Button, without notifying
        /// clients. An unparsable visibility value becomes true, and an empty or unparsable enabled
        /// value becomes null. Guid.Parse throws on a malformed id, and First throws on an id that
        /// matches no trigger or monitor.
        /// </summary>
        public override void LoadXml(XElement xml)
        {
            xml = xml.Descendants("Triggers").FirstOrDefault();
            bool isVisible = true;
            bool isEnabled = true;
            if (xml != null)
            {
                Button btn;
                var triggerNames = xml.Descendants("TriggerNames").FirstOrDefault();
                if (triggerNames != null)
                {
                    foreach (XElement curMT in triggerNames.Descendants("ManualTrigger"))
                    {
                        Guid curMTID = Guid.Parse(curMT.Attribute("id").Value);
                        ManualTriggersRef.First(mt => mt.ID == curMTID).Name = curMT.Attribute("name").Value;
                        if (_currentButtonStates.TryGetValue(curMTID, out btn))
                        {
                            btn.CurrentName = curMT.Attribute("name").Value;
                            btn.IsVisible = bool.TryParse(curMT.Attribute("hidden-by-action").Value, out isVisible) ? isVisible : true;
                            btn.IsEnabledByAction = bool.TryParse(curMT.Attribute("enabled-by-action").Value, out isEnabled) ? isEnabled : (bool?)null;
                        }
                    }
                }
            }

            if (xml != null)
            {
                var activeAutoTriggers = xml.Descendants("ActiveAutoTriggers").FirstOrDefault();
                if (activeAutoTriggers != null)
                {
                    foreach (XElement curAT in activeAutoTriggers.Descendants("AutoTrigger"))
                    {
                        Guid curATID = Guid.Parse(curAT.Attribute("id").Value);
                        // Marks each saved active auto trigger as active, so it is not raised
                        // again until its rules evaluate false.
                        _autoTriggerMonitors.First(atm => atm.AutoTriggerRef.ID == curATID).OverrideIsActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches from the sensor feed, unhooks each monitor and stops its timer, then disposes
        /// the base. Because this method hides the base Dispose rather than overriding it, a call
        /// through a BaseManager reference runs only base.Dispose.
        /// </summary>
        public new void Dispose()
        {
            _runningEvent.SensorFeed.SensorObservationMade -= OnIncomingSensorData;
            foreach (AutoTriggerMonitor curMonitor in _autoTriggerMonitors)
            {
                curMonitor.OnTriggered -= onAutoTriggerActivated;
                curMonitor.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// Runtime state for one manual trigger, kept apart from its view model: the starting and
        /// current names, the last forced-order press marker, visibility, and the action-set
        /// enabled value.
        /// </summary>
        class Button
        {
            public ManualTriggerItemViewModel ButtonVM { get; private set; }
            public string CurrentName { get; set; }
            public string OriginalName { get; private set; }
            public bool LastForcedOrderClicked { get; set; }

            public Button(ManualTriggerItemViewModel btnVM)
            {
                ButtonVM = btnVM;
                CurrentName = ButtonVM.Name;
                OriginalName = ButtonVM.Name;
                LastForcedOrderClicked = false;
            }
            public bool IsVisible { get; set; } = true;
            public bool? IsEnabledByAction { get; set; } = null; // null indicates that the trigger hasn't previously been set by an action...
        }

        #region AutoTriggerMonitor
        // This class monitors a particular auto trigger
        class AutoTriggerMonitor : IDisposable
        {
            public AutoTriggerItemViewModel AutoTriggerRef { get; set; }
            /// <summary>
            /// Data field IDs from sensor rules at any depth of nested rule groups; the set removes
            /// duplicates.
            /// </summary>
            public HashSet<Guid> SensorsForThisTrigger { get; private set; }
            public HashSet<Guid> MetaItemsForThisTrigger { get; private set; }
            /// <summary>
            /// Set when OnTriggered is raised and cleared when an evaluation returns false, so the
            /// monitor raises once per rise. For example, if the rules are true on ticks 1 to 3,
            /// false on tick 4 and true on tick 5, it raises on ticks 1 and 5.
            /// </summary>
            public bool IsActive { get; private set; }
            List<AutoTriggerItemViewModel.TriggerRule> _sensorRules;
            List<AutoTriggerItemViewModel.TriggerRuleMetaItem> _metaItemRules;

            /// <summary>
            /// A public delegate field, not an event; TriggerManager attaches and detaches its
            /// handler with += and -=.
            /// </summary>
            public EventHandler<EventArgs> OnTriggered;

            System.Timers.Timer _pollingTimer = new System.Timers.Timer();
            /// <summary>
            /// Keeps rule value updates from observation threads and timer evaluations from running
            /// at the same time.
            /// </summary>
            object _evalLock = new object();

            // CTOR
            public AutoTriggerMonitor(AutoTriggerItemViewModel vm)
            {
                AutoTriggerRef = vm;
                
                // Elapsed fires on a thread-pool thread every 1000 ms and keeps repeating until
                // Dispose. The timer is started only after both rule lists are built.
                _pollingTimer = new System.Timers.Timer(1000);
                _pollingTimer.Elapsed += _pollingTimer_Elapsed;

                // Sensors
                SensorsForThisTrigger = new HashSet<Guid>();
                _sensorRules = FindSensorsDefinedInAT(AutoTriggerRef.TriggerRules);
                SensorsForThisTrigger.UnionWith(_sensorRules.Cast<AutoTriggerItemViewModel.TriggerRuleSensor>().Select(curAT => curAT.DataFieldID).Distinct().ToList());

                // Meta Items
                MetaItemsForThisTrigger = new HashSet<Guid>();
                _metaItemRules = FindMetaItemsDefinedInAT(AutoTriggerRef.TriggerRules);
                MetaItemsForThisTrigger.UnionWith(_metaItemRules.Select(curAT => curAT.MetaItemID).Distinct().ToList());
                
                _pollingTimer.Start();
            }

            /// <summary>
            /// Only stores the new value in each matching sensor rule; the rules are checked on the
            /// next timer tick, not here.
            /// </summary>
            public void HandleNewSensorData(Observation obs)
            {
                lock (_evalLock)
                {
                    var relevantRules = _sensorRules.Cast<AutoTriggerItemViewModel.TriggerRuleSensor>().Where(curSR => curSR.DataFieldID == obs.Source.Id).ToList();
                    foreach (var curRule in relevantRules)
                    {
                        curRule.UpdateSensorValue(obs);
                    }
                }
            }
            
            /// <summary>
            /// Same as HandleNewSensorData, for meta item rules whose MetaItemID matches the source
            /// ID.
            /// </summary>
            public void HandleNewMetaItemData(Observation obs)
            {
                lock (_evalLock)
                {
                    var relevantRules = _metaItemRules.Where(curSR => curSR.MetaItemID == obs.Source.Id).Cast<AutoTriggerItemViewModel.TriggerRuleMetaItem>().ToList();
                    foreach (var curRule in relevantRules)
                    {
                        curRule.UpdateMetaItemValue(obs);
                    }
                }
            }


            /// <summary>
            /// Collects SensorValue rules at this level, then recurses into each RuleGroup. For
            /// example, [S1, Group[S2, Group[S3]]] yields S1, S2, S3.
            /// </summary>
            List<AutoTriggerItemViewModel.TriggerRule> FindSensorsDefinedInAT(List<AutoTriggerItemViewModel.TriggerRule> rules)
            {
                var retVal = rules.Where(curTR => curTR.RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.SensorValue).ToList();
                var topLevelGroups = rules.Where(curTR => curTR.RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.RuleGroup);
                foreach (var curGroup in topLevelGroups.Cast<AutoTriggerItemViewModel.TriggerRuleGroup>())
                {
                    var curGrpRules = FindSensorsDefinedInAT(curGroup.RulesInGroup);
                    if (curGrpRules.Any())
                        retVal.AddRange(curGrpRules);
                }

                return retVal;
            }
            
            List<AutoTriggerItemViewModel.TriggerRuleMetaItem> FindMetaItemsDefinedInAT(List<AutoTriggerItemViewModel.TriggerRule> rules)
            {
                var retVal = rules.Where(curTR => curTR.RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.MetaItem).ToList();
                var topLevelGroups = rules.Where(curTR => curTR.RuleType == AutoTriggerItemViewModel.TriggerRule.RuleTypes.RuleGroup);
                foreach (var curGroup in topLevelGroups.Cast<AutoTriggerItemViewModel.TriggerRuleGroup>())
                {
                    var curGrpRules = FindMetaItemsDefinedInAT(curGroup.RulesInGroup);
                    if (curGrpRules.Any())
                        retVal.AddRange(curGrpRules);
                }

                // Keeps only rules that are actually TriggerRuleMetaItem instances, so the Cast
                // below cannot fail.
                var retValList = retVal.Where(r => r is AutoTriggerItemViewModel.TriggerRuleMetaItem).ToList();
                return retValList.Cast<AutoTriggerItemViewModel.TriggerRuleMetaItem>().ToList();
            }

            void _pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                bool trigger = EvaluateAutoTriggerAgainstRules();
                if (trigger)
                    fireOnTriggered();
            }

            /// <summary>
            /// Only the first top-level rule is evaluated, against the current UTC time, under
            /// _evalLock. A false result clears IsActive so the next true result can raise again.
            /// </summary>
            bool EvaluateAutoTriggerAgainstRules()
            {
                lock (_evalLock)
                {
                    var retVal = AutoTriggerRef.TriggerRules.First().Evaluate(DateTime.UtcNow);
                    if (!retVal)
                        IsActive = false;
                    return retVal;
                }
            }

            /// <summary>
            /// Runs only when a handler is attached and the monitor is not already active. IsActive
            /// is set before the handler runs, outside _evalLock.
            /// </summary>
            void fireOnTriggered()
            {
                if (OnTriggered != null && !IsActive)
                {
                    IsActive = true;
                    OnTriggered(this, new EventArgs());
                }
            }

            /// <summary>
            /// Lets LoadXml mark restored triggers as active, which stops them from firing again
            /// right after a restore.
            /// </summary>
            internal void OverrideIsActive(bool enabled)
            {
                IsActive = enabled;
            }

            #region IDisposable
            /// <summary>
            /// Stops the timer first, then detaches the handler and releases the timer.
            /// </summary>
            public void Dispose()
            {
                _pollingTimer.Stop();
                _pollingTimer.Elapsed -= _pollingTimer_Elapsed;
                _pollingTimer.Dispose();
            }
            #endregion //IDisposable
        }

        #endregion
    }
}
