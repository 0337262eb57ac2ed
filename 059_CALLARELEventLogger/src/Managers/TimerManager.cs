/*
 * Keeps a running count of seconds for each timer element of the running event and pushes the
 * values to clients. The constructor creates one disabled, zeroed state per timer and starts a
 * one-second System.Timers timer; on each tick, the handler adds a second to every enabled state
 * and sends it out. Start, stop and reset change that shared state. GetXml and LoadXml save and
 * restore it, and LoadXml also adds the time since the event was last serialized.
 */
#region Using Directives

using CALLAREL.TemplateManagerModel.ViewModels.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using CALLAREL.EventModel;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.EventLoggerRepositories;

#endregion

namespace CALLAREL.EventLogger.Managers
{
    public class TimerManager : BaseManager
    {
        #region timer helper data structure
        /// <summary>
        /// Mutable per-timer state. Ref links back to the timer's view model, so the tick handler
        /// can read its upper limit and the log lines can read its name.
        /// </summary>
        private class TimerState
        {
            public Guid TimerID { get; set; }

            public TimeSpan CurrentValue { get; set; }

            internal bool IsEnabled { get; set; }

            internal TimerItemViewModel Ref { get; set; }
        } 

        #endregion
        #region private data
        static readonly TimeSpan _oneSecondTS = TimeSpan.FromSeconds(1);
        private Timer _updateTimer = new Timer();
        #endregion

        #region ctor
        public TimerManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms) :
            base(rEvt, elRepo, eventClientComms)
        {
            // Filled once from the event's timer items. If two items share an ID, TryAdd keeps the
            // first entry.
            _eventTimers = new ConcurrentDictionary<Guid, TimerState>();

            TimersRef = _runningEvent.getItemsForCategory<TimerItemViewModel>(ElementCategoryViewModel.ElementCategory.Timers).ToList();

            foreach (var curTimer in TimersRef)
                _eventTimers.TryAdd(curTimer.ID, new TimerState()
                {
                    CurrentValue = TimeSpan.FromSeconds(0),
                    IsEnabled = false,
                    TimerID = curTimer.ID,
                    Ref = TimersRef.First(t => t.ID == curTimer.ID)
                });

            // Ticks every 1000 ms. Each tick counts as exactly one second, whatever the real gap
            // between ticks.
            _updateTimer = new Timer(1000);
            _updateTimer.Elapsed += _updateTimer_Elapsed;
            _updateTimer.Start();
        }
        #endregion

        #region private methods
        private void _updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var list = _eventTimers.Where(curTimer => curTimer.Value.IsEnabled).Select(curTimer => curTimer.Value).ToList();

