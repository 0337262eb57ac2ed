/*
 * Holds one geographic trigger: a name and description limited by length attributes, a type, a
 * radius in nautical miles, an optional reference port or point, an active flag, and a list of
 * actions each paired with a direction. The data-annotation attributes take effect only when a
 * validator reads them, because the classes hold no logic of their own.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.GISTriggerModel
{
    public class GISTriggerDefinition
    {
        // References data.abTriggers.ID
        public Guid ID { get; set; }

        /// <summary>
        /// ShipID is a plain int with no validation attribute, so an unset value reads as 0.
        /// </summary>
        public int ShipID { get; set; }

        // References data.abTriggers.Trigger_Name
        [Required(ErrorMessage = "Trigger Definition 'Name' is required.")]
        [CriticalStringLength(64, ErrorMessage = "Trigger Definition 'Name' cannot be more than 64 characters.")]
        public string TriggerName { get; set; }

        // References data.abTriggers.Description
        [CriticalStringLength(1024, ErrorMessage = "Trigger Definition 'Description' cannot be more than 1024 characters.")]
        public string TriggerDescription { get; set; }

        // References data.abTriggers.Type_0_Area, Type_1_Port, Type_2_Point
        public RefModel TriggerType { get; set; }

        [Required(ErrorMessage = "Trigger Definition 'Radius (Nautical Miles)' is required.")]
        public double RadiusNauticalMiles { get; set; }

        // References data.abTriggers.Type_1_Port_Name, only if type == 1
        public PortModel ReferencePort { get; set; }

        /// <summary>
        /// No attribute requires ReferencePoint, so it may be null.
        /// </summary>
        public GeographicPointModel ReferencePoint { get; set; }

        // References data.abTriggers_Actions
        public List<TriggerActionWithDirection> Actions { get; set; }

        // References data.abTriggers.Trigger_State
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Each element of Actions pairs one action model with its direction reference.
    /// </summary>
    public class TriggerActionWithDirection
    {
        // References data.abTriggers.#_Action_Type
        public BaseTriggerActionModel TriggerAction { get; set; } 

        // References data.abTriggers.#_Action_Direction
        public RefModel TriggerDirection { get; set; }
    }
}
