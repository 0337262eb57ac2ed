using CALLAREL.ACQModel.Messages;

namespace CALLAREL.Extensions
{
    /// <summary>
    /// The part of CALLAREL.Extensions that needs the ACQ message definitions.
    /// </summary>
    public static class MessageDefinitionExtensions
    {
        /// <summary>
        /// The display name of the configuration the message definition runs.
        /// </summary>
        public static string GetDisplayName(this IMessageDefinition messageDefinition)
        {
            return messageDefinition.DetailedConfiguration.GetDisplayName();
        }
    }
}
