/*
 * Pairs a received message with the port interface and settings it was detected under.
 */
namespace CALLAREL.AutoDetectModel
{
	public class MessageInterfaceMessage
	{
		public IMessageInterface MessageInterface { get; set; }
		public IMessageInterfaceSettings InterfaceSettings { get; set; }
		public ReceivedMessage Message { get; set; }
	}
}
