using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.Validation;
using CFE = CALLAREL.LORRAZO.DAL.template;

namespace CALLAREL.TemplateManagerModel.TemplateModels {
	public class ManualInterfaceTemplate : EditableTemplateModel {
		private ManualInterfaceViewModel _vm;
		private Logger _logger = LogManager.GetCurrentClassLogger();

		public ManualInterfaceTemplate(CFE model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) :
			base(model, reference, configuration, file) {
			// Initialize the view model with what we know is the correct type
			_vm = new ManualInterfaceViewModel();
		}

		/// <summary>
		/// Returns the loaded view model only once a message is set; otherwise builds a new one
		/// from base template fields and does not store it.
		/// </summary>
		internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid()) {
			// If we set the _vm at load through the LoadXML interface, return it to the user
			if (_vm.MessageID != Guid.Empty) {
				return _vm;
			}

			return new ManualInterfaceViewModel {
				TemplateDescription = Description,
				EmbedderId = embedderId,
				TemplateKeywords = Keywords,
				TemplateName = Name,
				TemplateId = Id,
				PermissionName = PermissionName
			};
		}

		/// <summary>
		///     This function will accept an editable template view model and make an appropriate change to this template based on it's definition
		/// </summary>
		/// <param name="viewModelIn">The view model to parse and apply changes from</param>
		/// <exception cref="InvalidCastException">
		///     Occurs when the viewModelIn cannot be casted to the type this template was
		///     built with
		/// </exception>
		public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files) {
			// Double check that there's an appropriate view model (client shouldn't ever send anything else)
			if (viewModelIn is ManualInterfaceViewModel) {
				base.UpdateFromViewModel(viewModelIn, files);
				// The incoming view model object itself is kept, so later edits to it by the
				// caller change this template.
				_vm = viewModelIn as ManualInterfaceViewModel;
			} else {
				_logger.Error("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
				throw new InvalidCastException("Could not cast EditableTemplateViewModel to ManualInterfaceViewModel in UpdateFromViewModel");
			}
		}

		/// <summary>
		/// Assumes the view model is a ManualInterfaceViewModel; any other type leaves vm null and
		/// the MessageID check throws.
		/// </summary>
		public override ICollection<TemplateValidationError> ValidateViewModel(EditableTemplateViewModel viewModelIn, TemplateValidation validation) {
			// call the template validation to ensure we have the appopriate validation config
			var vm = viewModelIn as ManualInterfaceViewModel;

			var validationResult = validation.Validate(viewModelIn);

			// Any of these conditions fails validation: no message chosen, no active device
			// configuration, or the ID missing from that configuration.
			if (vm.MessageID == Guid.Empty || Configuration.CurrentDeviceConfiguration == null || !Configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(vm.MessageID)) {
				validationResult.Add(new TemplateValidationError {
					ComponentName = "Message ID",
					ErrorMessage = "Invalid message ID specified",
					Level = CALLAREL.Validation.ErrorLevel.Error,
					PropertyName = nameof(ManualInterfaceViewModel.MessageID),
					Resolutions = new[] {"Select a valid/currently active manual message definition"}
				});
			}

			return validationResult;
		}

		/// <summary>
		/// ClearOnSend is written with bool.ToString, giving True or False, which Convert.ToBoolean
		/// reads back in LoadXml.
		/// </summary>
		public override XElement GetXml() {
			var doc = new XDocument();
			doc.Add(
				new XElement("ManualInterfaceTemplate",
					new XAttribute("message-id", _vm.MessageID.ToString()),
					new XAttribute("clear-on-send", _vm.ClearOnSend.ToString())
				)
			);

			return doc.Root;
		}

		/// <summary>
		/// All parse errors are logged and swallowed, so a malformed or partial document leaves the
		/// template with whatever values were set before the failure.
		/// </summary>
		public override void LoadXml(string xml) {
			try {
				var doc = XDocument.Parse(xml);

				var xmlTemplate = doc.Element("ManualInterfaceTemplate");
				if (xmlTemplate != null) {
					// Message ID
					var result = Guid.TryParse(xmlTemplate.Attribute("message-id").Value, out var messageId);
					if (!result) {
						_logger.Error("ManualInterfaceTemplate XML does not contain a valid message ID attribute: {0}. ", xml);
					}
					// A failed parse still stores Guid.Empty here, which makes ToViewModel fall
					// back to a fresh view model and populateVM find no message.
					_vm.MessageID = messageId;

					// Clear on Send
					_vm.ClearOnSend = Convert.ToBoolean(xmlTemplate.Attribute("clear-on-send").Value);
					populateVM();
				} else {
					_logger.Error("XML does not match ManualInterfaceTemplate format: {0}. ", xml);
				}
			}
			catch (Exception e) {
				_logger.Error(e, "ManualInterfaceTemplate: Error loading XML template", e.Message);
			}
		}


		// Populates the View Model from our current data from the configuration definition
		private void populateVM() {
			try {
				if (Configuration.CurrentDeviceConfiguration == null) {
					_logger.Error("Unable to populate manual interface datafields - null device configuration reference!");
					return;
				}

				if (_vm == null || !Configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(_vm.MessageID)) {
					_logger.Error("Unable to populate manual interface datafields - Invalid message ID, or message not found with passed ID!");
					return;
				}

				// The as cast yields null for a definition of another type; the following
				// dereference then throws and is caught and logged below.
				var nmea = Configuration.CurrentDeviceConfiguration.ConfigModels[_vm.MessageID] as NmeaMessageDefModel;

				_vm.SentenceLabel = nmea.SentenceLabel.EffectiveValue;

				// Fields are added only when the list is empty, so repeated loads into the same
				// view model never duplicate entries.
				if (_vm.DataFields.Count() == 0)
					foreach (var field in nmea.DataFieldDefinitions)
						_vm.DataFields.Add(new ManualInterfaceViewModel.ManualInterfaceDataField(field.DisplayOrder, field.Name, null));
			}
			catch (Exception e) {
				_logger.Error(e, "Error populating manual interface datafields!");
			}
		}
	}
}
