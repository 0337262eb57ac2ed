using CALLAREL.CFEModel.Models;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action sends an acquisition command 
    /// to mark cruise leg start or stop.
    /// </summary>
    public class MarkCruiseLegAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="MarkCruiseLegAction"/> class.
        /// </summary>
        public MarkCruiseLegAction()
        {
            // Position 8 of the shared type list identifies cruise leg marking, and this class
            // keeps the inherited GetDefinition, so it describes itself by type name and action
            // name.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[8];
        }
        /// <summary>
        /// Gets or sets a value indicating whether 
        /// to mark cruise leg start.
        /// </summary>
        public bool IsCruiseLegStart { get; set; }
    }
}
