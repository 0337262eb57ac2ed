using CALLAREL.CFEModel.Models;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action sends an acquisition command 
    /// to start or stop logging.
    /// </summary>
    public class LoggingControlAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="LoggingControlAction"/> class.
        /// </summary>
        public LoggingControlAction()
        {
            // The type is picked by its fixed position in the shared reference list, so reordering
            // or shortening TriggerActionTypes silently changes or breaks every action made here.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[7];
        }
        /// <summary>
        /// Gets or sets a value indicating whether 
        /// logging is to be started. Must be set
        /// to false to end up with logging stopped.
        /// </summary>
        public bool IsStart { get; set; }
        /// <summary>
        /// Gets the definition for the start or stop
        /// event.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // Since IsStart defaults to false, an action that is never configured describes and
            // means a stop.
            string startOrStop = IsStart ? "Start" : "Stop";
            // The text is fixed apart from the verb, so two logging actions differ in their
            // description only by start versus stop.
            return $"{startOrStop} ACQ logging";
        }
    }
}
