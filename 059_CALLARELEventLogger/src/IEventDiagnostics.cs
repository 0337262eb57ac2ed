/*
 * Declares a diagnostics log tied to one event ID, which callers read, optionally from a start
 * date, and append to at a notification level.
 */
using System;
using System.Collections.Generic;
using CALLAREL.EventModel.WCF;
using static CALLAREL.EventModel.EventCommon;

namespace CALLAREL.EventLogger
{
    public interface IEventDiagnostics
    {
        Guid EventID { get; }
        IEnumerable<DiagnosticsLogEntry> GetDiagnosticsLogs(DateTime? startDate = null);
        void AddToDiagnosticsLog(DiagnosticsLogEntry entry, EventNotificationLevel lvl);
        /// <summary>
        /// Takes message text and params arguments instead of a prebuilt entry, so callers may pass
        /// no arguments at all.
        /// </summary>
        void AddToDiagnosticsLog(EventNotificationLevel lvl, string updatedMsg, params object[] msgArgs);
    }
}
