using CALLAREL.CustomAttributes;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.EventModel {
    public static class EventCommon
    {
        //Semantically, high display sizes are smaller.  Program knows that larger is to the bigger.
        public enum DisplaySize
        {
            Largest = 1,
            Larger = 2,
            Large = 3,
            Medium = 4,
            Normal = 5,
            Small = 6,
        }

        public enum EventLocationRights
        {
            Full, ReadOnly, Single
        }

        /// <summary>
        /// Members carry implicit values 0 to 4 in the order listed; reordering them changes stored
        /// or compared numbers. A client is sent the entries at or above the template's level.
        /// </summary>
        public enum EventNotificationLevel {
            Verbose, Informative, Minimal, Warnings, Critical
        }
    }

    /// <summary>
    /// Pushes event changes out to connected clients; every call carries the event ID so clients
    /// can filter by event.
    /// </summary>
    public interface IEventClientNotifier
    {
        //to CALLAREL server consumer

        void WriteToClientDiagnosticsLog(Guid eventID, DateTime timeStamp, int source, int msgLevel, string computer, string username, string msg);

        void SendOutputUpdated(Guid eventID, Guid outputID, bool isEnabled, int rowCount);

        void SendMetaItemUpdated(Guid eventID, string computerSrc, string usrID, string usrName, Guid miID, string newVal, DateTime timeStamp);

        /// <summary>
        /// Sends several trigger enabled states in one call, each pairing a trigger ID with its new
        /// state.
        /// </summary>
        void SendManualTriggersIsEnabledChanged(Guid eventID, IEnumerable<Tuple<Guid, bool>> triggersToChange);

        void SendManualTriggerNameChanged(Guid eventID, Guid triggerID, string newName);

        void SendManualTriggerActionEnabledChanged(Guid eventID, Guid triggerID, bool isEnabledByAction);

        void SendManualTriggerVisibilityChanged(Guid eventID, Guid triggerID, bool isVisible);

        void SendManualTriggerPressed(Guid eventID, Guid manualTriggerID, string manualTriggerName, DateTime timestamp, string username, string computer);

        void SendProgressBarUpdated(Guid eventID, Guid pbID, int newValue);
        
        /// <summary>
        /// The timer value arrives already formatted as a string; exceedsUpperLimit lets clients
        /// flag overruns.
        /// </summary>
        void SendEventTimerUpdated(Guid eventID, Guid timerID, string newValue, bool exceedsUpperLimit);

        void SendEventAlarmTriggered(DataManager.Client.Provider.EventAlarm alertDetails);

        void SendEventAlarmAcknowledged(Guid eventID, Guid alarmModelID);

        void SendPlayAudioTriggered(Guid eventID, string filename);

        void SendEventDataFilesCreated(Guid templateID, Guid eventID);


    }
}
