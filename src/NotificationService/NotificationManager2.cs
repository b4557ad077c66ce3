/*
 * Wraps the Notifications.Wpf manager so that every toast goes through ShowNotification, which
 * runs inside the callback given to ActionQueue.QueueManager.EnsureRunInUiThread and can drop a repeat of a message
 * still on screen. The typed helpers only choose the type and title, and for errors and warnings a
 * ten-second default lifetime, then delegate. The fatal-error helpers build a two-line message and
 * set no lifetime.
 */
namespace NotificationService
{
    public class NotificationManager2 : Notifications.Wpf.NotificationManager
    {
        /// <summary>
        /// Holds the texts of unique toasts that are shown and not yet closed. It is keyed by
        /// message text alone, so the same text with another title or type still counts as a
        /// duplicate.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> uniqueMessages = new System.Collections.Generic.HashSet<string>();

        public NotificationManager2() : base(null)
        {
        }

        public void ShowNotification(Notifications.Wpf.NotificationType type, string title, string message, System.TimeSpan? expirationTime = null, string areaName = "",
            System.Action onClick = null, System.Action onClose = null, bool unique = false)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (unique && message != null)  // Prevent multiple notifications with the same message
                {
                    // A second unique call with the same text while the first is open returns here
                    // and shows nothing.
                    if (uniqueMessages.Contains(message))
                        return;

                    uniqueMessages.Add(message);
                    // The caller's callback is captured before onClose is replaced, so the wrapper
                    // can release the message and still call it.
                    var originalOnClosed = onClose;
                    onClose = () =>
                    {
                        uniqueMessages.Remove(message); // Remove from the HashSet when closed
                        originalOnClosed?.Invoke(); // Call the original onClosed action
                    };
                }

                Show(new Notifications.Wpf.NotificationContent
                {
                    Title = title,
                    Message = message,
                    Type = type
                }, areaName: areaName, expirationTime: expirationTime, onClick: onClick, onClose: onClose);
            }, "UR7TP", false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        public void ShowError(string message, System.Action onClick = null, System.Action onClose = null,
            System.TimeSpan? expirationTime = null, bool unique = false)
        {
            // Errors get ten seconds when no lifetime is given. Only this helper passes unique
            // through, so warnings, information and success toasts are never de-duplicated.
            expirationTime = expirationTime ?? System.TimeSpan.FromSeconds(10);
            ShowNotification(Notifications.Wpf.NotificationType.Error, "BriroTix Error", message, expirationTime, onClick: onClick, onClose: onClose, unique: unique);
        }

        public void ShowWarning(string message, System.Action onClick = null, System.Action onClose = null,
            System.TimeSpan? expirationTime = null)
        {
            expirationTime = expirationTime ?? System.TimeSpan.FromSeconds(10);
            ShowNotification(Notifications.Wpf.NotificationType.Warning, "BriroTix", message, expirationTime, onClick: onClick, onClose: onClose);
        }

        public void ShowInformation(string message, string title = "BriroTix", System.Action onClick = null, System.Action onClose = null,
            System.TimeSpan? expirationTime = null)
        {
            ShowNotification(Notifications.Wpf.NotificationType.Information, title, message, expirationTime, onClick: onClick, onClose: onClose);
        }

        public void ShowSuccess(string message, string title = "BriroTix", System.Action onClick = null, System.Action onClose = null,
            System.TimeSpan? expirationTime = null)
        {
            ShowNotification(Notifications.Wpf.NotificationType.Success, title, message, expirationTime, onClick: onClick, onClose: onClose);
        }

        public void ShowException(System.Exception exception, string operationName = null)
        {
            // Only the exception's Message is shown; its type and stack trace are not.
            ShowFatalError(exception.Message, operationName);
        }

        public void ShowFatalError(string errorMessage, string operationName = null)
        {
            // Example: errorMessage "Disk full" with operationName "Save" gives Operation "Save"
            // Failed, then a newline, then Disk full.
            ShowNotification(Notifications.Wpf.NotificationType.Error, "BriroTix Fatal Error",
                operationName == null ? $"Operation Failed{System.Environment.NewLine}{errorMessage}" : $"Operation \"{operationName}\" Failed{System.Environment.NewLine}{errorMessage}");
        }
    }
}
