/*
 * Copies a physical device model's ID and display name into a view model, storing the ID in both
 * Id and MessageDefId.
 */
using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class PhysicalDevicelViewModel
	{

		public Guid Id { get; set; }

		public string DisplayName { get; set; }

		public Guid MessageDefId { get; set; }

		public PhysicalDevicelViewModel(PhysicalDeviceModel model)
		{
			this.MessageDefId = this.Id = model.ID;
			this.DisplayName = model.DisplayName;
		}
	}
}
