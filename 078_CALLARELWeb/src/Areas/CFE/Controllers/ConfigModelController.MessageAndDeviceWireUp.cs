/*
 * Maps a posted view model onto the matching entry of the repository's working device
 * configuration, with one wireUpIncomingModel overload for each message, data field, physical
 * device and image type. Each overload treats an empty ID as a request for a new model and creates
 * one with a fresh Guid and a display order taken from the owner; any other ID fetches the stored
 * model and edits it in place. Every overload then copies the shared ConfigModel fields through
 * setConfigModelProperties and the type-specific fields through the family setters, substituting
 * defaults for some unset required values and clearing their ModelState errors. The result is
 * returned through the out parameter, and none of these methods adds a new model to ConfigModels.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;
using System;
using System.Collections.Immutable;
using CALLAREL.ElroDor;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using CALLAREL.IdentityModels;
using CALLAREL.ElroDor.Interfaces;
using Microsoft.AspNet.Identity;
using System.Data.Entity.Validation;
using Microsoft.AspNet.Identity.Owin;
using System.ServiceProcess;
using NLog;
using CALLAREL.Web.Helpers;
using CALLAREL.CustomAttributes;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
	public partial class ConfigModelController : Controller
	{
		#region Methods
		#region Private Methods

		/// <summary>
		/// For a new NMEA message the display order comes from getNewMessageDefMetadata for the
		/// owner. The sentence label's selected reference is resolved through
		/// getUERefModelForWireUp, while the user-entered label text and the extended-label flag
		/// are copied as posted.
		/// </summary>
		private void wireUpIncomingModel(NmeaMessageDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			bool isNew = false;
			NmeaMessageDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				isNew = true;
				string msgName;
				string msgDescription;
				Int16 displayOrder;

				// (Guid)ownerID throws InvalidOperationException when ownerID is null, so creating
				// a message requires an owner.
				getNewMessageDefMetadata((Guid)ownerID, out msgName, out msgDescription, out displayOrder);
				workingModel = new NmeaMessageDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
			}
			else
			{
				// The stored object is edited in place, so every assignment below changes the
				// working configuration directly; an entry of another type makes this cast throw
				// InvalidCastException.
				workingModel = (NmeaMessageDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setMessageDefinitionProperties(incomingModel, workingModel, isNew);

			// A fresh immutable snapshot of the reference sentence labels is built on each call
			// and passed to getUERefModelForWireUp together with the posted and the current
			// selections.
			var refImmutableDictionary = ReferenceModel.Instance.SentenceLabels.ToImmutableDictionary(t => t.Key, t => t.Value);
			workingModel.SentenceLabel.SelectedRefModel = getUERefModelForWireUp(incomingModel.SentenceLabel.SelectedRefModel, workingModel.SentenceLabel.SelectedRefModel, refImmutableDictionary);
			workingModel.SentenceLabel.UserEnteredValue = incomingModel.SentenceLabel.UserEnteredValue;
			workingModel.IsExtendedLabel = incomingModel.IsExtendedLabel;

			workingConfigModel = workingModel;
		}

		/// <summary>
		/// Uses the same new/existing split as the NMEA overload and has no type-specific fields;
		/// isNew tells setMessageDefinitionProperties which case it is handling.
		/// </summary>
		private void wireUpIncomingModel(DelimitedMessageDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			bool isNew = false;
			DelimitedMessageDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				isNew = true;
				string msgName;
				string msgDescription;
				Int16 displayOrder;

				getNewMessageDefMetadata((Guid)ownerID, out msgName, out msgDescription, out displayOrder);
				workingModel = new DelimitedMessageDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
			}
			else
			{
				workingModel = (DelimitedMessageDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setMessageDefinitionProperties(incomingModel, workingModel, isNew);

			workingConfigModel = workingModel;
		}

		private void wireUpIncomingModel(FixedMessageDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			bool isNew = false;
			FixedMessageDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				isNew = true;
				string msgName;
				string msgDescription;
				Int16 displayOrder;

				getNewMessageDefMetadata((Guid)ownerID, out msgName, out msgDescription, out displayOrder);
				workingModel = new FixedMessageDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
				// need to clear the model errors if the default value is substituted for the none selected value for the required field
				if (incomingModel.RecordSize == 0)
				{
					workingModel.RecordSize = 100;
					base.ModelState["RecordSize"].Errors.Clear();
				}
				else
				{
					workingModel.RecordSize = incomingModel.RecordSize;
				}
			}
			else
			{
				workingModel = (FixedMessageDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
				// Existing records take RecordSize as posted, including 0; the default of 100
				// applies only on creation.
				workingModel.RecordSize = incomingModel.RecordSize;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setMessageDefinitionProperties(incomingModel, workingModel, isNew);

			workingConfigModel = workingModel;
		}
		
		/// <summary>
		/// Derived messages do not read owner metadata for their display order, and the calculation
		/// fields are copied after the shared message setters.
		/// </summary>
		private void wireUpIncomingModel(DerivedMessageDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			bool isNew = false;
			DerivedMessageDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				isNew = true;
				// The owner must be a SensorInterfaceModel held in ConfigModels; a null ownerID,
				// or an owner of another type, throws here.
				var messageTypeID = ((SensorInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[(Guid)ownerID]).Name;
				workingModel = new DerivedMessageDefModel();
				workingModel.ID = Guid.NewGuid();
				// Every new derived message starts at display order 1, however many siblings the
				// owner already has.
				workingModel.DisplayOrder = (Int16)1;
			}
			else
			{
				workingModel = (DerivedMessageDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}
			setConfigModelProperties(incomingModel, workingModel);
			setMessageDefinitionProperties(incomingModel, workingModel, isNew);
			// SentenceLabel and the parameter list are assigned from the posted model itself,
			// unlike the NMEA overload, which resolves the selected reference.
			workingModel.SentenceLabel = incomingModel.SentenceLabel;
			workingModel.CalculationExpression = incomingModel.CalculationExpression;
			workingModel.CalculationParameters = incomingModel.CalculationParameters;
			// Each parameter whose base field ID is non-empty and present in ConfigModels gets the
			// stored DataFieldDefinitionModel as its ParameterBaseDataFieldDef. Parameters with an
			// empty or unknown ID keep whatever object was posted.
			foreach (CalculationParameterModel calcParam in incomingModel.CalculationParameters)
			{
				if (calcParam.ParameterBaseDataFieldDefId != Guid.Empty && _configRepository.WorkingDeviceConfiguration.ConfigModels.ContainsKey(calcParam.ParameterBaseDataFieldDefId))
				{
					calcParam.ParameterBaseDataFieldDef = (DataFieldDefinitionModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[calcParam.ParameterBaseDataFieldDefId];
				}
			}
			workingModel.CalculationFunctionCategoryName = incomingModel.CalculationFunctionCategoryName;
			workingModel.CalculationFunctionCategoryId = incomingModel.CalculationFunctionCategoryId;
			workingModel.CalculationFunctionName = incomingModel.CalculationFunctionName;
			workingModel.CalculationFunctionId = incomingModel.CalculationFunctionId;
			workingModel.IsEquation = incomingModel.IsEquation;
			workingModel.CalcFunctionArguments = incomingModel.CalcFunctionArguments;
			// A null CalculationFunctionId clears the function. Otherwise the ID is cast to int
			// and used as the key into ReferenceModel's CalculationFunctions, so the working model
			// holds the reference instance.
			workingModel.CalculationFunction = incomingModel.CalculationFunctionId == null ? null : ReferenceModel.Instance.CalculationFunctions[(int)incomingModel.CalculationFunctionId];
			workingModel.IsSamos = incomingModel.IsSamos;

			workingConfigModel = workingModel;
		}

		/// <summary>
		/// The data field overloads take a new field's display order from
		/// getNewdataFieldDefMetadata, use setDataFieldDefinitionProperties for shared field data,
		/// and pass no isNew flag.
		/// </summary>
		private void wireUpIncomingModel(DelimitedDataFieldDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			DelimitedDataFieldDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				string dataFieldName;
				Int16 displayOrder;

				getNewdataFieldDefMetadata((Guid)ownerID, out dataFieldName, out displayOrder);
				workingModel = new DelimitedDataFieldDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
				// need to clear the model errors if the default value is substituted for the none selected value for the required field
				if (incomingModel.DataFieldPosition == 0)
				{
					workingModel.DataFieldPosition = 1;
					base.ModelState["DataFieldPosition"].Errors.Clear();
				}
				else
				{
					workingModel.DataFieldPosition = incomingModel.DataFieldPosition;
				}
			}
			else
			{
				workingModel = (DelimitedDataFieldDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
				// Existing fields keep DataFieldPosition exactly as posted, with no default for 0.
				workingModel.DataFieldPosition = incomingModel.DataFieldPosition;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setDataFieldDefinitionProperties(incomingModel, workingModel);
			// LatLonDirectionFieldPosition is copied as posted for both new and existing fields.
			workingModel.LatLonDirectionFieldPosition = incomingModel.LatLonDirectionFieldPosition;
			workingConfigModel = workingModel;
		}

		/// <summary>
		/// On creation, the start and end positions are defaulted independently: a posted start of
		/// 0 becomes 1 and a posted end of 0 becomes 2, and each clears only its own ModelState
		/// entry. For example, start 0 with end 10 gives 1 and 10.
		/// </summary>
		private void wireUpIncomingModel(FixedDataFieldDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			FixedDataFieldDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				string dataFieldName;
				Int16 displayOrder;

				getNewdataFieldDefMetadata((Guid)ownerID, out dataFieldName, out displayOrder);
				workingModel = new FixedDataFieldDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
				// need to clear the model errors if the default value is substituted for the none selected value for the required field
				if (incomingModel.StartCharPosition == 0)
				{
					workingModel.StartCharPosition = 1;
					base.ModelState["StartCharPosition"].Errors.Clear();
				}
				else
				{
					workingModel.StartCharPosition = incomingModel.StartCharPosition;
				}

				if (incomingModel.EndCharPosition == 0)
				{
					workingModel.EndCharPosition = 2;
					base.ModelState["EndCharPosition"].Errors.Clear();
				}
				else
				{
					workingModel.EndCharPosition = incomingModel.EndCharPosition;
				}
			}
			else
			{
				workingModel = (FixedDataFieldDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
				workingModel.StartCharPosition = incomingModel.StartCharPosition;
				workingModel.EndCharPosition = incomingModel.EndCharPosition;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setDataFieldDefinitionProperties(incomingModel, workingModel);
			workingConfigModel = workingModel;
		}

		/// <summary>
		/// Derived data fields get no defaults. DataFieldPosition, LatLonDirectionFieldPosition,
		/// CalcResultName and SamosDesignator are copied as posted after the shared setters, for
		/// new and existing fields alike.
		/// </summary>
		private void wireUpIncomingModel(DerivedDataFieldDefModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			DerivedDataFieldDefModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				string dataFieldName;
				Int16 displayOrder;

				getNewdataFieldDefMetadata((Guid)ownerID, out dataFieldName, out displayOrder);
				workingModel = new DerivedDataFieldDefModel();
				workingModel.ID = Guid.NewGuid();
				workingModel.DisplayOrder = displayOrder;
			}
			else
			{
				workingModel = (DerivedDataFieldDefModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setDataFieldDefinitionProperties(incomingModel, workingModel);
			workingModel.DataFieldPosition = incomingModel.DataFieldPosition;
			workingModel.LatLonDirectionFieldPosition = incomingModel.LatLonDirectionFieldPosition;
			workingModel.CalcResultName = incomingModel.CalcResultName;
			workingModel.SamosDesignator = incomingModel.SamosDesignator;

			workingConfigModel = workingModel;
		}

		/// <summary>
		/// A physical device's display order comes from its siblings: a top-level device counts the
		/// other top-level devices with the same selected Type, and a child device counts its
		/// parent's images and child devices.
		/// </summary>
		private void wireUpIncomingModel(StandardPhysicalDeviceModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			StandardPhysicalDeviceModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				workingModel = new StandardPhysicalDeviceModel();
				workingModel.ID = Guid.NewGuid();

				// With no owner the device is top-level. If 2 top-level devices of the same Type
				// already exist, the order is 3, and it is written onto incomingModel.
				if (ownerID == null)
				{
					var physicalDevices = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Count(m => m is PhysicalDeviceModel && ((PhysicalDeviceModel)m).Type.SelectedRefModel.ID == ((PhysicalDeviceModel)incomingModel).Type.SelectedRefModel.ID);
					((PhysicalDeviceModel)incomingModel).DisplayOrder = (Int16)(physicalDevices + 1);
				}
				else
				{
					// Images and child devices share one ordering under a parent, so 2 images and
					// 1 child device give the new device order 4.
					var parentPhysDev = (PhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[(Guid)ownerID];
					((PhysicalDeviceModel)incomingModel).DisplayOrder = (Int16)(parentPhysDev.DeviceImages.Count() + parentPhysDev.ChildPhysicalDevices.Count() + 1);
				}
			}
			else
			{
				workingModel = (StandardPhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setPhysicalDeviceProperties(incomingModel, workingModel);
			workingConfigModel = workingModel;
		}

		/// <summary>
		/// Time servers are wired up the same way as standard physical devices; the protocol is
		/// then resolved, and the version and IP address are copied.
		/// </summary>
		private void wireUpIncomingModel(TimeServerModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			TimeServerModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				workingModel = new TimeServerModel();
				workingModel.ID = Guid.NewGuid();

				if (ownerID == null)
				{
					var physicalDevices = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Count(m => m is PhysicalDeviceModel && ((PhysicalDeviceModel)m).Type.SelectedRefModel.ID == ((PhysicalDeviceModel)incomingModel).Type.SelectedRefModel.ID);
					((PhysicalDeviceModel)incomingModel).DisplayOrder = (Int16)(physicalDevices + 1);
				}
				else
				{
					var parentPhysDev = (PhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[(Guid)ownerID];
					((PhysicalDeviceModel)incomingModel).DisplayOrder = (Int16)(parentPhysDev.DeviceImages.Count() + parentPhysDev.ChildPhysicalDevices.Count() + 1);
				}
			}
			else
			{
				workingModel = (TimeServerModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			setPhysicalDeviceProperties(incomingModel, workingModel);
			// need to clear the model errors if the default value is substituted for the none selected value for the required field
			if (incomingModel.TimeServerProtocol == null || incomingModel.TimeServerProtocol.ID == 0)
			{
				// This fallback runs after the new/existing branch, so it applies to existing time
				// servers too. First throws InvalidOperationException if no protocol named NTP
				// exists.
				workingModel.TimeServerProtocol = ReferenceModel.Instance.TimeServerProtocols.Values.First(p => p.Name == "NTP");
				base.ModelState["TimeServerProtocol"].Errors.Clear();
			}
			else
			{
				// A chosen protocol is looked up by its ID, so the working model holds
				// ReferenceModel's instance rather than the posted object.
				workingModel.TimeServerProtocol = ReferenceModel.Instance.TimeServerProtocols[incomingModel.TimeServerProtocol.ID];
			}
			workingModel.ProtocolVersion = incomingModel.ProtocolVersion;
			workingModel.IpAddress = incomingModel.IpAddress;

			workingConfigModel = workingModel;
		}

		/// <summary>
		/// Images always need an owner, because (Guid)ownerID throws on null. A parent with 3
		/// images gives the new image order 4; unlike in the physical device overloads, child
		/// devices are not counted.
		/// </summary>
		private void wireUpIncomingModel(DeviceImageModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
		{
			DeviceImageModel workingModel;

			if (incomingModel.ID == Guid.Empty)
			{
				workingModel = new DeviceImageModel();
				workingModel.ID = Guid.NewGuid();

				var parentPhysDev = (PhysicalDeviceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[(Guid)ownerID];
				workingModel.DisplayOrder = (Int16)(parentPhysDev.DeviceImages.Count() + 1);
			}
			else
			{
				workingModel = (DeviceImageModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
				workingModel.DisplayOrder = incomingModel.DisplayOrder;
			}

			setConfigModelProperties(incomingModel, workingModel);
			workingModel.DisplayName = incomingModel.DisplayName;

			workingConfigModel = workingModel;
		}

		/// <summary>
		/// Shared by every wireUpIncomingModel overload, this copies the four ConfigModel fields
		/// verbatim, with no defaults or null checks, so posted nulls overwrite stored values.
		/// </summary>
		private void setConfigModelProperties(ConfigModel incomingModel, ConfigModel workingModel)
		{
			workingModel.Ship = incomingModel.Ship;
			workingModel.Description = incomingModel.Description;
			workingModel.Comment = incomingModel.Comment;
			workingModel.Keywords = incomingModel.Keywords;
		}

		/// <summary>
		/// Copies the display name, enabled flag and display order from the posted sensor interface
		/// onto the working one.
		/// </summary>
		private void setSensorInterfaceProperties(SensorInterfaceModel incomingModel, SensorInterfaceModel workingModel)
		{
			if (workingModel.DisplayName != incomingModel.DisplayName)
			{
				workingModel.DisplayName = incomingModel.DisplayName;
			}
			workingModel.IsEnabled = incomingModel.IsEnabled;
			workingModel.DisplayOrder = incomingModel.DisplayOrder;
		}

		/// <summary>
		/// For an existing interface every serial setting is copied, and Parity, FlowControl and
		/// StopBits are looked up again by ID in ReferenceModel; these three must be non-null
		/// there, because their IDs are read without a check. For a new interface each unset value
		/// gets a default instead.
		/// </summary>
		private void setComInterfaceProperties(ComInterfaceModel incomingModel, ComInterfaceModel workingModel, bool incomingModelIsNew)
		{
			if (incomingModelIsNew != true)
			{
				workingModel.ComPort = incomingModel.ComPort;
				workingModel.Parity = ReferenceModel.Instance.Parities[incomingModel.Parity.ID];
				workingModel.FlowControl = ReferenceModel.Instance.FlowControls[incomingModel.FlowControl.ID];
				workingModel.StopBits = ReferenceModel.Instance.StopBits[incomingModel.StopBits.ID];
				workingModel.BaudRate = incomingModel.BaudRate;
				workingModel.DataBits = incomingModel.DataBits;
			}
			else
			{
				// A posted port of 0 means none was chosen, and getDefaultComPort supplies the
				// value instead.
				workingModel.ComPort = incomingModel.ComPort == 0 ? getDefaultComPort() : incomingModel.ComPort;
				// need to clear the model errors if the default value is substituted for the none selected value for the required field
				if (incomingModel.Parity == null || incomingModel.Parity.ID == 0)
				{
					// Each of these First lookups throws InvalidOperationException if
					// ReferenceModel has no entry with the expected name.
					workingModel.Parity = ReferenceModel.Instance.Parities.Values.First(p => p.Name == "None");
					base.ModelState["Parity"].Errors.Clear();
				}
				else
				{
					workingModel.Parity = ReferenceModel.Instance.Parities[incomingModel.Parity.ID];
				}
				if (incomingModel.FlowControl == null || incomingModel.FlowControl.ID == 0)
				{
					workingModel.FlowControl = ReferenceModel.Instance.FlowControls.Values.First(p => p.Name == "None");
					base.ModelState["FlowControl"].Errors.Clear();
				}
				else
				{
					workingModel.FlowControl = ReferenceModel.Instance.FlowControls[incomingModel.FlowControl.ID];
				}
				if (incomingModel.StopBits == null || incomingModel.StopBits.ID == 0)
				{
					workingModel.StopBits = ReferenceModel.Instance.StopBits.Values.First(b => b.Name == "1");
					base.ModelState["StopBits"].Errors.Clear();
				}
				else
				{
					workingModel.StopBits = ReferenceModel.Instance.StopBits[incomingModel.StopBits.ID];
				}
				// When posted as 0, the baud rate falls back to 9600 and the data bits fall back
				// to 8; any other posted value is kept.
				workingModel.BaudRate = incomingModel.BaudRate == 0 ? 9600 : incomingModel.BaudRate;
				workingModel.DataBits = incomingModel.DataBits == 0 ? 8 : incomingModel.DataBits;
			}
		}

		#endregion
		#endregion
	}
}
