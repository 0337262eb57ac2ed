/*
 * Extends the message definition monitor view with a quality definition ID and a quality function
 * ID and name, which callers set; both constructors hand their model to the base constructor.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCModel.Definitions;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
	public class QualityDefinitionModelMonitorViewModel : MessageDefinitionModelMonitorViewModel
	{
		public Guid QualityDefinitionId { get; set; }
		public int QualityFunctionId { get; set; }
		public string QualityFunctionName { get; set; }

		public QualityDefinitionModelMonitorViewModel(MessageDefinitionModel model) : base(model) { }
		public QualityDefinitionModelMonitorViewModel(QualityDefinition model) : base(model) { }
	}
}
