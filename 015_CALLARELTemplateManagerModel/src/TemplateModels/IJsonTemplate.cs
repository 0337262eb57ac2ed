/*
 * Requires implementers to produce an EditableTemplateViewModel on request through GetViewModel.
 */
using CALLAREL.CustomAttributes;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
	using CALLAREL.LORRAZO.DAL;

	using CALLAREL.TemplateManagerModel.TemplateModels;
	using CALLAREL.TemplateManagerModel.ViewModels;

	public interface IJsonTemplate {
		EditableTemplateViewModel GetViewModel();
	}
}
