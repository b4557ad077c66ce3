using System;
using System.Windows;
using System.Windows.Forms;
using EyC;
using x4Aw;
using Application = System.Windows.Application;


namespace Tray
{
    /// <summary>
    /// Static tray holder. Initialize must run before any tray click.
    /// </summary>
    public class NotifyTray
    {
        private static readonly R4AV Log = new R4AV("4FBD9");
        private static NotifyIcon trayIcon;
        private static TrayMenu.TrayContextMenu contextMenuWindow;


        public static void Initialize()
        {
            trayIcon = new NotifyIcon();
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icon.ico"))?.Stream;
            // A missing icon resource throws here instead of leaving an icon-less tray entry.
            trayIcon.Icon = new System.Drawing.Icon(iconStream ?? throw new InvalidOperationException("Failed to load icon"));
            trayIcon.Visible = true;
            trayIcon.MouseDown += OnTrayMouseDown;
            // The menu window is created and shown at startup, so its Loaded handler runs and it
            // can open the menu on the first click.
            contextMenuWindow = new TrayMenu.TrayContextMenu(); // Preload
            contextMenuWindow.Show();
        }


        /// <summary>
        /// Any mouse button opens the menu.
        /// </summary>
        private static void OnTrayMouseDown(object sender, MouseEventArgs e) => contextMenuWindow.ShowMenu();


        public static void Hide()
        {
            // Does nothing if Initialize has not run.
            if (trayIcon == null)
            {
                return;
            }

            trayIcon.Visible = false;
        }
    } // NotifyTray
} // Tray
