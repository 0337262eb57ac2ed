/*
 * Settings for a manual meta item: internal label, editing, auto-increment and restore flags, plus
 * length and value limits held as doubles.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Events {

	public interface IManualMetaItemViewModel	{
		string InternalLabel { get; set; }
		bool IsAutoIncrement { get; set; }
		bool IsEditable { get; set; }
		bool IsRestorePrevious { get; set; }
		double MaxLength { get; set; }
		double MaxValue { get; set; }
		double MinValue { get; set; }

	}
}
