/*
 * Logs each notification and then broadcasts its title, message and display style to every
 * connected client through the hub's client proxy.
 */
using CALLAREL.SignalR;
using System.Collections.Concurrent;

namespace CALLAREL.NotificationModel
{
    public class NotificationHub : CallarelHub<NotificationHub>
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public NotificationHub()
            : base()
        {
        }

        public void NewNotification(string title, string message, NotificationDisplayStyle displayStyle)
        {
            _logger.Info($"Notification: title='{title}'   message='{message}'.");
            // The display style is sent as its integer value, so POPUPBOX goes out as 2.
            Clients.All.NewNotification(title, message, (int)displayStyle);
        }

        public void Dispose()
        { }
    }

}
