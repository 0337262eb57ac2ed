using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Message class which represents Custom Derived Messages (This is the Retained [old name] Custom Type). Custom types allow you to create a Java script that uses Source Input Parameters
    /// to derive Output Parameters. This custom type fundamentally defines your way of defining how the script is to be conducted.
    /// </summary>
    public class DerivedCustomMessage : DerivedBaseMessage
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
