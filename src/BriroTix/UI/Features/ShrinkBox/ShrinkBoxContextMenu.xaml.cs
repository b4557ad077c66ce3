using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

namespace BriroTix.UI.Features.ShrinkBox
{
    /// <summary>
    /// Interaction logic for ShrinkBoxContextMenu.xaml
    /// </summary>
    public partial class ShrinkBoxContextMenu : Window
    {
        /// <summary>
        /// This logger is shared by every context menu instance.
        /// </summary>
        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("WH5SM");

        private readonly PictureInPicture.PipSession shrinkBoxWindow;

        /// <summary>
        /// This stays zero until the first ShowContextMenu call. WPF has no handle for the window
        /// before it is first shown.
        /// </summary>
        private nint windowHandle = IntPtr.Zero;

        /// <summary>
        /// Static and shared across instances, and reassigned by every constructor. It is null when
        /// GetField finds no such private field, and then DisableMenuDropAlignment does nothing.
        /// </summary>
        private static FieldInfo menuDropAlignmentField;

        /// <summary>
        /// Shows the context menu.
        /// </summary>
        public void ShowContextMenu()
        {
            // The position is filled through the out parameter. Its X value is pushed 15 to the
            // right before conversion, so the menu opens beside that point rather than on it.
            Interop2.NativeMethods.NativePoint position;
            Interop2.NativeMethods.GetCursorPos(out position);

            Left = Wpf.Helpers.WpfHelpers.ToDipX(position.X + 15);
            Top = Wpf.Helpers.WpfHelpers.ToDipY(position.Y);

            // K9W() is checked for null and for a zero handle before its handle is passed on.
            if (shrinkBoxWindow.GetShrinkBox() != null && shrinkBoxWindow.GetShrinkBox().GetWindowHandle() != IntPtr.Zero)
            {
                Interop2.NativeMethods.SetForegroundWindow(shrinkBoxWindow.GetShrinkBox().GetWindowHandle());
            }
            Show();

            // This comes after Show() because the interop handle is only non-zero once the window
            // has been shown. The check makes the handle lookup and x47H run once per instance.
            if (windowHandle == IntPtr.Zero)
            {
                windowHandle = new WindowInteropHelper(this).Handle;
                Platform.WindowNative.SetToolWindowStyle(windowHandle);
            }

            // The checkboxes are re-read from the shrink box on every show, so they reflect
            // changes made since the menu was last open.
            LivePreviewCheckbox.IsChecked = shrinkBoxWindow.IsLivePreview();
            KeepScaleRatioCheckbox.IsChecked = shrinkBoxWindow.IsAspectRatioLocked();

            // Opening the parent item programmatically shows its child items straight away,
            // without a second click.
            ShrinkContextMenu.IsSubmenuOpen = true;
        }

        /// <summary>
        /// Raised for any SystemParameters static change, not only MenuDropAlignment. Re-applying
        /// is harmless because the guard skips the write when the value is already false.
        /// </summary>
        private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DisableMenuDropAlignment();
        }

        private static void DisableMenuDropAlignment()
        {
            // When MenuDropAlignment is true, WPF aligns drop-down menus to the opposite side.
            // Writing false into the cached field keeps the submenu opening the default way.
            if (SystemParameters.MenuDropAlignment && menuDropAlignmentField != null)
            {
                menuDropAlignmentField.SetValue(null, false);
            }
        }

        /// <summary>
        /// On false, ConfirmDialog.ShowProOnlyDialog() has already run, and every click handler returns before doing
        /// any work.
        /// </summary>
        private static bool EnsureFeatureAllowed()
        {
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets called if the user selects Close Window from the Context Menu.
        /// </summary>
        private void CloseWindowContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAllowed())
            {
                return;
            }

            BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();

            shrinkBoxWindow.CloseWindow();
        }

        /// <summary>
        /// Gets called if the user selects Minimize To Taskbar from the Context Menu.
        /// </summary>
        private void MinimizeToTaskbarCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAllowed())
            {
                return;
            }

            BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();

            Logger.Info("Minimize window event");
            shrinkBoxWindow.Unshrink(true, true, true);
        }

        /// <summary>
        /// Gets called if the user selects Minimize Other To Taskbar from the Context Menu.
        /// </summary>
        private void MinimizeOtherToTaskbarCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAllowed())
            {
                return;
            }

            shrinkBoxWindow.MinimizeOtherWindows();
        }

        /// <summary>
        /// Gets called if the user selects Live Preview from the Context Menu
        /// to either show or hide the live preview.
        /// </summary>
        private void LivePreviewCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAllowed())
            {
                return;
            }

            BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();

            // The toggle goes by the shrink box's own state, not the checkbox. The checkbox is
            // then set explicitly, so it always ends up matching the new state.
            if (shrinkBoxWindow.IsLivePreview())
            {
                shrinkBoxWindow.DisableLivePreview();
                LivePreviewCheckbox.IsChecked = false;
            }
            else
            {
                shrinkBoxWindow.EnableLivePreview();
                LivePreviewCheckbox.IsChecked = true;
            }
        }

        /// <summary>
        /// Gets called if the user selects Keep Scale Ratio from the Context Menu
        /// to either maintain or release the scaling ratio.
        /// </summary>
        private void KeepScaleRatioCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAllowed())
            {
                return;
            }

            BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();

            Logger.Info("Keep scale ratio event");

            // Same pattern as live preview: the current ratio state decides which call runs, and
            // the checkbox is set to the opposite of it.
            if (shrinkBoxWindow.IsAspectRatioLocked())
            {
                shrinkBoxWindow.UnlockAspectRatio();
                KeepScaleRatioCheckbox.IsChecked = false;
            }
            else
            {
                shrinkBoxWindow.LockAspectRatio();
                KeepScaleRatioCheckbox.IsChecked = true;
            }
        }

        /// <summary>
        /// The SystemParameters subscription is static, so it is removed first and stays subscribed only once.
        /// </summary>
        public ShrinkBoxContextMenu(PictureInPicture.PipSession shrinkBoxWindow)
        {
            InitializeComponent();

            // Get a reference to the MenuDropAlignment private static member
            menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

            // Disable menu drop alignment
            DisableMenuDropAlignment();

            // Try and keep _menuDropAlignment disabled in case the effect is overwritten
            // during Windows display setting changes.
            SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            this.shrinkBoxWindow = shrinkBoxWindow;
        }
    }
}
