/*
 * Copies one quality_function_parameter row: the parameter's id, names, default value,
 * description, position, whether it is required, its input category and its function. The row's
 * quality_input_category navigation must be loaded, and the value type is kept only as an id
 * inside a new QualityInputValueType.
 */
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityFunctionParameter
    {
        #region Properties

        /// <summary>
        /// The empty constructor leaves every property at its default: zeros, false and null.
        /// </summary>
        public QualityFunctionParameter()
        {

        }

        public QualityFunctionParameter(quality_function_parameter qualityFunctionParameter)
        {
            QualityFunctionParameterId = qualityFunctionParameter.quality_function_parameter_id;
            QualityParameterName = qualityFunctionParameter.quality_parameter_name;
            QualityParameterDisplayName = qualityFunctionParameter.display_name;
            QualityParameterDefaultValue = qualityFunctionParameter.default_value;
            QualityParameterDescription = qualityFunctionParameter.description;
            // This is the same position value that QualityDefinition orders its parameters by.
            QualityParameterPosition = qualityFunctionParameter.quality_parameter_position;
            QualityParameterIsRequired = qualityFunctionParameter.is_required;
            QualityInputCategoryId = qualityFunctionParameter.quality_input_category.quality_input_category_id;
            QualityInputCategoryName = qualityFunctionParameter.quality_input_category.quality_input_category_name;
            QualityFunctionId = qualityFunctionParameter.quality_function_id;
            
            // Only the id is set on the value type; any other member keeps its default.
            QualityInputValueType = new QualityInputValueType
            {
                ValueTypeId = qualityFunctionParameter.value_type_id
            };
        }

        public int QualityFunctionParameterId  { get;set;}

        public int QualityInputCategoryId { get; set; }

        public string QualityInputCategoryName { get; set; }

        public int QualityFunctionId { get; set; }

        public string QualityParameterName { get; set; }

        public string QualityParameterDisplayName { get; set; }

        public string QualityParameterDefaultValue { get; set; }

        public string QualityParameterDescription { get; set; }

        public int QualityParameterPosition { get; set; }

        public bool QualityParameterIsRequired { get; set; }

        public QualityInputValueType QualityInputValueType { get; set; }
        #endregion
    }
}
