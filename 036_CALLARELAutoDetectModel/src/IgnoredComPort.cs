using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.AutoDetectModel
{
	public class IgnoredComPort
	{
		/// <summary>
		/// Ignored COM ports are encapsulated in this type because the ignored ports are in a different
		/// database than the one that created the detected message.  Also, the ignored ports response is
		/// time-sensitive so their range of interest is limited to those attached to sensor configs in use
		/// in an active site or session.
		/// </summary>
		public int ComPort { get; set; }
		/// <summary>
		/// Commands for this port are ignored until this time.
		/// </summary>
		public DateTime IgnoreUntil { get; set; }
		/// <summary>
		/// IgnoreReason is drawn from the IgnoreReasonModel.Values list of RefModel, hence data type RefModel
		/// and not string, but it is conceivably mutable so the SQL INSERT reads its value from a command parameter.
		/// </summary>
		public RefModel IgnoreReason { get; set; }
		/// <summary>
		/// Server might not care for the LockTemplateID while processing a command, but the client will want to
		/// know how to pre-select templates, for instance, based on the FormerTemplate of the IgnoreUntil command.
		/// </summary>
		public Guid? LockingTemplateID { get; set; }
	}
}
