/*
 * One argument value a quality definition gives to a parameter of its function, with the
 * parameter's names, units, severity and whether it is variable. It is built from a
 * quality_function_argument row, and QualityDefinition sorts a list of these and compares it item
 * by item through Equals.
 */
using System;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityFunctionArgument
    {
        #region Properties

        public QualityFunctionArgument()
        {
            IsValid = true;
            // A new argument starts with units id 2 and a severity of id 0 with an empty name.
            ParameterUnitsBase = new ParameterUnitsBase { UnitsId = 2 };
            QualitySeverity = new QualitySeverity { QualitySeverityId = 0, QualitySeverityName = string.Empty };
        }

        public QualityFunctionArgument(quality_function_argument argument)
        {
            // The null-conditional reads let a row with no severity give a severity whose id and
            // name are null; the function parameter, its input category and the units must be
            // loaded.
            QualitySeverity = new QualitySeverity
            {
                QualitySeverityId = argument.quality_severity?.quality_severity_id,
                QualitySeverityName = argument.quality_severity?.quality_severity_name
            };
            // IsSeverityDependent and MatchFieldUnits come from the function parameter, not from
            // the argument row itself.
            IsSeverityDependent = argument.quality_function_parameter.is_severity_dependent;
            QualityDefinitionId = argument.quality_definition_id;
            FunctionParameterId = argument.quality_function_parameter_id;
            ArgumentValue = argument.quality_argument_value;
            ArgumentId = argument.quality_function_argument_id;
            ParameterName = argument.quality_function_parameter.quality_parameter_name;
            ParameterDisplayName = argument.quality_function_parameter.display_name;
            ParameterDescription = argument.quality_function_parameter.description;

            // Input category ids 1, 2 and 8 mark the argument as variable; QualityParameter uses
            // 1, 2 and 5 for the same flag.
            IsVariable = argument.quality_function_parameter.quality_input_category.quality_input_category_id == 1 ||
                         argument.quality_function_parameter.quality_input_category.quality_input_category_id == 2 ||
                         argument.quality_function_parameter.quality_input_category.quality_input_category_id == 8;

            IsValid = true;
            MatchFieldUnits = argument.quality_function_parameter.match_field_units;

            // The units symbol goes into ParameterUnitsBase; the UnitsSymbol property on this
            // class is not set here.
            ParameterUnitsBase = new ParameterUnitsBase()
            {
                UnitsId = argument.units_id,
                UnitsSymbol = argument.units.units_symbol
            };
        }

        public QualitySeverity QualitySeverity { get; set; }

        public ParameterUnitsBase ParameterUnitsBase { get; set; }

        public bool IsVariable { get; set; }

        public bool IsValid { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public Guid ArgumentId { get; set; }

        public int FunctionParameterId { get; set; }

        public string ArgumentValue { get; set; }

        public bool IsSeverityDependent { get; set; }

        public string ParameterName { get; set; }

        public string ParameterDisplayName { get; set; }

        public string ParameterDescription { get; set; }

        public bool MatchFieldUnits { get; set; }

        public string UnitsSymbol { get; set; }

        public int ParameterPosition { get; set; }
        #endregion

        #region Methods

        public override bool Equals(object y)
        {
            if (ReferenceEquals(this, y)) return true;
            if (y == null) return false;

            // A non-argument object makes the cast null and throws. Severity is compared with
            // Equals because QualitySeverity overrides Equals but not the operator.
            return (QualityDefinitionId == (y as QualityFunctionArgument).QualityDefinitionId) &&
                (ArgumentId == (y as QualityFunctionArgument).ArgumentId) &&
                (ArgumentValue == (y as QualityFunctionArgument).ArgumentValue) &&
                Equals(QualitySeverity, (y as QualityFunctionArgument).QualitySeverity) &&
                (FunctionParameterId == (y as QualityFunctionArgument).FunctionParameterId);

        }

        public override int GetHashCode()
        {
            // The hash uses the same five members that Equals compares, and severity contributes
            // only its id's hash, matching how QualitySeverity compares. QualitySeverity must be
            // non-null, as both constructors ensure.
            int qualityDefHash = QualityDefinitionId.GetHashCode();
            int parameterId = ArgumentId.GetHashCode();
            int valueHash = ArgumentValue == null ? 0 : ArgumentValue.GetHashCode();
            int functionParameterHash = FunctionParameterId.GetHashCode();
            int severityHash = QualitySeverity.GetHashCode();

            return qualityDefHash ^ parameterId ^ valueHash ^ functionParameterHash ^ severityHash;
        }
        #endregion
    }
}
