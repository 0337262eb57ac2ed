/*
 * Holds one time source quality record: timestamp, quality definition and severity as DTObj
 * values, the time source name and an Offset time span.
 */
using CALLAREL.CFEModel;
using CALLAREL.QAQCModel.Definitions;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class QaqcTimesourceDetailed
	{
		public DateTime Timestamp { get; set; }
		public TemplateManagerModel.ViewModels.DTObj<Guid> QualityDefinition { get; set; }
		public TemplateManagerModel.ViewModels.DTObj<int> Severity { get; set; }
		public string TimesourceName { get; set; }
		public TimeSpan Offset { get; set; }
	}
}
