/*
 * Defines five plain data holders for event records. Each is a set of internal auto-properties
 * with no logic, so only code in this assembly can see or change them. Strings start as null and
 * timestamps as DateTime.MinValue until set.
 */
using System;

namespace CALLAREL.DatabaseUpdate
{
    internal class EventDataStoreModel
    {
        internal string EventID { get; set; }
        internal string TemplateValue { get; set; }
        /// <summary>
        /// Started and Ended are set independently; nothing here requires Ended to come after
        /// Started.
        /// </summary>
        internal DateTime Started { get; set; }
        internal DateTime Ended { get; set; }
    }

    internal class EventTriggerRecordModel
    {
        internal string TriggerID { get; set; }
        internal DateTime Timestamp { get; set; }
        internal string UserName { get; set; }
    }

    internal class EventDiagnosticLogModel
    {
        internal DateTime Timestamp { get; set; }
        internal string Computer { get; set; }
        /// <summary>
        /// Level and UserAccessLevel are stored as strings, so any text is accepted.
        /// </summary>
        internal string Level { get; set; }
        internal string SignalRContextID { get; set; }
        internal string Source { get; set; }
        internal string UserAccessLevel { get; set; }
        internal string UserName { get; set; }
        internal string Message { get; set; }
    }

    internal class EventMetaItemValueModel
    {
        internal DateTime Timestamp { get; set; }
        internal string EventMetaItemID { get; set; }
        internal string Value { get; set; }
    }

    internal class EventOutputValueModel
    {
        internal string EventOutputID { get; set; }
        internal DateTime Timestamp { get; set; }
        internal string Value { get; set; }
    }
}
