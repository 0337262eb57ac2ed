/*
 * Builds a validation error tied to a configuration model, recording the model's ID and name, the
 * failing property, its message and severity. It also picks an icon path from the model's runtime
 * type. A null parent model gives an empty ID and the component name "Configuration".
 */
using System;
using System.ComponentModel.DataAnnotations;
using CALLAREL.Extensions;
using CALLAREL.Validation;

namespace CALLAREL.CFEModel.Models
{
	public class ConfigValidationError : ValidationError
	{
		public ConfigValidationError(ConfigModel parentModel, string propertyName, string errorMessage, ErrorLevel level)
		{
			// With no parent model, the error is attributed to the whole configuration, so errors
			// not tied to any model can still be created.
			if (parentModel == null)
			{
				ConfigModelID = Guid.Empty;
				ComponentName = "Configuration";
			}
			else
			{
				ConfigModelID = parentModel.ID;
				ComponentName = parentModel.Name;
			}

			PropertyName = propertyName;
			ErrorMessage = errorMessage;
			FriendlyName = propertyName.ExpandString();
			Level = level;

			// The type checks run in order and the first match wins. A null parent or an unlisted
			// model type leaves TypeImageUrl null.
			if (parentModel is DerivedInterfaceModel)
				TypeImageUrl = "/Content/images/Calculated.png";
			else if (parentModel is SensorInterfaceModel)
				TypeImageUrl = "/Content/images/SensorInterface.png";
			else if (parentModel is MessageDefinitionModel)
				TypeImageUrl = "/Content/images/MessageDef.png";
			else if (parentModel is DataFieldDefinitionModel)
				TypeImageUrl = "/Content/images/DataFieldDef.png";
			else if (parentModel is PhysicalDeviceModel)
				TypeImageUrl = "/Content/images/PhysicalDevice.png";
			else if (parentModel is DeviceImageModel)
				TypeImageUrl = "/Content/images/DeviceImage.png";
		}

		/// <summary>
		/// Holds Guid.Empty when no parent model was supplied.
		/// </summary>
		public Guid ConfigModelID { get; private set; }
		public string TypeImageUrl { get; set; }
	}
}
