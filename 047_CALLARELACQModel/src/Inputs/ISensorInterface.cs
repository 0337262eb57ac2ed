using CALLAREL.ACQModel.Messages;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace CALLAREL.ACQModel.Inputs
{
    /// <summary>
    /// Contract for a sensor connection. Implementations expose a connection state, a measured
    /// metrics object and a thread-safe set of message definitions keyed by their ID, so parsing
    /// threads can read the set while configuration changes add or remove entries.
    /// </summary>
    public interface ISensorInterface : IConfigurable
    {
        /// <summary>
        /// The dataMetrics assigned to this interface. 
        /// Can include the number of messages parsed, the number of message defintions registered on this interface, and the percentage of data received during the latest update window.
        /// </summary>
        /// <remarks>DataMetrics are not a configurable parameter, instead they are measured during data collection/parsing</remarks>
        DataMetrics                                       Metrics                { get; }
        /// <summary>
        /// A collection of all messages registered to this interface for parsing.
        /// </summary>
        /// <remarks>
        /// As a ConcurrentDictionary, recommended usage to safely modify the collection of Messages is through the methods provided in the ISensorInterface:
        /// ISensorInterface.AddMessage(IMessageDefinition)
        /// ISensorInterface.RemoveMessage(IMessageDefinition)
        /// ISensorInterface.UpdateMessage(IMessageDefinition)
        /// </remarks>
        ConcurrentDictionary<System.Guid, IMessageDefinition>        Messages               { get; }
        /// <summary>
        /// Enumerated state of the Connection of this Sensor Interface
        /// </summary>
        BaseSensorInterface.OpenStates OpenState { get; }

        /// <summary>
        /// Opens the interface connection to allow data transfer
        /// </summary>
        void Open();
        /// <summary>
        /// Closes the connection to the interface source.
        /// </summary>
        void Close();
        /// <summary>
        /// Closes, disposes, and reopens this interface
        /// </summary>
        /// <param name="secondsToDelay"></param>
        /// <returns></returns>
        Task<ISensorInterface> ResetInterface(int secondsToDelay = 0);




        /// <summary>
        /// Adds a message to the collection of messages handled by this interface.
        /// </summary>
        /// <param name="cfgModel"></param>
        void AddMessage(IMessageDefinition cfgModel);
        /// <summary>
        /// Removes a message from the collection of messages handled by this interface.
        /// </summary>
        /// <param name="cfgModel"></param>
        void RemoveMessage(IMessageDefinition cfgModel);

        /// <summary>
        /// Updates the collection of message definitions handled by this interface.
        /// </summary>
        /// <param name="cfgModel"></param>
        void UpdateMessage(IMessageDefinition cfgModel);
    }
}
