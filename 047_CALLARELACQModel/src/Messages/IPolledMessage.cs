namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Implemented by message definitions that must be requested rather than streamed, with a
    /// prompt to send and a polling position.
    /// </summary>
    public interface IPolledMessage
    {
        /// <summary>
        /// The read/write instructions to communicate with this message defintion.
        /// </summary>
        string           Prompt     { get; }
        /// <summary>
        /// A non-zero number that identifies the order this message type should be queried/polled in.
        /// </summary>
        int              QueueOrder { get; }
    }
}
