/*
 * Describes an event element item that is both an IXmlObject and an event-template validator, with
 * identity, name, label placement, display order, an icon string and UI attributes.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Events {
	using CFEModel;
	using CFEModel.Interfaces;
	using CFEModel.Models;

	using CALLAREL.TemplateManagerModel.TemplateModels;
	using CALLAREL.TemplateManagerModel.Validation;

	public interface IElementItemViewModel : IXmlObject, IEventTemplateValidator {
		string FontAwesomeIcon { get; }
		int DisplayOrder { get; set; }

		System.Guid ID { get; set; }
		string Name { get; set; }

		ElementItemBaseViewModel.LabelAlignment NamePosition { get; set; }

		/// <summary>
		/// Every class already has a public ToString from object, so this adds no extra obligation.
		/// </summary>
		string ToString();


		UIInfo UIAttributes { get; set; }

	}
}
