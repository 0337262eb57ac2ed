using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System.Linq;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Derived message class that is used to derive three True Wind parameters (Speed, Angle Relative To True North, and Angle Relative To Bow) from several input parameters, both sensor provided and derived.
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.Derived.DerivedBaseMessage" />
    public class DerivedTrueWindMessage : DerivedBaseMessage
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
