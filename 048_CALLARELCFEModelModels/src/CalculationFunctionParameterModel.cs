/*
 * A reference entry for one parameter of a calculation function. It records the owning function,
 * its position, units type, series and data-field flags, display name and an optional data-field
 * category. Load fills all of these at once, after the base id, name and description.
 */
namespace CALLAREL.CFEModel.Models
{
    public class CalculationFunctionParameterModel : RefModel
    {
        #region Class Properties

        public CalculationFunctionModel CalculationFunction { get; private set; }

        public short ParameterPosition { get; private set; }

        public RefModel UnitsType { get; private set; }

        #endregion
        #region Class Methods

        public void Load(int id, string name, string description, CalculationFunctionModel calculationFunction, 
            short parameterPosition, RefModel unitsType, bool isSeries, bool isDatafield, string displayName, int? dataFieldCatID)
        {
            this.Load(id, name, description);

            CalculationFunction = calculationFunction;
            ParameterPosition = parameterPosition;
            UnitsType = unitsType;
            IsSeries = isSeries;
            IsDataField = isDatafield;
            // ParameterName receives the same name passed to the base Load, so both hold the same
            // text until one of them is set separately.
            ParameterName = name;
            ParameterDisplayName = displayName;
            DataFieldCategoryID = dataFieldCatID;
        }

        public bool IsSeries { get; set; }
        public bool IsDataField { get; set; }
        public string ParameterName { get; set; }
        public string ParameterDisplayName { get; set; }

        public int? DataFieldCategoryID { get; set; }

        #endregion
    }
}
