/*
 * Carries a per-definition quality summary as a MessageDefinitionModel, filled from a
 * get_qaqc_summary_by_definition_entity row: display name, function name, last severity id and
 * transition time, and warning and error counts. GetCopy builds a new QualityLog, lets the base
 * helpers copy the ConfigModel and MessageDefinitionModel state, then copies the summary fields
 * itself.
 */
namespace CALLAREL.QAQCModel.Logging
{
    using CFEDAL = CALLAREL.LORRAZO.DAL;
    using System;

    using CALLAREL.CFEModel.Models;

    public class QualityLog : MessageDefinitionModel
    {

        public QualityLog() : base()
        {
        }

        /// <summary>
        /// Runs the base constructor first, then copies the row's values. QualityFunctionId is not
        /// among them and stays 0.
        /// </summary>
        public QualityLog(CFEDAL.get_qaqc_summary_by_definition_entity entity) : this()
        {
            QualityDefinitionId = entity.quality_definition_id;
            DisplayName = entity.display_name;
            QualityFunctionName = entity.function_name;
            LastSeverityId = entity.last_severity_id;
            LastTransitionTimestamp = entity.last_transition_timestamp;
            WarningCount = entity.warning_count;
            ErrorCount = entity.error_count;
        }


        /// <summary>
        /// Returns a separate QualityLog. Both helper calls and the explicit copy of each summary
        /// property, QualityFunctionId included, are needed for the copy to match, so any new
        /// summary property needs its own line here.
        /// </summary>
        public override ConfigModel GetCopy()
        {
            var copy = new QualityLog();
            setConfigModelCopyProperties(this, copy);
            setMessageDefCopyProperties(this, copy);
            copy.QualityDefinitionId = QualityDefinitionId;
            copy.QualityFunctionId = QualityFunctionId;
            copy.QualityFunctionName = QualityFunctionName;
            copy.LastSeverityId = LastSeverityId;
            copy.LastTransitionTimestamp = LastTransitionTimestamp;
            copy.WarningCount = WarningCount;
            copy.ErrorCount = ErrorCount;
            return copy;
        }

        public Guid QualityDefinitionId { get; set; }
        public int QualityFunctionId { get; set; }
        public string QualityFunctionName { get; set; }
        /// <summary>
        /// The severity, timestamp and counts are nullable and are copied from the row as they are.
        /// </summary>
        public int? LastSeverityId { get; set; }
        public DateTime? LastTransitionTimestamp { get; set; }
        public int? WarningCount { get; set; }
        public int? ErrorCount { get; set; }
    }
}
