// Stand-in for BoneLib's notifications: the in-game popup, printed to the console instead.
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
    }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// PopupLength is ignored here, whereas BoneLib uses it for how long the popup stays up.
        /// </summary>
        public static void Send(Notification notification)
        {
            if (notification == null) return;
            string title = notification.ShowTitleOnPopup && !string.IsNullOrEmpty(notification.Title) ? notification.Title + ": " : "";
            Console.Out.WriteLine("[NOTIFY " + notification.Type + "] " + title + notification.Message);
        }
    }
}
