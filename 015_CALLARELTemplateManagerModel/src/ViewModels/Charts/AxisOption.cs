/*
 * Enumerations for axis choice, orientation, designation and x-axis label format, each starting at
 * zero.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Charts {
	public enum ChartAxisEnum { Primary, Secondary }
	public enum AxisOrientation { Horizontal, Vertical }
	public enum CharAxisDesignation { Primary, Secondary }

	public enum XAxisLabel { Numeric, LongTime, ShortTime }
}
