/*
 * Records one quality definition's severity ID, total error and warning times and optional last
 * timestamp.
 */
using System;
using System.Web;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class SeverityStatusModel
	{
		public int SeverityId { get; set; }
		public Guid QualityDefinitionId { get; set; }
		public TimeSpan TotalErrorTime { get; set; }
		public TimeSpan TotalWarningTime { get; set; }
		public DateTime? LastTimestamp { get; set; }
	}
}
