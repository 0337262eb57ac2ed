using CALLAREL.CFEModel.Models;
using CALLAREL.TemplateManagerModel.TemplateModels;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action sends a command to start or stop 
    /// an event.
    /// </summary>
    public class EventAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="EventAction"/> class.
        /// </summary>
        public EventAction()
        {
            // Position 2 of the shared type list identifies event control.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[2];
        }
        /// <summary>
        /// Gets or sets a value indicating whether this event
        /// is to be started, versus stopped.
        /// </summary>
        public bool IsEventStart { get; set; }
        /// <summary>
        /// Gets or sets the event template model for
        /// the event.
        /// </summary>
        public EventTemplate Event { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this event 
        /// is beginning at the creation of something else and 
        /// should use this event as "primary"
        /// </summary>
        public bool IsJoinAfterCreate { get; set; }
        /// <summary>
        /// Gets the definition for the start or stop
        /// event.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // IsEventStart defaults to false, so an event action that is never configured
            // describes a stop.
            string startOrStop = IsEventStart ? "Start" : "Stop";
            // Event carries no Required rule, so a null Event passes validation and then throws
            // here.
            return $"{startOrStop} CALLAREL event {Event.Name}";
        }
    }
}
