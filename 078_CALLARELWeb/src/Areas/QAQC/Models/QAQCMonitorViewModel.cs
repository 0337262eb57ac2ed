/*
 * Two quality monitoring view models: a row per quality definition with its latest severity,
 * function type, display name, error and warning counts and total error and warning times, and a
 * page model holding an optional cutoff time plus the function and severity type lists.
 */
using CALLAREL.CFEModel;
using System;
using System.Collections.Generic;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class MessageDetailsViewModel
	{
		public Guid QualityDefinitionId { get; set; }
		public int LastSeverityID { get; set; }
		public int FunctionTypeID { get; set; }
		public string FunctionTypeName { get; set; }
		public string DisplayName { get; set; }
		public int Errors { get; set; }
		public int Warnings { get; set; }
		public TimeSpan TotalErrorTime { get; set; }
		public TimeSpan TotalWarningTime { get; set; }
	}

	public class QAQCMonitorViewModel
	{
		public DateTime? CuttoffDateTime { get; set; }
		public List<CALLAREL.TemplateManagerModel.ViewModels.DTObj<int>> FunctionTypes { get; set; }
		public List<CALLAREL.TemplateManagerModel.ViewModels.DTObj<int>> SeverityTypes { get; set; }
	}
}
