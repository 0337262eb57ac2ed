/*
 * Declares the repository contract for event logging: running and completed events, trigger and
 * output records, diagnostics, saved state, meta item updates and summary calculations, compiled
 * data and zip export, and global meta items with their options. It also declares a small
 * descriptor for a chunk of one output's data. The interface extends IDisposable, so
 * implementations can be used in using blocks. Most methods that add, update or delete data report
 * their outcome as a bool.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.TemplateModels;

namespace CALLAREL.EventLoggerRepositories
{
    /// <summary>
    /// Plain holder that names one event output and carries a StartId/EndId pair along with Skip
    /// and Take counts. It has no logic of its own.
    /// </summary>
    internal class OutputDataChunk
    {
        public Guid EventId { get; set; }
        public Guid OutputId { get; set; }
        public decimal StartId { get; set; }
        public decimal EndId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
    public interface IEventLoggerRepository : IDisposable
    {
        IEnumerable<PriorRunningEventState> GetRunningEvents();
        IEnumerable<event_trigger_record> GetTriggerRecords(Guid eventID);
        bool AddTriggerRecord(Guid eventID, Guid triggerID, DateTime timestamp, string username);
        bool AddOutputRecord(Guid eventID, Guid outputID, DateTime timestamp, string row);

        IEnumerable<CALLARELEvent> GetCompletedEvents(Guid? templateID, DateTime? start = null, DateTime? end = null);
        CALLARELEvent StartNewEvent(Guid templateID, out EventTemplateViewModel vmUsed);
        bool EndRunningEvent(Guid eventID, out DateTime endTime);

        /// <summary>
        /// Uses the Informative notification level when the caller gives none.
        /// </summary>
        IEnumerable<DiagnosticsLogEntry> GetDiagnosticsMessages(Guid eventID, EventModel.EventCommon.EventNotificationLevel lvl = EventModel.EventCommon.EventNotificationLevel.Informative);
        DateTime GetTimeOfLastDiagnosticsMessage(Guid eventID);
        bool AddDiagnosticsMessages(DiagnosticsLogEntry entry);
        bool AddDiagnosticsMessages(IEnumerable<DiagnosticsLogEntry> logs, Guid? eventID = null, DateTime? clearAndThenAddFrom = null);

        XDocument GetEventState(Guid eventID);
        bool SetEventState(Guid eventID, XDocument state, bool onlyIfLater = false);

        EventTemplate GetEventTemplate(Guid eventID);
        DeviceConfigurationModel GetCurrentDeviceConfiguration();

        bool UpdateMetaItem(Guid eventID, Guid metaitemID, DateTime timestamp, string value);
        void CompileEventData(Guid eventID);
        bool UpdateSummaryMetaItem(Guid eventID, Guid metaitemID, DateTime timestamp, string value, bool isInit = false);
        bool UpdateSummaryMetaItemSource(Guid eventID, SummaryMetaItemViewModel vm, DateTime timestamp, string value, Guid sourceID, int sourceIndex);
        /// <summary>
        /// Both index parameters default to Int32.MinValue when the caller passes none.
        /// </summary>
        string CalculateSummaryMI(Guid eventID, SummaryMetaItemViewModel vm, bool isSourceLatLon, int indexInOutput = Int32.MinValue, int index2InOutput = Int32.MinValue);
        /// <summary>
        /// tempOnly defaults to true. EventLoggerRepository_MySQL.CleanupDataPriorTo passes false
        /// explicitly.
        /// </summary>
        bool DeleteEventData(Guid eventID, bool tempOnly = true);
        T GetLastValueOfMetaItem<T>(Guid templateID, Guid miID, string defaultValue);

        byte[] GetEventDataAsZip(Guid eventID, string format, out string eventName, out DateTime startTime);

        int GetRowCountForOutput(Guid eventID, Guid outputID);
        XDocument GetEventDataCached(Guid eventID);
        /// <summary>
        /// In EventLoggerRepository_MySQL, rows come from the cached compiled XML when it exists,
        /// and otherwise from the database, but only for events not yet ended. recommendedFileName
        /// can stay null.
        /// </summary>
        IEnumerable<string> GetEventRunOutputData(Guid eventID, Guid outputID, out string recommendedFileName, bool includeHeaderLine = false);
        bool IsDataCompilationUnderway(Guid eventID);
        /// <summary>
        /// In EventLoggerRepository_MySQL this is true only when both the result XML and the legacy
        /// zip exist.
        /// </summary>
        bool EventResultDataFilesExist(Guid eventID);
        #region GMIs
        IEnumerable<GlobalMetaItem> GetGlobalMetaItems();
        GlobalMetaItem GetGlobalMetaItem(Guid gmiID);
        IList<T> GetGlobalMetaItemOptions<T>(Guid gmiID);
        IEnumerable<DTObj<int>> GetGlobalMetaItemTypes();
        bool AddGlobalMetaItem(int gmiTypeID, string name, string description = null);
        bool DeleteGlobalMetaItem(Guid gmiID);
        bool AddGlobalMetaItemOption(Guid gmiID, string name, bool markAsSelected = false);
        bool DeleteGlobalMetaItemOption(Guid gmiID, string name);
        bool SetGlobalMetaItemOptionAsSelected(Guid gmiID, string name);
        bool UpdateGlobalMetaItem(Guid gmiID, string name, string description, IList<string> options, string selectedOption = null);
        #endregion
    }
}
