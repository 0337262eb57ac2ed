/*
 * A reference entry for a calculation function with a category and a function name. Load sets the
 * base fields and then these two, and starts DisplayName equal to the name; DisplayName stays
 * settable afterwards.
 */
namespace CALLAREL.CFEModel.Models
{
    public class CalculationFunctionModel : RefModel
    {
        #region Class Properties

        public RefModel CalculationFunctionCategory { get; private set; }

        public string FunctionName { get; private set; }

        public string DisplayName { get; set; }

        #endregion
        #region Class Methods

        public void Load(int id, string name, string description, RefModel calculationFunctionCategory, string functionName)
        {
            this.Load(id, name, description);

            CalculationFunctionCategory = calculationFunctionCategory;
            FunctionName = functionName;
            DisplayName = name;

        }
        #endregion
    }
}
