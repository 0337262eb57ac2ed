/*
 * Copies a message definition model's ID, display name and enabled flag into a view model, storing
 * the same model ID in both Id and MessageDefId.
 */
using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class MessageDefinitionModelViewModel
	{

		public bool IsEnabled { get; set; }
		public Guid Id { get; set; }

		public string DisplayName { get; set; }

		public Guid MessageDefId { get; set; }

		public MessageDefinitionModelViewModel(MessageDefinitionModel model)
		{
			this.MessageDefId = this.Id = model.ID;
			this.DisplayName = model.DisplayName;
			this.IsEnabled = model.IsEnabled;
		}
	}
}
