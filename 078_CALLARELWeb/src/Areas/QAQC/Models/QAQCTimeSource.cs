/*
 * Describes a time source device: name, ID, IP address and associated data field ID.
 */
using CALLAREL.CFEModel;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class QAQCTimeSource
	{
		public String DeviceName { get; set; }
		public Guid Id { get; set; }
		public String IpAddress { get; set; }
		public Guid DatafieldId { get; set; }
	}
}
