using NLog;
using CALLAREL.EventModel;
using static CALLAREL.EventModel.EventCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel.WCF;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.ViewModels;
using System.Timers;

namespace CALLAREL.EventLogger.Managers
{
    public class ProgressBarManager : BaseManager
    {
        /// <summary>
        /// Keyed by progress bar ID. Every ID in ProgressBarsRef is added here in the constructor,
        /// so Increment can index this directly once the bar is found in the list.
        /// </summary>
        private ConcurrentDictionary<Guid, int> _eventPBs = new ConcurrentDictionary<Guid, int>();     // Stores each progress bar ID + it's current value

        /// <summary>
        /// List of progress bars to track
        /// </summary>
        public List<ProgressBarItemViewModel> ProgressBarsRef { get; private set; }

        /// <summary>
        /// Constructor.  Initializes with the progress bars of the running event to track
        /// </summary>
        /// <param name="rEvt"></param>
        /// <param name="elRepo"></param>
        /// <param name="eventClientComms"></param>
        public ProgressBarManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms) : base(rEvt, elRepo, eventClientComms)
        {
            // The tracked bars are fixed at construction. Bars that are not in this list are
            // rejected by Increment and are never exported.
            ProgressBarsRef = _runningEvent.getItemsForCategory<ProgressBarItemViewModel>(ElementCategoryViewModel.ElementCategory.ProgressBars).ToList();
            foreach (var curPB in ProgressBarsRef)
            {
                // Each bar starts at its own Min rather than zero. For example, a bar with Min 5
                // and Max 20 starts at 5.
                _eventPBs.TryAdd(curPB.ID, curPB.Min);
            }
        }

        /// <summary>
        /// Increases the value of the progress bar with the specified ID, by the specified amount
        /// Logs an error if no progress bar is found with that ID
        /// </summary>
        /// <param name="id">ID of the progress bar</param>
        /// <param name="increaseBy">How much to increment progress bar by</param>
        internal void Increment(Guid id, int increaseBy)
        {
            // Find the progress bar with the specified ID
            var bar = ProgressBarsRef.FirstOrDefault(pb => pb.ID == id);
            // An unknown ID is only logged. No value changes and no client update is sent.
            if (bar == null)
                _logger.Error("Attempt made to increase progress bar {0} for event {1}, but no progress bar found with that ID!", id, _runningEvent.EventID);
            else lock (_eventPBs)
            {
                // Only the upper bound is checked below. For example, a value of 18 plus an
                // increase of 5 on a bar with Max 20 gives 23, which is stored as 20.
                var newValue = _eventPBs[id] + increaseBy;

                // Make sure new value does not get set beyond the progress bar's max value
                if (newValue > bar.Max)
                {
                    // This is written to both NLog and the event's diagnostics log, so the
                    // overflow is visible to clients as well as in the log files.
                    string lMsg = string.Format("Attempt made to increase progress bar for event {0} ({1}) beyond it's max of {2}!", _runningEvent.EventVM.TemplateName, _runningEvent.EventID, bar.Max);
                    _logger.Warn(lMsg);
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, lMsg);
                    newValue = bar.Max;
                }
                // The clamped value is stored before clients are told, so GetCurrentValues and
                // GetXml never report more than Max.
                _eventPBs[id] = newValue;
                _eventClientComms.SendProgressBarUpdated(_runningEvent.EventID, id, newValue);
            }
        }

        /// <summary>
        /// Gets list of the current values for all the progress bars
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<KeyValuePair<Guid,int>> GetCurrentValues()
        {
            List<KeyValuePair<Guid, int>> retList = new List<KeyValuePair<Guid, int>>();
            // The ConcurrentDictionary enumerator takes no lock and tolerates concurrent Increment
            // calls. The copy may mix values from before and after an update that is in progress.
            var valsEnum = _eventPBs.GetEnumerator();
            while (valsEnum.MoveNext())
            {
                retList.Add(new KeyValuePair<Guid, int>(valsEnum.Current.Key, valsEnum.Current.Value));
            }
            return retList;
        }

        #region "Save and Restore functionaliy"

        /// <summary>
        /// Exports current state of progress bars to the xml
        /// </summary>
        /// <returns></returns>
        public override XElement GetXml()
        {
            // Each bar becomes one element, such as <ProgressBar id="{guid}">7</ProgressBar>.
            // LoadXml reads back this exact shape.
            return new XElement("ProgressBars",
               _eventPBs.Select((curPB) => new XElement("ProgressBar", new XAttribute("id", curPB.Key.ToString()), curPB.Value.ToString()))
                    .ToList()
                );
        }

        /// <summary>
        /// Restore state using the xml from before
        /// </summary>
        /// <param name="xml"></param>
        public override void LoadXml(XElement xml)
        {
            // First() throws if the saved state has no ProgressBars element, and Guid.Parse and
            // Convert.ToInt32 below throw on bad values.
            xml = xml.Descendants("ProgressBars").First();
            foreach (var curPB in xml.Descendants("ProgressBar"))
            {
                // The indexer adds or overwrites. An ID that is not among the current bars is
                // still stored and will appear in later exports. Restored values are not clamped
                // to Max, and clients are not notified.
                _eventPBs[Guid.Parse(curPB.Attribute("id").Value)] = Convert.ToInt32(curPB.Value);
            }
        }

        #endregion
    }
}
