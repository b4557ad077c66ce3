using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using EyC;
using Notifications.Wpf;
using OBS;
using x4Aw;


namespace UserNotifications
{
    public class NotificationQueue : NotificationManager
    {
        /// <summary>
        /// Messages currently on screen that were shown with preventDuplicates. The key is the
        /// message text alone, so the same text under a different title or type still counts as a
        /// duplicate.
        /// </summary>
        private readonly HashSet<string> activeUniqueMessages = new HashSet<string>();


        public NotificationQueue() : base(null)
        {
        }


        public void Notify(NotificationType type, string title, string content, TimeSpan? expirationTime = default(TimeSpan?),
            string area = "", Action onClick = null, Action onClose = null, bool preventDuplicates = false)

        {
            // Runs later through xBP at ApplicationIdle priority. The duplicate check happens when
            // show runs, not when Notify is called.
            void show()
            {
                // Null content is never deduplicated.
                if (preventDuplicates && content != null)
                {
                    if (activeUniqueMessages.Contains(content))
                    {
                        return;
                    }

                    // The key stays in the set until onClose fires for this notification. Until
                    // then, identical messages are dropped.
                    activeUniqueMessages.Add(content);
                    var originalOnClose = onClose;
                    // Wraps the caller's onClose so the key is removed first and the original
                    // callback still runs afterwards.
                    onClose = () =>
                    {
                        activeUniqueMessages.Remove(content);
                        originalOnClose?.Invoke();
                    };
                }

                base.Show(new NotificationContent { Title = title, Message = content, Type = type }, area, expirationTime, onClick, onClose);
            }

            cBa.xBP(show, "UR7TP", false, DispatcherPriority.ApplicationIdle);
        }


        public void ShowError(string message, Action onClick = null, Action onClose = null,
            TimeSpan? expirationTime = default(TimeSpan?), bool preventDuplicates = false)
        {
            // A null expiration becomes 10 seconds. ShowInformation and ShowSuccess pass null
            // through unchanged.
            expirationTime ??= TimeSpan.FromSeconds(10);
            Notify(NotificationType.Error, "BriroTix Error", message, expirationTime, onClick: onClick, onClose: onClose, preventDuplicates: preventDuplicates);
        }


        public void ShowWarning(string message, Action onClick = null, Action onClose = null,
            TimeSpan? expirationTime = default(TimeSpan?))
        {
            expirationTime ??= TimeSpan.FromSeconds(10);
            Notify(NotificationType.Warning, "BriroTix", message, expirationTime, onClick: onClick, onClose: onClose);
        }


        public void ShowInformation(string message, string title = "BriroTix", Action onClick = null, Action onClose = null,
            TimeSpan? expirationTime = default(TimeSpan?))
        {
            Notify(NotificationType.Information, title, message, expirationTime, onClick: onClick, onClose: onClose);
        }


        public void ShowSuccess(string message, string title = "BriroTix", Action onClick = null, Action onClose = null,
            TimeSpan? expirationTime = default(TimeSpan?))
        {
            Notify(NotificationType.Success, title, message, expirationTime, onClick: onClick, onClose: onClose);
        }


        /// <summary>
        /// Only ex.Message is shown, and ex must not be null.
        /// </summary>
        public void ShowException(Exception ex, string operation = null)
        {
            ShowFatalError(ex.Message, operation);
        }


        public void ShowFatalError(string mess, string operation = null)
        {
            // For example, operation "Save" with message "Disk full" gives: Operation "Save"
            // Failed, then a newline, then Disk full.
            Notify(NotificationType.Error, "BriroTix Fatal Error", operation == null ? "Operation Failed" + Environment.NewLine + mess
                : "Operation \"" + operation + "\" Failed" + Environment.NewLine + mess);
        }
    } // NotificationQueue
} // UserNotifications
