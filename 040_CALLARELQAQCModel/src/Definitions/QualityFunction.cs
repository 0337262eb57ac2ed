/*
 * Describes a quality function and the named inputs it expects. A DAL-row constructor fills the
 * id, name and parameter list, and the remaining lists and the expression are set only through
 * their properties.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    using CFEDAL = CALLAREL.LORRAZO.DAL;
    using System.Collections.Generic;
    using System.Linq;

    public class QualityFunction
    {

        public QualityFunction()
        { }

        /// <summary>
        /// Each DAL parameter row becomes a QualityFunctionParameter through its own constructor.
        /// QualityFunctionArguments, QualityExpression and QualityParameters stay null here.
        /// </summary>
        public QualityFunction(CFEDAL.quality_function qualityFunction)
        {
            QualityFunctionId = qualityFunction.quality_function_id;
            QualityFunctionName = qualityFunction.quality_function_name;
            QualityFunctionParameters = qualityFunction.quality_function_parameter.Select(p => new QualityFunctionParameter(p)).ToList();
        }

        public string QualityFunctionName { get; set; }

        public List<QualityFunctionArgument> QualityFunctionArguments { get; set; }

        public List<QualityFunctionParameter> QualityFunctionParameters { get; set; }

        public int QualityFunctionId { get; set; }

        public string QualityExpression { get; set; }

        public List<QualityParameter> QualityParameters { get; set; }
    }

    /// <summary>
    /// Copies only the parameter name and display name from its DAL row.
    /// </summary>
    public class QualityFunctionParameter
    {
        public QualityFunctionParameter()
        { }

        public QualityFunctionParameter(CFEDAL.quality_function_parameter parameter)
        {
            ParameterName = parameter.quality_parameter_name;
            DisplayName = parameter.display_name;
        }

        public string ParameterName { get; set; }

        public string DisplayName { get; set; }
    }
}
