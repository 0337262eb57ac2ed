/*
 * Trigger code hands in sequence IDs, which findSequences resolves against the event's action
 * items. Each found sequence then goes to runSequenceAsync, either on the thread pool or inline
 * for the blocking variant. runSequenceAsync gates repeated runs of one sequence through a per-ID
 * semaphore, walks its actions and passes each non-delay action to runActionAsync, which calls the
 * matching manager on _runningEvent. The shared _cancellation source is read once per start call,
 * so a later PrepForEndOfEvent or Dispose cancels every run that began before it.
 * genMetaItemMessage builds the value for the three meta item actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using static CALLAREL.EventModel.EventCommon;
using ActionType = CALLAREL.TemplateManagerModel.ViewModels.Events.ActionItemViewModel.ActionVM.AutomationActionType;

namespace CALLAREL.EventLogger.Managers
{
    /// <summary>
    /// Runs the event's action sequences when triggers fire. The actions of a sequence run one
    /// after another in execution order, each handed to the manager that owns its targets. A
    /// sequence in Single mode ignores starts while it runs, SingleQueued runs them one after
    /// another, and Multiple runs every start at once. Sequences interrupted by a service restart
    /// are not resumed, so there is no state to save.
    /// </summary>
    public class ActionSequenceManager : BaseManager
    {
        /// <summary>
        /// One static client serves every manager instance; it is used only for webhook GET
        /// requests.
        /// </summary>
        private static readonly HttpClient _webhookClient = new HttpClient();

        private readonly List<ActionItemViewModel> _sequencesRef;
        /// <summary>
        /// Holds one semaphore of count 1 per sequence ID, created the first time a non-Multiple
        /// run of that sequence starts; entries are never removed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _sequenceLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();
        /// <summary>
        /// This is not readonly because PrepForEndOfEvent swaps in a new source; runs keep the
        /// token they were given at start.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// It is volatile so that runs on thread-pool threads see the flag set by Dispose before
        /// their next action.
        /// </summary>
        private volatile bool _isDisposed;

        public ActionSequenceManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms)
            : base(rEvt, elRepo, eventClientComms)
        {
            // The sequences are copied into a list once, at construction; every later ID lookup
            // searches this copy.
            _sequencesRef = _runningEvent.getItemsForCategory<ActionItemViewModel>(ElementCategoryViewModel.ElementCategory.Actions).ToList();
        }

        /// <summary>
        /// Stops the sequences still running (their delays end at once), so that only the end
        /// trigger's own sequences act while the event ends.
        /// </summary>
        internal void PrepForEndOfEvent()
        {
            // The old source is kept so it can still be cancelled after the field already points
            // at a fresh one.
            var running = _cancellation;
            _cancellation = new CancellationTokenSource();
            // Cancelling last means that any start reading _cancellation from this point on gets
            // the new, live token.
            running.Cancel();
        }

        internal void StartActionSequencesAsync(List<Guid> sequenceIDs, Guid triggerID)
        {
            // The token is captured before the loop, so every sequence of this start shares it and
            // all of them stop together on the next cancel.
            var token = _cancellation.Token;
            foreach (var curSequence in findSequences(sequenceIDs))
                Task.Run(() => runSequenceAsync(curSequence, triggerID, token));
        }

        /// <summary>
        /// Runs the sequences one after another on the calling thread and returns when they are
        /// done, so the event's start and end steps do not overlap them.
        /// </summary>
        internal void StartActionSequencesAndBlock(List<Guid> sequenceIDs, Guid triggerID)
        {
            var token = _cancellation.Token;
            foreach (var curSequence in findSequences(sequenceIDs))
                runSequenceAsync(curSequence, triggerID, token).Wait();
        }

        public override void Dispose()
        {
            _isDisposed = true;
            _cancellation.Cancel();
            base.Dispose();
        }

        /// <summary>
        /// This is a lazy iterator, so the log entries appear while the caller loops. An ID listed
        /// twice yields its sequence twice, and an unknown ID is logged as Critical and skipped.
        /// </summary>
        private IEnumerable<ActionItemViewModel> findSequences(List<Guid> sequenceIDs)
        {
            foreach (var curID in sequenceIDs)
            {
                var sequence = _sequencesRef.FirstOrDefault(s => s.ID == curID);
                if (sequence == null)
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, "No action sequence found with ID {0}!", curID);
                else
                    yield return sequence;
            }
        }

        private async Task runSequenceAsync(ActionItemViewModel sequence, Guid triggerID, CancellationToken token)
        {
            // If Mode does not parse, mode keeps the enum's default value.
            Enum.TryParse(sequence.Mode, out ActionItemViewModel.ExecutionMode mode);
            SemaphoreSlim sequenceLock = null;
            if (mode != ActionItemViewModel.ExecutionMode.Multiple)
            {
                // Runs of the same sequence ID share this semaphore, so their runs exclude one
                // another.
                sequenceLock = _sequenceLocks.GetOrAdd(sequence.ID, id => new SemaphoreSlim(1, 1));
                // Wait(0) takes the semaphore only if it is free. In Single mode a start that
                // finds it taken is dropped, and the semaphore is not released for that start.
                if (mode == ActionItemViewModel.ExecutionMode.Single && !sequenceLock.Wait(0))
                {
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, "Action sequence '{0}' is already running; this start is ignored", sequence.Name);
                    return;
                }
                if (mode == ActionItemViewModel.ExecutionMode.SingleQueued)
                {
                    // Queued runs wait in turn. The token lets a cancel free them, and their early
                    // return happens before the try, so they release nothing they never acquired.
                    try { await sequenceLock.WaitAsync(token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            }

            try
            {
                _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Verbose, "Running action sequence '{0}'", sequence.Name);
                // Actions run in ascending ExecutionOrder, and OrderBy is stable, so equal orders
                // keep their list order.
                foreach (var curAction in sequence.Actions.OrderBy(a => a.ExecutionOrder))
                {
                    // Cancellation and disposal are checked only between actions; an action that
                    // is already running finishes, except a delay.
                    if (token.IsCancellationRequested || _isDisposed)
                        return;
                    try
                    {
                        // Only TimeDelay observes the token, which lets PrepForEndOfEvent cut a
                        // pending delay short at once.
                        if (curAction.TypeOfAction == ActionType.TimeDelay)
                            await Task.Delay(curAction.Delay, token).ConfigureAwait(false);
                        else if (!await runActionAsync(curAction, triggerID).ConfigureAwait(false))
                            return;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel ends the sequence without logging; the finally still releases
                        // the semaphore.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged to both NLog and the event's diagnostics,
                        // and the sequence carries on with the next action.
                        _logger.Error(ex, "Error running action {0} of sequence '{1}' for event {2}", curAction.TypeOfAction, sequence.Name, _runningEvent.EventID);
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, "Error running action {0} of sequence '{1}': {2}", curAction.TypeOfAction, sequence.Name, ex.Message);
                    }
                }
            }
            finally
            {
                // This is null in Multiple mode. Releasing lets the next queued SingleQueued run
                // of this sequence start.
                sequenceLock?.Release();
            }
        }

        /// <summary>
        /// Returns false when the sequence must not go on (the action ended the event).
        /// </summary>
        private async Task<bool> runActionAsync(ActionItemViewModel.ActionVM action, Guid triggerID)
        {
            // Null TargetIDs act as an empty list, so target-based actions then do nothing.
            var targets = action.TargetIDs ?? new List<ActionItemViewModel.ActionTargetViewModel>();
            switch (action.TypeOfAction)
            {
                // These three meta item actions share one path; genMetaItemMessage decides the new
                // value from the action type.
                case ActionType.UpdateMetaItem:
                case ActionType.IncrementNumericMetaItem:
                case ActionType.ChangeManualMetaItem:
                    foreach (var curTarget in targets)
                        _runningEvent.MetaItemManagement.UpdateMetaItem(genMetaItemMessage(action, curTarget.ID));
                    break;
                case ActionType.ClickManualTrigger:
                    // Each target trigger is fired as if pressed by EventLogger's computer and
                    // user.
                    foreach (var curTarget in targets)
                        _runningEvent.TriggerManagement.FireTrigger(new FireTriggerMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName) { TriggerID = curTarget.ID });
                    break;
                case ActionType.RenameManualTrigger:
                    targets.ForEach(t => _runningEvent.TriggerManagement.RenameTrigger(t.ID, action.ReplacementValue));
                    break;
                case ActionType.EnableManualTrigger:
                    targets.ForEach(t => _runningEvent.TriggerManagement.EnableTrigger(t.ID));
                    break;
                case ActionType.DisableManualTrigger:
                    targets.ForEach(t => _runningEvent.TriggerManagement.DisableTrigger(t.ID));
                    break;
                case ActionType.ShowManualTrigger:
                    targets.ForEach(t => _runningEvent.TriggerManagement.ShowTrigger(t.ID));
                    break;
                case ActionType.HideManualTrigger:
                    targets.ForEach(t => _runningEvent.TriggerManagement.HideTrigger(t.ID));
                    break;
                case ActionType.Alarm:
                    targets.ForEach(t => _runningEvent.AlarmManagement.Activate(t.ID));
                    break;
                case ActionType.Audio:
                    // Audio ignores the targets and plays the action's one clip; a missing clip
                    // passes null.
                    _runningEvent.PlayAudio(action.Clip?.FileName);
                    break;
                case ActionType.ProgressBar:
                    // The cast drops any fraction toward zero, so an IncrementBy of 2.7 advances
                    // the bar by 2.
                    targets.ForEach(t => _runningEvent.ProgressBarManagement.Increment(t.ID, (int)action.IncrementBy));
                    break;
                case ActionType.Output:
                    foreach (var curTarget in targets)
                    {
                        // IsStart picks enable or disable. Enabling records the trigger that
                        // started this sequence.
                        if (curTarget.IsStart)
                            _runningEvent.OutputManagement.EnableOutput(curTarget.ID, triggerID);
                        else
                            _runningEvent.OutputManagement.DisableOutput(curTarget.ID);
                    }
                    break;
                case ActionType.StartTimer:
                    targets.ForEach(t => _runningEvent.TimerManagement.StartTimer(t.ID));
                    break;
                case ActionType.StopTimer:
                    targets.ForEach(t => _runningEvent.TimerManagement.StopTimer(t.ID));
                    break;
                case ActionType.ResetTimer:
                    targets.ForEach(t => _runningEvent.TimerManagement.ResetTimer(t.ID));
                    break;
                case ActionType.StopEvent:
                    // An event that is already ending is not ended again.
                    if (!_runningEvent.IsEnding)
                        _runningEvent.EndEvent();
                    // This returns false even when the event was already ending, so the rest of
                    // the sequence is skipped either way.
                    return false;
                case ActionType.ExecuteWebhook:
                    // A network error here propagates to runSequenceAsync, which logs it and moves
                    // on to the next action; only an answered request reaches the status log.
                    using (var response = await _webhookClient.GetAsync(action.WebHookURL).ConfigureAwait(false))
                        _runningEvent.AddToDiagnosticsLog(response.IsSuccessStatusCode ? EventNotificationLevel.Verbose : EventNotificationLevel.Warnings,
                            "Web hook {0} answered {1}", action.WebHookURL, (int)response.StatusCode);
                    break;
            }
            // Action types with no case fall through to here and do nothing.
            return true;
        }

        /// <summary>
        /// A date/time item takes the current time, a sensor item its sensor's latest reading and a
        /// global item its selected option (read by UpdateMetaItem); a numeric item is incremented
        /// and a manual item set to the replacement value.
        /// </summary>
        private UpdateMetaItemMessage genMetaItemMessage(ActionItemViewModel.ActionVM action, Guid metaItemID)
        {
            var msg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName) { MetaItemID = metaItemID };
            // A manual item takes the replacement text as is.
            if (action.TypeOfAction == ActionType.ChangeManualMetaItem)
                msg.UpdatedString = action.ReplacementValue;
            else if (action.TypeOfAction == ActionType.IncrementNumericMetaItem)
                msg.UpdatedString = (_runningEvent.MetaItemManagement.GetCurrentValue<double>(metaItemID) + action.IncrementBy).ToString();
            else
            {
                // An UpdateMetaItem whose ID is unknown, or whose item is neither date/time nor
                // sensor, leaves UpdatedString unset.
                var metaItem = _runningEvent.MetaItemManagement.MetaItemsRef.FirstOrDefault(mi => mi.ID == metaItemID);
                if (metaItem is DateTimeMetaItemViewModel)
                    msg.UpdatedString = msg.Timestamp.ToString("u");
                else if (metaItem is SensorMetaItemViewModel sensorMetaItem)
                    msg.UpdatedString = _runningEvent.SensorFeed.GetLatestSensorValue(sensorMetaItem.Source.ID)?.AsValueString;
            }
            return msg;
        }
    }
}
