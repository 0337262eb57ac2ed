/*
 * Tracks the alarms raised during one running event. The alarm definitions are read once from the
 * event's Alarms category. Activate turns a definition into an EventAlarm with a new instance ID
 * and sends it to clients. Only alarms that need a global acknowledge are kept, in a concurrent
 * map from instance ID to model ID, until Acknowledge removes them. ListActiveAlarms rebuilds
 * alarms from that map, and GetXml/LoadXml write and restore the map as an ActiveAlarms section of
 * the saved event state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;
using CALLAREL.TemplateManagerModel.ViewModels.Events;

namespace CALLAREL.EventLogger.Managers
{
    public class AlarmManager : BaseManager
    {
        #region Private Members

        /// <summary>
        /// Key is the alarm instance ID, value is the alarm definition (model) ID; only alarms
        /// whose definition has global acknowledge set are held here.
        /// </summary>
        private ConcurrentDictionary<Guid,Guid> _activeAlarms;

        #endregion

        #region Public Properties

        /// <summary>
        /// Filled once in the constructor, so genEventAlarm only sees the definitions present in
        /// the template at that time.
        /// </summary>
        public List<AlarmItemViewModel> AlarmRef { get; private set; }

        #endregion

        #region Constructors

        public AlarmManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms)
            : base(rEvt, elRepo, eventClientComms) 
        {
            _activeAlarms = new ConcurrentDictionary<Guid, Guid>();
            // getItemsForCategory uses First, so construction throws if the template has no Alarms
            // category.
            AlarmRef = _runningEvent.getItemsForCategory<AlarmItemViewModel>(ElementCategoryViewModel.ElementCategory.Alarms).ToList();
        }

        #endregion

        #region Internal Methods

        internal void Activate(Guid modelID)
        {
            // genEventAlarm returns null, after logging, when modelID matches no definition;
            // nothing is sent then.
            var ea = genEventAlarm(modelID);
            if (ea == null)
                return;
            _eventClientComms.SendEventAlarmTriggered(ea);
            
            //Keep track of alarms with global acknowledge set to true (all others will auto-clear from the client)
            if(ea.IsGlobalAcknowledge)
            {
                // Each activation gets a new instance ID, so activating the same definition twice
                // tracks two separate entries.
                _activeAlarms.TryAdd(ea.AlarmInstanceID, modelID);
            }
        }

        internal bool Acknowledge(Guid instanceID)
        {
            // The acknowledgement is sent to clients even when instanceID is not tracked; the
            // return value only says whether an entry was removed.
            _eventClientComms.SendEventAlarmAcknowledged(_runningEvent.EventID, instanceID);
            return _activeAlarms.TryRemove(instanceID, out var removedActiveAlarm);
        }

        internal IEnumerable<EventAlarm> ListActiveAlarms()
        {
            // Passing the stored key keeps each alarm's original instance ID; an entry whose model
            // ID is no longer in AlarmRef gives a null element.
            return _activeAlarms.Select(curActiveAlarm => genEventAlarm(curActiveAlarm.Value, curActiveAlarm.Key)).ToList();
        }

        private EventAlarm genEventAlarm(Guid modelID, Guid? instanceID = null)
        {
            var curAlarm = AlarmRef.FirstOrDefault(a => a.ID == modelID);
            // A new Guid is made only when no instance ID is passed, as from Activate;
            // ListActiveAlarms passes the existing one.
            Guid newAlarmInstanceID = instanceID == null ? Guid.NewGuid() : instanceID.Value;
            if (curAlarm == null)
            {
                _logger.Error("Attempt made to activate an alarm {0} for event {1}, but no alarm found with that ID!", modelID, _runningEvent.EventID);
                return null;
            }

            return new EventAlarm(curAlarm.AlarmDetails.Title, curAlarm.AlarmDetails.TxtMessage, curAlarm.AlarmDetails.DisplayStyle)
            {
                AlarmModelID = modelID,
                AlarmInstanceID = newAlarmInstanceID,
                EventID = _runningEvent.EventID,
                IsGlobalAcknowledge = curAlarm.AlarmDetails.IsGlobalAcknowledge,
                Level = curAlarm.AlarmDetails.Level
            };
        }

        #endregion

        #region Interface Implementations

        public override XElement GetXml()
        {
            // Produces for example <ActiveAlarms><ActiveAlarm instance-id="..."
            // model-id="..."/></ActiveAlarms>, with one child per tracked alarm.
            return new XElement("ActiveAlarms", _activeAlarms.Select(curAlarm => new XElement("ActiveAlarm",
                new XAttribute("instance-id", curAlarm.Key.ToString()), new XAttribute("model-id", curAlarm.Value.ToString())))
                .ToList());
        }

        public override void LoadXml(XElement xml)
        {
            // Throws if the passed state has no ActiveAlarms element.
            xml = xml.Descendants("ActiveAlarms").First();
            foreach (var loadedAlarm in xml.Descendants("ActiveAlarm"))
            {
                // Assignment by indexer means a repeated instance ID keeps the last model ID;
                // entries already in the map are kept.
                _activeAlarms[Guid.Parse(loadedAlarm.Attribute("instance-id").Value)] = Guid.Parse(loadedAlarm.Attribute("model-id").Value);
            }
        }

        #endregion
    }
}
