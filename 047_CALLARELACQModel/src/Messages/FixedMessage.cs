using System;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary> 
    /// Class representing the message definition for Fixed Messages (as defined in the configuration). Handles both fixed length and no-length Fixed Messages.
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.BaseMessage" />
    public class FixedMessage : BaseMessage
    {
        /// <summary>
        /// Overridden ToString method used to convert this message into a string representation (used for debug and diagnostic purposes)
        /// </summary>
        /// <returns>String representation of this message (in the format: FIXED MESSAGE: {0} - {1})</returns>
        public override string ToString()
        {
            try
            {
                return "FIXED MESSAGE: " + this.Device.DetailedConfiguration.Name + " - " + this.MessageDefConfigModel.DisplayName;
            }
            catch { return "ERROR!!!!"; }
        }
    }
}
