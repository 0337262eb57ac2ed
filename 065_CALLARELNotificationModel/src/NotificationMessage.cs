/*
 * Defines the serialisable notification payload and the display styles it can carry.
 */
using System.Runtime.Serialization;

namespace CALLAREL.NotificationModel
{
    public enum NotificationDisplayStyle
    {
        NOTIFY = 1,
        /// <summary>
        /// POPUPBOX and AUDIO become 2 and 3 by counting on from NOTIFY = 1. No member equals 0, so
        /// a default, unset style matches none of them.
        /// </summary>
        POPUPBOX,
        AUDIO
    }

    [DataContractAttribute]
    public class NotificationMessage
    {
        [DataMemberAttribute]
        public string Title { get; set; }

        [DataMemberAttribute]
        public string TxtMessage { get; set; }

        [DataMemberAttribute]
        public NotificationDisplayStyle DisplayStyle { get; set; }

        public NotificationMessage()
        {
        }

        public NotificationMessage(string title, string text, NotificationDisplayStyle style)
        {
            Title = title;
            TxtMessage = text;
            DisplayStyle = style;
        }
    }
}
