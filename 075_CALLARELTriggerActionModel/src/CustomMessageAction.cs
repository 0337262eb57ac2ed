using CALLAREL.CFEModel.Models;
using CALLAREL.TemplateManagerModel.TemplateModels;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action sends a command to start or stop 
    /// a custom message.
    /// </summary>
    public class CustomMessageAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="CustomMessageAction"/> class.
        /// </summary>
        public CustomMessageAction()
        {
            // Position 5 of the shared type list identifies custom message control.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[5];
        }
        /// <summary>
        /// Gets or sets a value indicating whether this message
        /// event is to be started, versus stopped.
        /// </summary>
        public bool IsCustomMessageStart { get; set; }
        /// <summary>
        /// Gets or sets the message template model for
        /// the event.
        /// </summary>
        public CustomMessageTemplate CustomMessage { get; set; }
        /// <summary>
        /// Gets the definition for the start or stop
        /// event.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // IsCustomMessageStart defaults to false, so an unset action describes a stop.
            string startOrStop = IsCustomMessageStart ? "Start" : "Stop";
            // This throws when CustomMessage is null, and nothing in this class marks
            // CustomMessage as required, so validation does not guard this call.
            return $"{startOrStop} custom message {CustomMessage.Name}";
        }
    }
}
