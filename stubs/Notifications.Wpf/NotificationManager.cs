// Stand-in for Notifications.Wpf: NotificationManager shows each NotificationContent as a small
// topmost toast window in the bottom right corner of the work area, stacked upwards. A toast closes
// after its lifetime (5 s unless given) or when clicked; a click runs onClick, closing runs onClose.
// Notification areas are not supported: every toast goes to the screen corner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    public enum NotificationType { Information, Success, Warning, Error }

    public class NotificationContent
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }
    }

    public class NotificationManager
    {
        private readonly Dispatcher dispatcher;
        private readonly List<Window> toasts = new List<Window>();

        public NotificationManager(Dispatcher dispatcher = null)
        {
            this.dispatcher = dispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        public void Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null)
        {
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => Show(content, areaName, expirationTime, onClick, onClose)));
                return;
            }

            var notification = content as NotificationContent;
            var text = new StackPanel { Margin = new Thickness(12) };
            if (notification == null)
                text.Children.Add(new TextBlock { Text = content?.ToString(), TextWrapping = TextWrapping.Wrap });
            else
            {
                text.Children.Add(new TextBlock { Text = notification.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = notification.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            }

            var toast = new Window
            {
                Width = 350,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(BackgroundOf(notification?.Type ?? NotificationType.Information)),
                Content = text,
            };
            var area = SystemParameters.WorkArea;
            toast.Loaded += (s, e) =>
            {
                toast.Left = area.Right - toast.ActualWidth - 8;
                toast.Top = toasts.Where(t => t != toast && t.IsLoaded).Select(t => t.Top).DefaultIfEmpty(area.Bottom).Min() - toast.ActualHeight - 8;
            };
            var timer = new DispatcherTimer { Interval = expirationTime ?? TimeSpan.FromSeconds(5) };
            timer.Tick += (s, e) => toast.Close();
            toast.MouseLeftButtonUp += (s, e) =>
            {
                onClick?.Invoke();
                toast.Close();
            };
            toast.Closed += (s, e) =>
            {
                timer.Stop();
                toasts.Remove(toast);
                onClose?.Invoke();
            };
            toasts.Add(toast);
            toast.Show();
            timer.Start();
        }

        private static Color BackgroundOf(NotificationType type) => type switch
        {
            NotificationType.Success => Color.FromRgb(0x2E, 0x7D, 0x32),
            NotificationType.Warning => Color.FromRgb(0xE6, 0x8A, 0x00),
            NotificationType.Error => Color.FromRgb(0xC6, 0x28, 0x28),
            _ => Color.FromRgb(0x15, 0x65, 0xC0),
        };
    }
}
