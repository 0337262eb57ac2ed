/*
 * Sends a manual message with its source and category to Clients.All of HubContext, after logging
 * it. The instance method ManualMessage only forwards to the static OnManualMessage.
 */
using System;
using NLog;
using CALLAREL.SignalR;
using System.Threading.Tasks;

namespace CALLAREL.SystemConfigModel
{
    public class ManualMessageHub : CallarelHub<ManualMessageHub>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static Task OnManualMessage(Guid source, string message, string category)
        {
            // The placeholders are filled in argument order: category, then message, then source.
            Logger.Info("Publish message sent to clients, id: {0}/{1} by {2}", category, message, source);
            return HubContext.Clients.All.OnManualMessage(source, message, category);
        }

        public void ManualMessage(Guid source, string message, string category)
        {
            // The returned task is dropped, so this returns without waiting for the send to
            // finish.
            OnManualMessage(source, message, category);
        }
    }
}
