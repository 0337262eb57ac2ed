using System.Linq;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Derived message class used to derive output message(s) (i.e. derived parameters) from several other inputs, both sensor and derived, from Addition, Multiplication, Difference, Division, and/or combinations of ther four.
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.Derived.DerivedBaseMessage" />
    public class DerivedArithmeticMessage : DerivedBaseMessage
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
