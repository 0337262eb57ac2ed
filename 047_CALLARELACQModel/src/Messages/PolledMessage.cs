using System;
using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.ACQModel.Inputs;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Interface that is implemented by all types of polled NMEA 0183 messages (that is Polled NMEA, Polled Fixed, Polled Delimited)
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.IMessageDefinition" />
    /// <seealso cref="CALLAREL.ACQModel.Messages.IConfigurable" />
    /// <seealso cref="System.IDisposable" />
    public interface IPolledMessage : IMessageDefinition, IConfigurable, IDisposable
    {
        /// <summary>
        /// Prompt to be sent to sensor by a polling interface
        /// </summary>
        string Prompt { get; }
        /// <summary>
        /// Polling order of the message. -1 means it is not configured.
        /// </summary>
        int QueueOrder { get; }
    }

    /// <summary>
    /// Class which provides wrapper methods/functionality (namely the Prompt/QueueOrder) that is present on all polled NMEA 0183 message types (Fixed, Delimited, and NMEA) for the system to call.
    /// This class is what is warpped around BaseMessage, NMEA183Message, etc when they are of type Polled
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    /// <seealso cref="CALLAREL.ACQModel.Messages.IMessageDefinition" />
    /// <seealso cref="CALLAREL.ACQModel.Messages.IConfigurable" />
    /// <seealso cref="CALLAREL.ACQModel.Messages.IPolledMessage" />
    public class PolledNMEA183Message : NMEA183Message, IPolledMessage
    {
        public string Prompt
        {
            get
            {
                return MessageDefConfigModel.PolledCommandPrompt;
            }
        }

        public int QueueOrder
        {
            get
            {
                return MessageDefConfigModel.PolledQueueOrder ?? -1; // default to -1
            }
        }

        /// <summary>
        /// Overridden ToString method used to convert this polled message into a string representation (used for debug and diagnostic purposes)
        /// </summary>
        /// <returns>String representation of this polled object (in the format: POLLED NMEA 0183 MESSAGE: {0} - {1})</returns>
        public override string ToString()
        {
            // Any failure, such as an unset Device, gives a fixed text so diagnostics never throw.
            try
            {
                return $"POLLED NMEA 0183 MESSAGE: {this.Device.DetailedConfiguration.Name} - {this.MessageDefConfigModel.DisplayName}";
            }
            catch { return "ERROR!!!!"; }
        }
    }

    public class PolledDelimitedMessage : DelimitedMessage, IPolledMessage
    {
        public string Prompt
        {
            get
            {
                return MessageDefConfigModel.PolledCommandPrompt;
            }
        }

        public int QueueOrder
        {
            get
            {
                return MessageDefConfigModel.PolledQueueOrder ?? -1;    // -1 default value
            }
        }

        /// <summary>
        /// Overridden ToString method used to convert this polled message into a string representation (used for debug and diagnostic purposes)
        /// </summary>
        /// <returns>String representation of this polled object (in the format: POLLED DELIMITED MESSAGE: {0} - {1})</returns>
        public override string ToString()
        {
            try
            {
                return $"POLLED DELIMITED MESSAGE: {this.Device.DetailedConfiguration.Name} - {this.MessageDefConfigModel.DisplayName}";
            }
            catch { return "ERROR!!!!"; }
        }
    }

    public class PolledFixedMessage : FixedMessage, IPolledMessage
    {
        public string Prompt
        {
            get
            {
                return MessageDefConfigModel.PolledCommandPrompt;
            }
        }

        public int QueueOrder
        {
            get
            {
                return MessageDefConfigModel.PolledQueueOrder ?? -1;    // -1 default value
            }
        }

        /// <summary>
        /// Overridden ToString method used to convert this polled message into a string representation (used for debug and diagnostic purposes)
        /// </summary>
        /// <returns>String representation of this polled object (in the format: POLLED FIXED MESSAGE: {0} - {1})</returns>
        public override string ToString()
        {
            try
            {
                return $"POLLED FIXED MESSAGE: {this.Device.DetailedConfiguration.Name} - {this.MessageDefConfigModel.DisplayName}";
            }
            catch { return "ERROR!!!!"; }
        }
    }
}
