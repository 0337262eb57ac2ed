/*
 * Explicit values start at 1, so zero matches no named chart type.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Charts {
	public enum ChartType { Line = 1, Polar = 2, Scatter = 3, Box = 4 }
}
