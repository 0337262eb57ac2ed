/*
 * Flattens a trigger action model into editable fields for the Config views, with its definition
 * read as a string through GetDefinition.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CALLAREL.CFEModel.Models;
using CALLAREL.TriggerActionModel;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class TriggerActionVM
    {
        /// <summary>
        /// The parameterless constructor lets MVC model binding create this object from posted form
        /// data.
        /// </summary>
        public TriggerActionVM()
        {
        }

        public TriggerActionVM(BaseTriggerActionModel triggerAction)
        {
            ID = triggerAction.ID;
            ShipID = triggerAction.ShipID;
            TriggerActionType = triggerAction.TriggerActionType;
            ActionName = triggerAction.ActionName;
            ActionDescription = triggerAction.ActionDescription;
            Definition = triggerAction.GetDefinition();
        }

        public Guid ID { get; set; }

        public int ShipID { get; set; }

        public RefModel TriggerActionType { get; set; }

        /// <summary>
        /// The copying constructor does not set this, so it stays null unless assigned elsewhere.
        /// </summary>
        public RefModel TriggerDirection { get; set; }

        public string ActionName { get; set; }

        public string ActionDescription { get; set; }

        public string Definition { get; set; }
    }
}
