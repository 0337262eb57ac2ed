/*
 * Monitoring view of a message definition: the base constructor copies ID, display name and
 * enabled flag, this one adds Name and MessageDefId, and callers set the severity counts, times
 * and statuses.
 */
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;

namespace CALLAREL.Web.Areas.QAQC.Models
{
    public class MessageDefinitionModelMonitorViewModel : MessageDefinitionModelViewModel
    {
        public string Name { get; private set; }
        /// <summary>
        /// Cleared means the last recorded severity ID is exactly 1.
        /// </summary>
        public bool IsCleared => this.LastSeverityID == 1;

        public Guid MessageDefId { get; set; }

        public IEnumerable<SeverityStatusModel> SeverityStatuses { get; set; }

        public int LastSeverityID { get; set; }

        public DateTime? LastTimestamp { get; set; }

        public int SeverityCount_WARNINGS { get; set; }
        public int SeverityCount_ERRORS { get; set; }
        public TimeSpan TotalErrorTime { get; set; }

        public TimeSpan TotalWarningTime { get; set; }
        /// <summary>
        /// Runs from LastTimestamp to the current UTC time; for example, 10:00 to 10:45 gives 45
        /// minutes. Zero when no timestamp is set.
        /// </summary>
        public TimeSpan TimeInCurrentstate { get => this.LastTimestamp.HasValue ? DateTime.UtcNow - this.LastTimestamp.Value : TimeSpan.FromSeconds(0); }

        public MessageDefinitionModelMonitorViewModel(MessageDefinitionModel model) : base(model)
        {
            this.Name = model.Name;
            this.MessageDefId = model.ID;
        }
    }
}
