/*
 * Gauge pointers expose only a settable Guid item identifier through this interface.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges {

	public interface IGaugePointer	{
		System.Guid ItemId { get; set; }

	}
}
