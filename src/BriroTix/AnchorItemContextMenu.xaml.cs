using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

namespace BriroTix
{
    /// <summary>
    /// Interaction logic for AnchorItemContextMenu.xaml.
    /// </summary>
    public partial class AnchorItemContextMenu : Window
    {
        /// <summary>
        /// Static, so every instance shares one field lookup.
        /// </summary>
        static FieldInfo _menuDropAlignmentField;
        private readonly AnchorItem _menu;

        public AnchorItemContextMenu(AnchorItem menu)
        {
            // Rereads the settings file, so the menu acts on settings another process changed.
            AppCore.ShellApplication.ResetSettings();
            this.InitializeComponent();

            // Private framework field read by reflection; the result is null if it is absent,
            // which EnsureStandardPopupAlignment checks.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

            EnsureStandardPopupAlignment();

            // Watch for SystemParameters property changes
            SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
            // The handler is static, so it is removed first and stays subscribed only once.
            _menu = menu;
        }

        private static void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }

        /// <summary>
        /// When MenuDropAlignment is true, menus open to the left. Forcing it false keeps the
        /// submenu opening to the right of the cursor.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
            {
                _menuDropAlignmentField.SetValue(null, false);
            }
        }

        private IntPtr hwnd = IntPtr.Zero;

        public void DisplayContextMenu()
        {
            Interop2.NativeMethods.GetCursorPos(out Interop2.NativeMethods.POINT MainMouseLoc);

            // Account for DPI scaling
            Left = Wpf.Helpers.WpfHelpers.ToDipX(MainMouseLoc.x + 15);
            Top = Wpf.Helpers.WpfHelpers.ToDipY(MainMouseLoc.y);

            Show();
            if (hwnd == IntPtr.Zero)
            {
                // The handle exists only after Show, which is why this comes after it.
                hwnd = new WindowInteropHelper(this).Handle;
                Platform.WindowNative.MakeTopMost(hwnd);
            }

            // The submenu is opened right away so the menu appears without an extra click.
            ShrinkContextMenu.IsSubmenuOpen = true;
        }

        private void MinimizeWindowCheckboxClicked(object sender, RoutedEventArgs e)
        {
            _menu.Minimize();
        }

        private void CloseWindowCheckboxClicked(object sender, RoutedEventArgs e)
        {
            _menu.CloseWindow();
        }
    }
}
