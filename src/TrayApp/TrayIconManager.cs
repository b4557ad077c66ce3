/*
 * Creates the tray icon from an embedded icon resource, plus a tray menu window that is shown at
 * once. Any mouse press on the icon opens that menu. HideTrayIcon only hides the icon, and does
 * nothing before Initialize has run.
 */
namespace TrayApp
{
    public class TrayIconManager
    {
        private readonly static Logging.AppLogger Logger = new Logging.AppLogger("4FBD9");
        static System.Windows.Forms.NotifyIcon notifyIcon;
        static TrayUi.TrayContextMenuWindow trayMenu;
        public static void Initialize()
        {
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/Resources/Icon.ico"))?.Stream ?? throw new System.InvalidOperationException("Failed to load icon"));
            notifyIcon.Visible = true;
            // The lambda reads trayMenu only when a press arrives, so subscribing before the menu
            // is created still works.
            notifyIcon.MouseDown += (sender, e) => trayMenu.ShowTrayMenu();
            trayMenu = new TrayUi.TrayContextMenuWindow();
            trayMenu.Show();
        }

        public static void HideTrayIcon()
        {
            if (notifyIcon == null) return;
            notifyIcon.Visible = false;
        }
    }
}
