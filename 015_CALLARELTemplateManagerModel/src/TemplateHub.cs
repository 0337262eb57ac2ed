using System;
using System.Threading.Tasks;
using CALLAREL.SignalR;

namespace CALLAREL.TemplateManagerModel
{
    /// <summary>
    /// Template hub of custom templates
    /// Sends a message to clients when an item is added, deleted or updated
    /// </summary>
    public class TemplateHub : CallarelHub<TemplateHub>
	{

		#region "Logging"
		// Static
		private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
		#endregion

		#region "Methods to send messages to the client"
		/// <summary>
		/// Sends the template updated message to any listening hub clients
		/// </summary>
		/// <param name="templateId"></param>
		/// <returns></returns>
		public static Task OnTemplateUpdated(Guid templateId)
        {
			_logger.Trace("Sending TemplateUpdated {0}", templateId);
			return HubContext.Clients.Group(templateId.ToString("D")).OnTemplateUpdated(templateId);
        }
		/// <summary>
		/// Sends the template invalidated message to any listening hub clients
		/// </summary>
		/// <param name="templateId"></param>
		/// <returns></returns>
		public static Task OnTemplateInvalidated(Guid templateId)
        {
			_logger.Trace("Sending TemplateInvalidated {0}", templateId);
			return HubContext.Clients.Group(templateId.ToString("D")).OnTemplateInvalidated(templateId);
        }
		/// <summary>
		/// Sends the template deleted message to any listening hub clients
		/// </summary>
		/// <param name="templateId"></param>
		/// <returns></returns>
		public static Task OnTemplateDeleted(Guid templateId)
        {
			_logger.Trace("Sending TemplateDeleted {0}", templateId);
			// Only connections that called OpenTemplate for this id receive it.
			return HubContext.Clients.Group(templateId.ToString("D")).OnTemplateDeleted(templateId);
        }
		/// <summary>
		/// Sends the template added message to all hub clients
		/// </summary>
		/// <returns></returns>
		public static Task OnTemplateAdded(Guid templateId)
        {
			_logger.Trace("Sending TemplateAdded {0}", templateId);
			// A new template has no group yet, so this goes to every connected client rather than
			// to a template group.
			return HubContext.Clients.All.OnTemplateAdded(templateId);
        }
		#endregion

		#region"Methods to manage groups - one group per response template - that the client can join to get updates for a specific template"
		/// <summary>
		/// Listen for updates to the specified template
		/// </summary>
		/// <param name="templateId"></param>
		public void OpenTemplate(Guid templateId)
        {
			_logger.Trace("Sending TemplateOpen {0}", templateId);
			// Group names are the template id in "D" format, lowercase with hyphens. The Send
			// methods build the same string, so both sides must keep this format or messages will
			// not reach subscribers.
			Groups.Add(Context.ConnectionId, templateId.ToString("D"));
        }
		/// <summary>
		/// Stop listening for updates to the specified template
		/// </summary>
		/// <param name="templateId"></param>
		public void CloseTemplate(Guid templateId)
        {
			_logger.Trace("Sending TemplateClose {0}", templateId);
			// Must use the same "D" format as the senders, or this removes a group name that was
			// never joined. SignalR drops group membership on disconnect, so a client that
			// reconnects has to call OpenTemplate again.
			Groups.Remove(Context.ConnectionId, templateId.ToString("D"));
		}
		#endregion

	}
}
