/*
 * Declares the QAQC monitor queries: overall summaries, results per message, history, time-source
 * devices and their history, and quality logs per definition. Most take a cutoff date and a set of
 * quality definition IDs to leave out. A bulk delete of quality records reports success as a bool.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Logging;
using System;
using System.Collections.Generic;

namespace CALLAREL.QAQCDataRepositories.Interfaces
{
    public interface IQAQCMonitorRepository
    {
        IEnumerable<get_qaqc_summary_result_entity> GetQaQcSummary(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore);

        IEnumerable<get_qaqc_for_message_result_entity> GetQaQcForMessage(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore, Guid messageDefID);

        IEnumerable<get_qaqc_history_result_entity> GetQaQcHistory(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore, IEnumerable<Guid> messageDefIDsToInclude);

        /// <summary>
        /// Takes the IDs of definitions to exclude, not a cutoff date like the other queries.
        /// </summary>
        IEnumerable<QualityDefinition> GetQAQCTimeSourceDevices(Guid[] disabledQAQCID);

        IEnumerable<TimeServerSeriesDatum> GetTimeSourceHistory(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore);
        /// <summary>
        /// Both filters are optional, so a caller can pass neither, either or both.
        /// </summary>
        bool DeleteQaQcRecords(DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null);
        IEnumerable<QualityLog> GetQualityDefinitionSummary(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore);
    }
}
