/*
 * Carries one detailed quality finding: log ID, timestamp, function type, quality definition and
 * severity as DTObj values, message and data field definition IDs, and the problem data as text.
 */
using CALLAREL.CFEModel;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class QAQCFindingDetailed
	{
		public int QualityLogId { get; set; }
		public DateTime Timestamp { get; set; }
		public DTObj<int> FunctionType { get; set; }
		public DTObj<Guid> QualityDefinition { get; set; }
		public DTObj<int> Severity { get; set; }
		public Guid MessageDefID { get; set; }
		public Guid DatafieldDefID { get; set; }
		public string ActualDataWithIssue { get; set; }
	}
}
