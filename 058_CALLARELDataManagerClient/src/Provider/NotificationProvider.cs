using CALLAREL.NotificationModel;
using System.Threading.Tasks;

namespace CALLAREL.DataManager.Client.Provider
{
    /// <summary>
    /// Sends notifications to the notification hub, which passes them on to every client with
    /// NewNotification.
    /// </summary>
    public class NotificationProvider : DataClient
    {
        public NotificationProvider(string clientName, string baseUrl = "https://localhost", string hubName = "NotificationHub")
            : base(baseUrl, hubName, clientName)
        {
        }

        public Task SendNewNotificationAsync(string title, string message, NotificationDisplayStyle displayStyle)
        {
            return Hub.Invoke("NewNotification", title, message, displayStyle);
        }

        /// <summary>
        /// Does not wait for the hub; a failed send is logged.
        /// </summary>
        public void SendNewNotification(NotificationMessage notification)
        {
            SendNewNotificationAsync(notification.Title, notification.TxtMessage, notification.DisplayStyle)
                .ContinueWith(t => Logger.Error(t.Exception.GetBaseException(), $"{_instanceIdentifier} could not send notification '{notification.Title}'."),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