            // Updates are sent in parallel, so within one tick the notifications for different
            // timers arrive in no fixed order.
            Parallel.ForEach(list, (curTimer) =>
            {
                curTimer.CurrentValue = curTimer.CurrentValue.Add(_oneSecondTS);

                // An upper limit of 0 means no limit. With a limit of 60, the value 00:01:00 is
                // still sent with the flag false, and 00:01:01 is the first value sent with the
                // over-limit flag true.
                if (curTimer.Ref.UpperLimitInSeconds != 0 && curTimer.CurrentValue.TotalSeconds > curTimer.Ref.UpperLimitInSeconds)
                {
                    _eventClientComms.SendEventTimerUpdated(_runningEvent.EventID, curTimer.TimerID, curTimer.CurrentValue.ToString(), true);
                }
                else
                {
                    _eventClientComms.SendEventTimerUpdated(_runningEvent.EventID, curTimer.TimerID, curTimer.CurrentValue.ToString(), false);
                }
            });
        }
        #endregion

        #region public properties
        public List<TimerItemViewModel> TimersRef { get; private set; }
        #endregion

        #region public methods
        public void StartTimer(Guid timerID)
        {
            // The indexer throws KeyNotFoundException for an ID that is not one of the event's
            // timers; the same holds in StopTimer and ResetTimer.
            var theTimer = _eventTimers[timerID];

            theTimer.IsEnabled = true;

            // A value of exactly zero is logged as starting; any other value, such as 00:02:10
            // after a stop, is logged as resuming.
            _runningEvent.AddToDiagnosticsLog(CALLAREL.EventModel.EventCommon.EventNotificationLevel.Informative, "{0} timer '{1}'",
                theTimer.CurrentValue == TimeSpan.FromSeconds(0) ? "Starting" : "Resuming", theTimer.Ref.Name);
        }
        public void StopTimer(Guid timerID)
        {
            var theTimer = _eventTimers[timerID];

            theTimer.IsEnabled = false;

            _runningEvent.AddToDiagnosticsLog(CALLAREL.EventModel.EventCommon.EventNotificationLevel.Informative, "Stopping timer '{0}' at '{1}'", theTimer.Ref.Name, theTimer.CurrentValue.ToString());
        }
        public void ResetTimer(Guid timerID)
        {
            var theTimer = _eventTimers[timerID];

            // The entry is logged before zeroing so it records the old value. The enabled flag is
            // not changed, so a running timer keeps counting up from zero.
            _runningEvent.AddToDiagnosticsLog(CALLAREL.EventModel.EventCommon.EventNotificationLevel.Informative, "Resetting timer '{0}' from '{1}' to '00:00:00'",
                theTimer.Ref.Name, theTimer.CurrentValue.ToString());

            theTimer.CurrentValue = TimeSpan.FromSeconds(0);

            _eventClientComms.SendEventTimerUpdated(_runningEvent.EventID, theTimer.TimerID, theTimer.CurrentValue.ToString(), false);
        }
        #endregion

        #region IXMLObject
        /// <summary>
        /// Keyed by timer ID. It is shared by the tick handler, which System.Timers runs on a
        /// thread-pool thread, and by the public methods.
        /// </summary>
        ConcurrentDictionary<Guid, TimerState> _eventTimers;
        public override XElement GetXml()
        {
            return new XElement("Timers", _eventTimers.Select(curTimer => new XElement("Timer",
                   new XAttribute("id", curTimer.Key.ToString()),
                   new XAttribute("value-in-ticks", curTimer.Value.CurrentValue.Ticks.ToString()),
                   new XAttribute("enabled", curTimer.Value.IsEnabled.ToString())
                   )).ToList());
        }

        public override void LoadXml(XElement xml)
        {
            // Captured before parsing, so parse time is not counted as idle time. For example, a
            // timer saved as enabled at 00:05:00, with the event last serialized 150 seconds
            // before now, is restored as 00:07:30.
            DateTime utcNow = DateTime.UtcNow;
            // Descendants skips the element itself, so the given element must contain a Timers
            // element somewhere below it; First throws if there is none.
            xml = xml.Descendants("Timers").First();

            foreach (var curXMLTimer in xml.Descendants("Timer"))
            {
                var curTimerGuid = Guid.Parse(curXMLTimer.Attribute("id").Value);

                // Timers missing from the XML keep their current state. An ID that is not in
                // TimersRef makes First throw.
                _eventTimers[curTimerGuid] =
                        new TimerState
                        {
                            TimerID = curTimerGuid,
                            CurrentValue = TimeSpan.FromTicks(long.Parse(curXMLTimer.Attribute("value-in-ticks").Value)),
                            IsEnabled = bool.Parse(curXMLTimer.Attribute("enabled").Value),
                            Ref = TimersRef.First(t => t.ID == curTimerGuid)
                        };
            }

            //for the enabled timers update their value to include the amount of time it's been idle.
            foreach (var curTimer in _eventTimers.Values.Where(ct => ct.IsEnabled))
                curTimer.CurrentValue += utcNow - _runningEvent.LastSerializedTimeStamp;
        }

        public override void Dispose()
        {
            _updateTimer.Stop();
            _updateTimer.Elapsed -= _updateTimer_Elapsed;

            base.Dispose();
        }
        #endregion
    }
}
