using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Derived message class that is based off a single input parameter, a sensor parameter, output variables, and two coefficients for manipulation
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.Derived.DerivedBaseMessage" />
    public class DerivedLinearEqMessage : DerivedBaseMessage
    {
        /// <summary>
        /// Method used to assign the data calculation object, by parsing the incoming configuration model into a data calculation configuration model
        /// </summary>
        protected override void SetupMessage()
        {
            base.SetupMessage();
        }
    }
}
