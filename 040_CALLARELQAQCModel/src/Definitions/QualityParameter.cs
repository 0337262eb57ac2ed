/*
 * Resolves one stored quality_parameter against a device configuration into the input a quality
 * definition reads. The parameter's input id points at a config model; by the parameter's own
 * input category the constructor decides whether that id fills the data field, device or message
 * base, looking up display names in the config where it can. QualityDefinition builds these in its
 * row constructor, and Equals compares the resulting base ids so whole definitions can be
 * compared.
 */
using System;
using System.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityParameter : QualityParameterBase
    {
        #region Properties

        public QualityParameter()
        {

        }

        public QualityParameter(quality_parameter parameter, DeviceConfigurationModel config)
        {
            // Without a config nothing is set here, so every value keeps whatever
            // QualityParameterBase gives it.
            if (config == null) return;

            QualityParameterId = parameter.quality_parameter_id;
            QualityFunctionParameterId = parameter.quality_function_parameter_id;
            QualityDefinitionId = parameter.quality_definition_id;
            // A parameter with no function parameter, as in a Custom definition, gets an empty
            // category name.
            QualityInputCategoryName = parameter.quality_function_parameter?.quality_input_category.quality_input_category_name ?? string.Empty;

            ParameterName = parameter.quality_parameter_name;
            ParameterDisplayName = parameter.quality_function_parameter == null ? parameter.quality_parameter_name : parameter.quality_function_parameter.display_name;
            // IsVariable uses the function parameter's category, while the switch below uses the
            // parameter's own quality_input_category; a parameter with no function parameter is
            // always variable.
            IsVariable = parameter.quality_function_parameter == null ||
                         parameter.quality_function_parameter.quality_input_category.quality_input_category_id == 1 ||
                         parameter.quality_function_parameter.quality_input_category.quality_input_category_id == 2 ||
                         parameter.quality_function_parameter.quality_input_category.quality_input_category_id == 5;

            DisplayOrder = 0;

            // parameter_input_id is the id of the referenced config model, used below both for the
            // lookups and as a base id.
            var categoryId = parameter.parameter_input_id;

            // The parameter's own category must be loaded, since its id picks the switch branch.
            var category = parameter.quality_input_category;
            BaseModel = new QAQCBaseModel
            {
                BaseModelId = categoryId,
                QualityInputCategoryId = category.quality_input_category_id,
                QualityInputCategoryName = category.quality_input_category_name
            };

            QualityInputCategory = new QualityInputCategory()
            {
                QualityInputCategoryId = category.quality_input_category_id,
                QualityInputCategoryName = category.quality_input_category_name
            };

            switch (QualityInputCategory.QualityInputCategoryId)
            {
                //HANDLING ALL DATA FIELD TYPES
                case 2:
                    {
                        // The message id stays Guid.Empty unless the referenced model is a data
                        // field with an owning message.
                        var messageBaseId = Guid.Empty;

                        //GET PHYSICAL DEVICE KEYVALUE PAIR FROM DC BY ID KEY
                        var field = config.ConfigModels.FirstOrDefault(c => c.Value.ID.Equals(categoryId));

                        //IF PHYSICAL DEVICE IS A DATA FIELD SET MESSAGE BASE ID AND NAME, DEVICE BASENAME, AND DATA FIELD BASENAME
                        if (field.Value is DataFieldDefinitionModel)
                        {
                            //GET MESSAGE RELATIONSHIP FROM DATA FIELD
                            var message = (field.Value as DataFieldDefinitionModel)
                                            .Relationships
                                            .Where(r => r.Type.Equals(RelationshipType.OwnedBy))
                                            .Select(y => y.RelatedConfigModel)
                                            .FirstOrDefault();

                            // The first OwnedBy relationship of the data field gives its message;
                            // with none, the id falls back to Guid.Empty and the name to empty.
                            messageBaseId = message?.ID ?? Guid.Empty;
                            ParameterMessageBaseName = message?.Name ?? string.Empty;
                            ParameterDataFieldBaseName = (field.Value as DataFieldDefinitionModel).DisplayName;
                            BaseModel.LatitudeFormat = (field.Value as DataFieldDefinitionModel).LatitudeFormat;
                            BaseModel.LongitudeFormat = (field.Value as DataFieldDefinitionModel).LongitudeFormat;
                        }
                        // If no config model matched, FirstOrDefault returned a default pair with
                        // a null Value, the type test failed, and the names used here keep their
                        // earlier values.
                        ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                        ParameterBaseMessage = new ParameterBase { ParameterBaseId = messageBaseId, ParameterBaseDisplayName = ParameterMessageBaseName };
                        // For a data field the input id fills the data field slot; for input id G
                        // the result is device empty, message the owning message, data field G.
                        ParameterBaseDataField = new ParameterBase { ParameterBaseId = categoryId, ParameterBaseDisplayName = ParameterDataFieldBaseName };
                    }
                    break;
                //HANDLING ALL MESSAGE TYPES
                case 5:
                    {

                        // For category 5 the input id also goes in the data field slot and the
                        // message id stays Guid.Empty; both names come from properties this
                        // constructor does not set.
                        Guid deviceBaseId = Guid.Empty;
                        ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                        ParameterBaseMessage = new ParameterBase { ParameterBaseId = deviceBaseId, ParameterBaseDisplayName = ParameterMessageBaseName };
                        ParameterBaseDataField = new ParameterBase { ParameterBaseId = categoryId, ParameterBaseDisplayName = ParameterDataFieldBaseName };
                    }
                    break;
                //HANDLING PHYSICAL DEVICE TYPES
                case 8:
                    {
                        //GET PHYSICAL DEVICE KEYVALUE PAIR FROM DC BY ID KEY
                        var device = config.ConfigModels.FirstOrDefault(c => c.Value.ID.Equals(categoryId));

                        //IF PHYSICAL DEVICE IS A DEVICE SET DEVICE ID AND NAME
                        ParameterDeviceBaseName = device.Value?.Name;

                        // With no matching model the device name is null; the device slot gets the
                        // input id and the other two slots are empty.
                        ParameterBaseDevice = new ParameterBase { ParameterBaseId = parameter.parameter_input_id, ParameterBaseDisplayName = ParameterDeviceBaseName };
                        ParameterBaseMessage = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                        ParameterBaseDataField = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    }
                    break;
                //HANDLING ELSE AS QUALITY DEFINITION (DEFAULT INPUT CATEGORY TYPE)
                default:
                    {
                        ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                        // Any other category files the input id as the message base.
                        ParameterBaseMessage = new ParameterBase { ParameterBaseId = categoryId, ParameterBaseDisplayName = ParameterMessageBaseName };
                        ParameterBaseDataField = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    }
                    break;
            }

            // Units are reset to id 0 with no symbol, and the parameter is marked valid.
            ParameterUnitsBase = new ParameterUnitsBase { UnitsId = 0, UnitsSymbol = string.Empty };
            IsValid = true;
        }

        #endregion

        #region Methods

        public override bool Equals(object y)
        {
            if (ReferenceEquals(this, y)) return true;
            var x = y as QualityParameter;

            if (x == null) return false;

            // Base ids and category ids are compared, not the base objects; this object's
            // category, message and device bases must be non-null, while the other object's data
            // field base may be null and then counts as Guid.Empty.
            return QualityDefinitionId == x.QualityDefinitionId &&
                   ParameterName == x.ParameterName &&
                   ParameterDisplayName == x.ParameterDisplayName &&
                   QualityInputCategory.QualityInputCategoryId.Equals(x.QualityInputCategory.QualityInputCategoryId) &&
                   ParameterBaseMessage.ParameterBaseId.Equals(x.ParameterBaseMessage.ParameterBaseId) &&
                   ParameterBaseDevice.ParameterBaseId.Equals(x.ParameterBaseDevice.ParameterBaseId) &&
                   ParameterBaseDataField.ParameterBaseId.Equals(x.ParameterBaseDataField?.ParameterBaseId ?? Guid.Empty);

        }

        public override int GetHashCode()
        {
            // Unlike Equals, the hash takes the hash of the whole base and category objects, and
            // any null one counts as 0.
            int qualityDefIdHash = QualityDefinitionId.GetHashCode();
            int baseMessageHash = ParameterBaseMessage == null ? 0 : ParameterBaseMessage.GetHashCode();
            int baseDataFieldHash = ParameterBaseDataField == null ? 0 : ParameterBaseDataField.GetHashCode();
            int inputCategoryHash = QualityInputCategory == null ? 0 : QualityInputCategory.GetHashCode();
            int baseDeviceHash = ParameterBaseDevice == null ? 0 : ParameterBaseDevice.GetHashCode();
            int displayNameHash = ParameterDisplayName == null ? 0 : ParameterDisplayName.GetHashCode();
            int parameterNameHash = ParameterName == null ? 0 : ParameterName.GetHashCode();

            return qualityDefIdHash ^ baseMessageHash ^ baseDataFieldHash ^ inputCategoryHash ^ baseDeviceHash ^ displayNameHash ^ parameterNameHash;
        }
        #endregion
    }

    public enum ParameterBaseType
    {
        PhysicalDevice, MessageDefinition, QualityDefinition
    }
}
