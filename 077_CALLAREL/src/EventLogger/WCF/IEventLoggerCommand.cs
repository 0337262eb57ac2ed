using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventModel.WCF;

namespace CALLAREL.EventLogger.WCF {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example/EventLoggerService/2017/06", ConfigurationName="CALLAREL.EventLogger.WCF.IEventLoggerCommand")]
    public interface IEventLoggerCommand {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListEvents", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListEventsResponse")]
        CALLARELEvent[] ListEvents(ListEventsMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListEvents", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListEventsResponse")]
        System.Threading.Tasks.Task<CALLARELEvent[]> ListEventsAsync(ListEventsMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/StartTemplate", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/StartTemplateResp" +
            "onse")]
        CALLARELEvent StartTemplate(System.Guid templateID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/StartTemplate", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/StartTemplateResp" +
            "onse")]
        System.Threading.Tasks.Task<CALLARELEvent> StartTemplateAsync(System.Guid templateID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/EndEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/EndEventRespon" +
            "se")]
        bool EndEvent(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/EndEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/EndEventRespon" +
            "se")]
        System.Threading.Tasks.Task<bool> EndEventAsync(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetValuesForInit", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetValuesForInit" +
            "Response")]
        System.Collections.Generic.KeyValuePair<System.Guid, string>[] GetValuesForInit(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetValuesForInit", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetValuesForInit" +
            "Response")]
        System.Threading.Tasks.Task<System.Collections.Generic.KeyValuePair<System.Guid, string>[]> GetValuesForInitAsync(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/DeleteEventData", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/DeleteEventData" +
            "Response")]
        bool DeleteEventData(System.Guid eventID, bool tempOnly);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/DeleteEventData", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/DeleteEventData" +
            "Response")]
        System.Threading.Tasks.Task<bool> DeleteEventDataAsync(System.Guid eventID, bool tempOnly);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListParticipants", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListParticip" +
            "antsResponse")]
        Participant[] ListParticipants(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListParticipants", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ListParticip" +
            "antsResponse")]
        System.Threading.Tasks.Task<Participant[]> ListParticipantsAsync(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetActiveAlarms", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetActiveAlar" +
            "msResponse")]
        EventAlarm[] GetActiveAlarms(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetActiveAlarms", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetActiveAlar" +
            "msResponse")]
        System.Threading.Tasks.Task<EventAlarm[]> GetActiveAlarmsAsync(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/JoinEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/JoinEventRespo" +
            "nse")]
        bool JoinEvent(JoinEventMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/JoinEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/JoinEventRespo" +
            "nse")]
        System.Threading.Tasks.Task<bool> JoinEventAsync(JoinEventMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/LeaveEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/LeaveEventResp" +
            "onse")]
        bool LeaveEvent(LeaveEventMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/LeaveEvent", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/LeaveEventResp" +
            "onse")]
        System.Threading.Tasks.Task<bool> LeaveEventAsync(LeaveEventMessage msg);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateHeartbeat", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateHeartbeatRe" +
            "sponse")]
        bool UpdateHeartbeat(System.Guid eventID, string userID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateHeartbeat", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateHeartbeatRe" +
            "sponse")]
        System.Threading.Tasks.Task<bool> UpdateHeartbeatAsync(System.Guid eventID, string userID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetOutputStates", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetOutputStatesR" +
            "esponse")]
        OutputLogEntry[] GetOutputStates(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetOutputStates", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetOutputStatesR" +
            "esponse")]
        System.Threading.Tasks.Task<OutputLogEntry[]> GetOutputStatesAsync(System.Guid eventID);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/FireTrigger", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/FireTriggerResp" +
            "onse")]
        bool FireTrigger(FireTriggerMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/FireTrigger", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/FireTriggerResp" +
            "onse")]
        System.Threading.Tasks.Task<bool> FireTriggerAsync(FireTriggerMessage msg);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateMetaItem", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateMetaItemRe" +
            "sponse")]
        bool UpdateMetaItem(UpdateMetaItemMessage msg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateMetaItem", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/UpdateMetaItemRe" +
            "sponse")]
        System.Threading.Tasks.Task<bool> UpdateMetaItemAsync(UpdateMetaItemMessage msg);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetDiagnosticsLogs", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetDiagnosticsL" +
            "ogsResponse")]
        DiagnosticsLogEntry[] GetDiagnosticsLogs(System.Guid eventID, System.Nullable<System.DateTime> startDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetDiagnosticsLogs", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetDiagnosticsL" +
            "ogsResponse")]
        System.Threading.Tasks.Task<DiagnosticsLogEntry[]> GetDiagnosticsLogsAsync(System.Guid eventID, System.Nullable<System.DateTime> startDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetManualTriggerLog", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetManualTr" +
            "iggerLogResponse")]
        FireTriggerMessage[] GetManualTriggerLog(System.Guid eventID, System.Guid manualTriggerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetManualTriggerLog", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetManualTr" +
            "iggerLogResponse")]
        System.Threading.Tasks.Task<FireTriggerMessage[]> GetManualTriggerLogAsync(System.Guid eventID, System.Guid manualTriggerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/AcknowledgeAlarm", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/Acknowle" +
            "dgeAlarmResponse")]
        bool AcknowledgeAlarm(System.Guid eventID, System.Guid alarmID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/AcknowledgeAlarm", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/Acknowle" +
            "dgeAlarmResponse")]
        System.Threading.Tasks.Task<bool> AcknowledgeAlarmAsync(System.Guid eventID, System.Guid alarmID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ManuallySaveEventState", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/Manuall" +
            "ySaveEventStateResponse")]
        bool ManuallySaveEventState(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/ManuallySaveEventState", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/Manuall" +
            "ySaveEventStateResponse")]
        System.Threading.Tasks.Task<bool> ManuallySaveEventStateAsync(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunMetadata", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunM" +
            "etadataResponse")]
        EventRunMetadata GetEventRunMetadata(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunMetadata", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunM" +
            "etadataResponse")]
        System.Threading.Tasks.Task<EventRunMetadata> GetEventRunMetadataAsync(System.Guid eventID);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunMetaItemUpdates", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEven" +
            "tRunMetaItemUpdatesResponse")]
        EventRunMetaItemUpdate[] GetEventRunMetaItemUpdates(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunMetaItemUpdates", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEven" +
            "tRunMetaItemUpdatesResponse")]
        System.Threading.Tasks.Task<EventRunMetaItemUpdate[]> GetEventRunMetaItemUpdatesAsync(System.Guid eventID);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunOutputs", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunO" +
            "utputsResponse")]
        EventRunOutputs[] GetEventRunOutputs(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunOutputs", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunO" +
            "utputsResponse")]
        System.Threading.Tasks.Task<EventRunOutputs[]> GetEventRunOutputsAsync(System.Guid eventID);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunTriggers", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunT" +
            "riggersResponse")]
        EventRunTrigger[] GetEventRunTriggers(System.Guid eventID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunTriggers", ReplyAction="http://services.example/EventLoggerService/2017/06/IEventLoggerCommand/GetEventRunT" +
            "riggersResponse")]
        System.Threading.Tasks.Task<EventRunTrigger[]> GetEventRunTriggersAsync(System.Guid eventID);
    }
}
