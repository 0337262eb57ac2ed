using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Message class representing the Derived Average Message (AND MIN/AX). Used for any calculation necessitating the output value be the result of averaging one or more inputs.
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.Derived.DerivedBaseMessage" />
    public class DerivedAverageMessage : DerivedBaseMessage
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
