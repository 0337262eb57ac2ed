/*
 * Base for a quality parameter: one named input of a quality definition, resolved from a DAL
 * quality_parameter row against a device configuration into ParameterBase references for device,
 * message and data field. The references that do not apply to the input category hold Guid.Empty.
 * The row constructor first copies the identity and naming fields, then builds BaseModel and
 * QualityInputCategory from the row's input category, and finally chooses a switch case by
 * category to look up the referenced config model. Equals and GetHashCode use the definition id,
 * the names, the category id and the three reference ids.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    using CFEDAL = CALLAREL.LORRAZO.DAL;
    using System;
    using System.Linq;

    using CALLAREL.CFEModel.Models;

    public abstract class QualityParameterBase
    {
        /// <summary>
        /// Starts with an empty BaseModel, marks the parameter valid and sets units to id 0 with an
        /// empty symbol, overriding ParameterUnitsBase's own default. The three ParameterBase
        /// references and QualityInputCategory stay null, which GetHashCode tolerates.
        /// </summary>
        protected QualityParameterBase()
        {
            BaseModel = new QAQCBaseModel();
            IsValid = true;
            ParameterUnitsBase = new ParameterUnitsBase { UnitsId = 0, UnitsSymbol = string.Empty };
        }

 

        /// <summary>
        /// The row's quality_function_parameter may be null, and the code falls back in that case.
        /// However, parameter.quality_input_category and parameter.quality_definition are
        /// dereferenced directly. config is consulted only in the DataField, QualityDataField and
        /// TimeServer cases.
        /// </summary>
        protected QualityParameterBase(CFEDAL.quality_parameter parameter, DeviceConfigurationModel config)
        {
            #region Assigned Properties
            QualityParameterId = parameter.quality_parameter_id;
            QualityFunctionParameterId = parameter.quality_function_parameter_id;
            QualityDefinitionId = parameter.quality_definition_id;
            QualityInputCategoryName = parameter.quality_function_parameter?.quality_input_category.quality_input_category_name ?? string.Empty;
            ParameterName = parameter.quality_parameter_name;
            // Without a function parameter, the display name falls back to the row's own parameter
            // name.
            ParameterDisplayName = parameter.quality_function_parameter == null ? parameter.quality_parameter_name : parameter.quality_function_parameter.display_name;
            // A parameter counts as variable when it has no function parameter, or when its
            // function parameter's category is Message, DataField or QualityDataField. Any other
            // category, such as TimeServer, gives false.
            IsVariable = parameter.quality_function_parameter == null ||
                parameter.quality_function_parameter.quality_input_category.quality_input_category_id == (int)QualityInputCategories.Message ||
                parameter.quality_function_parameter.quality_input_category.quality_input_category_id == (int)QualityInputCategories.DataField ||
                parameter.quality_function_parameter.quality_input_category.quality_input_category_id == (int)QualityInputCategories.QualityDataField;
            var qualityFunctionId = parameter.quality_definition.quality_function_id;
            DisplayOrder = 0;
            #endregion

            Guid parameter_input_id = parameter.parameter_input_id;

            CFEDAL.quality_input_category inputcategory = parameter.quality_input_category;

            #region BaseModel
            // BaseModel and QualityInputCategory take the row's own input category, while the
            // switch below may use the function parameter's category instead.
            BaseModel = new QAQCBaseModel()
            {
                BaseModelId = parameter_input_id,
                QualityInputCategoryId = inputcategory.quality_input_category_id,
                QualityInputCategoryName = inputcategory.quality_input_category_name,
            };
            #endregion


            QualityInputCategory = new QualityInputCategory
            {
                QualityInputCategoryId = inputcategory.quality_input_category_id,
                QualityInputCategoryName = inputcategory.quality_input_category_name
            };
            // The function parameter's category wins when present; otherwise the row's own
            // category decides. For example, a row whose own category is Message but whose
            // function parameter says DataField takes the DataField branch.
            switch (parameter.quality_function_parameter?.quality_input_category_id ?? inputcategory.quality_input_category_id)
            {
                // Finds the config model whose ID equals the input id. When it is a
                // DataFieldDefinitionModel, its first OwnedBy relationship gives the owning
                // message's id and name. Otherwise messageId stays Guid.Empty and
                // ParameterMessageBaseName keeps its current value.
                case (int)QualityInputCategories.DataField:
                    Guid messageId = Guid.Empty;
                    var field_input = config.ConfigModels.FirstOrDefault(c => c.Value.ID == parameter_input_id);

                    if (field_input.Value is DataFieldDefinitionModel)
                    {
                        var field = field_input.Value as DataFieldDefinitionModel;
                        var message = field.Relationships.Where(r => r.Type == RelationshipType.OwnedBy).Select(y => y.RelatedConfigModel).FirstOrDefault();
                        messageId = message?.ID ?? Guid.Empty;
                        ParameterMessageBaseName = message?.Name ?? string.Empty;
                    }
                    // The device reference is empty, the message reference points at the owner
                    // found above, and the data field reference holds the input id.
                    ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    ParameterBaseMessage = new ParameterBase { ParameterBaseId = messageId, ParameterBaseDisplayName = ParameterMessageBaseName };
                    ParameterBaseDataField = new ParameterBase { ParameterBaseId = parameter_input_id, ParameterBaseDisplayName = ParameterDataFieldBaseName };
                    break;
                // Same lookup as DataField, but the config model must be a QualityDatafield. A
                // missing or differently typed match leaves the message id empty.
                case (int)QualityInputCategories.QualityDataField:
                    Guid messageId1 = Guid.Empty;
                    var field_output = config.ConfigModels.FirstOrDefault(c => c.Value.ID == parameter_input_id);
                    if (field_output.Value != null && field_output.Value is QualityDatafield)
                    {
                        var field = field_output.Value as QualityDatafield;
                        var message = field.Relationships.Where(r => r.Type == RelationshipType.OwnedBy).Select(y => y.RelatedConfigModel).FirstOrDefault();
                        messageId1 = message?.ID ?? Guid.Empty;
                        ParameterMessageBaseName = message?.Name ?? string.Empty;
                    }
                    ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    ParameterBaseMessage = new ParameterBase { ParameterBaseId = messageId1, ParameterBaseDisplayName = ParameterMessageBaseName };
                    ParameterBaseDataField = new ParameterBase { ParameterBaseId = parameter_input_id, ParameterBaseDisplayName = ParameterDataFieldBaseName };
                    break;
                // The input is treated as the device itself. Its id and the matching config
                // model's name, or null when none matches, go in the device reference, and the
                // message and data field references are empty.
                case (int)QualityInputCategories.TimeServer:
                    var device_input = config.ConfigModels.FirstOrDefault(c => c.Value.ID == parameter_input_id);
                    ParameterDeviceBaseName = device_input.Value?.Name;
                    ParameterBaseDevice = new ParameterBase { ParameterBaseId = parameter_input_id, ParameterBaseDisplayName = ParameterDeviceBaseName };
                    ParameterBaseMessage = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    ParameterBaseDataField = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    break;
                // Every other category, Message included, treats the input id as a message id and
                // leaves the device and data field references empty.
                default:
                    ParameterBaseDevice = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    ParameterBaseMessage = new ParameterBase { ParameterBaseId = parameter_input_id, ParameterBaseDisplayName = ParameterMessageBaseName };
                    ParameterBaseDataField = new ParameterBase { ParameterBaseId = Guid.Empty, ParameterBaseDisplayName = string.Empty };
                    break;
            }

            // Units are reset to id 0 with an empty symbol here as well, so both constructors
            // start from the same units.
            ParameterUnitsBase = new ParameterUnitsBase { UnitsId = 0, UnitsSymbol = string.Empty };

            IsValid = true;
        }

        #region Properties

        public QualitySeverity QualitySeverity { get; set; }

        public QualityInputCategory QualityInputCategory { get; set; }

        public ParameterBase ParameterBaseMessage { get; set; }

        public ParameterBase ParameterBaseDataField { get; set; }

        public ParameterBase ParameterBaseDevice { get; set; }

        public ParameterUnitsBase ParameterUnitsBase { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public Guid QualityParameterId { get; set; }

        public int? QualityFunctionParameterId { get; set; }

        public string ParameterName { get; set; }

        public string ParameterDisplayName { get; set; }

        public ParameterBaseType ParameterBaseType { get; set; }

        public string ParameterMessageBaseName { get; set; }

        public string ParameterDataFieldBaseName { get; set; }

        public string ParameterDeviceBaseName { get; set; }

        public int ParameterPosition { get; set; }

        public int DisplayOrder { get; set; }

        public QAQCBaseModel BaseModel { get; set; }

        public bool IsVariable { get; set; }

        /// <summary>
        /// Both constructors set this to true, and nothing here sets it to false.
        /// </summary>
        public bool IsValid { get; set; }

        public string QualityInputCategoryName { get; set; }

        #endregion



        /// <summary>
        /// Only a QualityParameter can compare equal; anything else, including null, gives false.
        /// Seven values must all match: the definition id, parameter name, display name, input
        /// category id, and the message, device and data field reference ids. A null data field
        /// reference on the other object is treated as Guid.Empty.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) // z.Equals(z) = true
                return true;

            bool rValue;
            QualityParameter that = obj as QualityParameter;
            if (that == null) // z.Equals(null) = false 
                rValue = false;
            else
            {
                if (QualityDefinitionId == that.QualityDefinitionId)
                    if (ParameterName == that.ParameterName) // x = y => (y = x)
                        if (ParameterDisplayName == that.ParameterDisplayName)
                            if (QualityInputCategory.QualityInputCategoryId.Equals(that.QualityInputCategory.QualityInputCategoryId)) // x = y, y = z => x = z
                                if (ParameterBaseMessage.ParameterBaseId.Equals(that.ParameterBaseMessage.ParameterBaseId))
                                    if (ParameterBaseDevice.ParameterBaseId.Equals(that.ParameterBaseDevice.ParameterBaseId))
                                        if (ParameterBaseDataField.ParameterBaseId.Equals(that.ParameterBaseDataField?.ParameterBaseId ?? Guid.Empty))
                                            rValue = true;
                                        else
                                            rValue = false;
                                    else
                                        rValue = false;
                                else
                                    rValue = false;
                            else
                                rValue = false;
                        else
                            rValue = false;
                    else
                        rValue = false;
                else
                    rValue = false;
            }
            return rValue;

        }

        /// <summary>
        /// XORs hashes of the same seven values that Equals compares, with each null part
        /// contributing 0. ParameterBase and QualityInputCategory hash by id alone, so parameters
        /// equal under Equals feed the same id-based parts into the hash.
        /// </summary>
        public override int GetHashCode()
        {
            int code1 = QualityDefinitionId.GetHashCode();
            int code2 = ParameterBaseMessage == null ? 0 : ParameterBaseMessage.GetHashCode();
            int code3 = ParameterBaseDataField == null ? 0 : ParameterBaseDataField.GetHashCode();
            int code4 = QualityInputCategory == null ? 0 : QualityInputCategory.GetHashCode();
            int code5 = ParameterBaseDevice == null ? 0 : ParameterBaseDevice.GetHashCode();
            int code6 = ParameterDisplayName == null ? 0 : ParameterDisplayName.GetHashCode();
            int code7 = ParameterName == null ? 0 : ParameterName.GetHashCode();
            return code1 ^ code2 ^ code3 ^ code4 ^ code5 ^ code6 ^ code7;
        }
    }
}
