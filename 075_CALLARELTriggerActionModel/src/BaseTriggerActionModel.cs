using CALLAREL.CFEModel.Models;
using System;
using System.ComponentModel.DataAnnotations;
using CustomAttributes = CALLAREL.CustomAttributes;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This model is the root model for all 
    /// actions in the trigger and action system.
    /// </summary>
    public class BaseTriggerActionModel
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public Guid ID { get; set; }
        /// <summary>
        /// Gets or sets the ship identifier.
        /// </summary>
        public int ShipID { get; set; }
        /// <summary>
        /// Gets or sets the trigger action type.
        /// </summary>
        [Required(ErrorMessage = "Action type is required.")]
        public RefModel TriggerActionType { get; set; }
        /// <summary>
        /// Gets or sets the name of the trigger event.
        /// </summary>
        [Required(ErrorMessage = "'Name of Action' is required.")]
        [CustomAttributes.Validation.CriticalStringLength(64,
            ErrorMessage = "'Name of Action' cannot be more than 64 characters.")]
        public string ActionName { get; set; }
        /// <summary>
        /// Gets or sets the description of the action.
        /// </summary>
        [CustomAttributes.Validation.CriticalStringLength(1024,
            ErrorMessage = "'Description of Action' cannot be more than 1024 characters.")]
        public string ActionDescription { get; set; }
        /// <summary>
        /// Gets or sets a value that identified whether a 
        /// trigger direction is "start", "stop", "throw away", 
        /// "proceed", which are defined internally in CFE. If this 
        /// value is to be displayed on the UI, the values to show for 
        /// power users, who should understand logging system behaviors.
        /// </summary>
        public int TriggerDirectionID { get; set; }
        /// <summary>
        /// Gets the definition of the action.
        /// This is specialized for each derived class.
        /// </summary>
        /// <returns>Description</returns>
        public virtual string GetDefinition()
        {
            // This throws if TriggerActionType is null, which can happen when the base class is
            // created directly, since only derived constructors set it; the double space after the
            // colon is part of the text.
            return $"{TriggerActionType.Name}:  {ActionName}";
        }
    }
}
