using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ACQModel.Inputs;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Base class which provides base functionality for delimited messages of any type (does not provide functionality for termination char, etc)
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.BaseMessage" />
    public class DelimitedMessage : BaseMessage
    {
        /// <summary>
        /// List of char splitters used to identify the end of a packet for DelimitedMessage
        /// </summary>
        protected char[] Splitters { get; set; }

        /// <summary>
        /// Re-read from configuration on each call. Splitters holds the snapshot taken at setup.
        /// </summary>
        public IEnumerable<int> DelimiterAsciiCodes
        {
            get
            {
                return MessageDefConfigModel.Delimiters.Select(curDelimiter => (int)curDelimiter.CharAsciiCode);
            }
        }

        #region Message Create/Destruct
        /// <summary>
        /// Method used to assign the message data object, by parsing the incoming configuration model into a message definition model
        /// </summary>
        protected override void SetupMessage()
        {
            base.SetupMessage();

            // Ascii codes become the split characters used when breaking a record into fields.
            this.Splitters = DelimiterAsciiCodes.Select(curDelimiter => (char)curDelimiter).ToArray();
        }
        #endregion Message Create/Destruct
    }
}
