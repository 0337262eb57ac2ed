/*
 * Circle is the zero value and so the default marker shape.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Charts {
	public enum MarkerShape { Circle, Cross, Square, Triangle }
}
