using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using CFE = CALLAREL.LORRAZO.DAL.template;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
	/// <summary>
	/// A custom message template: the components of a message the data disseminator builds from
	/// sensor data and where it sends it. The template XML is the view model's
	/// CustomMessageTemplate element.
	/// </summary>
	public class CustomMessageTemplate : EditableTemplateModel, IJsonTemplate
	{
		public CustomMessageViewModel ViewModel { get; private set; }

		public CustomMessageTemplate(CFE configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file)
			: base(configModel, reference, configuration, file)
		{
			ViewModel = new CustomMessageViewModel();
			setIdentity();
		}

		public override XElement GetXml()
		{
			return ViewModel.GetXml();
		}

		public override void LoadXml(string xml)
		{
			ViewModel = new CustomMessageViewModel(xml);
			ViewModel.setSensorNames(Configuration.CurrentDeviceConfiguration, Reference);
			setIdentity();
		}

		internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
		{
			ViewModel.EmbedderId = embedderId;
			return ViewModel;
		}

		public EditableTemplateViewModel GetViewModel()
		{
			return ViewModel;
		}

		/// <summary>
		/// Takes the edited view model; its message components come from the "messageComponents"
		/// of the editor's JSON, and its output from the "output" there (the template's Output
		/// element, as GetXml writes it), when it sent them.
		/// </summary>
		public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
		{
			var vm = (CustomMessageViewModel)viewModelIn;
			if (!string.IsNullOrWhiteSpace(vm.modelAsJSON))
			{
				var json = JObject.Parse(Uri.UnescapeDataString(vm.modelAsJSON));
				var components = json["messageComponents"];
				if (components != null)
					vm.MessageComponents = components.Select(curMC => CustomMessageViewModel.BaseCustomMessageComponent.GenComponenetFromJSON(curMC)).ToList();
				if (!string.IsNullOrWhiteSpace((string)json["output"]))
					vm.OutputInfo = CustomMessageViewModel.BaseCustomMessageOutput.GenOutputFromXML(XElement.Parse((string)json["output"]));
			}
			base.UpdateFromViewModel(viewModelIn, files);
			ViewModel = vm;
			setIdentity();
		}

		private void setIdentity()
		{
			ViewModel.TemplateId = Id;
			ViewModel.TemplateName = Name;
			ViewModel.TemplateDescription = Description;
			ViewModel.TemplateKeywords = Keywords;
			ViewModel.PermissionName = PermissionName;
			ViewModel.LastUsed = LastUsed;
		}
	}
}
