/*
 * Reference item for a math function. Load fills the base id, name and description, then the
 * function text and display name, which have no public setters.
 */
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.CFEModel.Models
{
    public class MathFunctionModel : RefModel
    {
        #region Properties

        public string CSharpFunction { get; private set; }
        public string DisplayName { get; private set; }

        #endregion

        #region Methods

        public void Load(int id, string name, string description, string cSharpFunction, string displayName)
        {
            this.Load(id, name, description);

            this.CSharpFunction = cSharpFunction;
            this.DisplayName = displayName;
        }

        #endregion
    }
}
