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

        private readonly osv.CsC shrinkBoxWindow;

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
            // The position is filled through the out parameter. Its C457 value is pushed 15 to the
            // right before conversion, so the menu opens beside that point rather than on it.
            B4WF.a4WH.Y45p position;
            B4WF.a4WH.h4aA(out position);

            Left = n4W3.W4WA.J4WS(position.C457 + 15);
            Top = n4W3.W4WA.B4WP(position.M45P);

            // K9W() is checked for null and for a zero handle before its handle is passed on.
            if (shrinkBoxWindow.K9W() != null && shrinkBoxWindow.K9W().yLe() != IntPtr.Zero)
            {
                B4WF.a4WH.q4av(shrinkBoxWindow.K9W().yLe());
            }
            Show();

            // This comes after Show() because the interop handle is only non-zero once the window
            // has been shown. The check makes the handle lookup and x47H run once per instance.
            if (windowHandle == IntPtr.Zero)
            {
                windowHandle = new WindowInteropHelper(this).Handle;
                L47R.K47g.x47H(windowHandle);
            }

            // The checkboxes are re-read from the shrink box on every show, so they reflect
            // changes made since the menu was last open.
            LivePreviewCheckbox.IsChecked = shrinkBoxWindow.r9s();
            KeepScaleRatioCheckbox.IsChecked = shrinkBoxWindow.O9b();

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
        /// On false, syp.Ry5.Byb() has already run, and every click handler returns before doing
        /// any work.
        /// </summary>
        private static bool EnsureFeatureAllowed()
        {
            if (!S3.YA.v4G().h49K())
            {
                syp.Ry5.Byb();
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

            HHo.OHD.MHJ().sHM();

            shrinkBoxWindow.p1M();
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

            HHo.OHD.MHJ().sHM();

            Logger.Info("Minimize window event");
            shrinkBoxWindow.O1a(true, true, true);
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

            shrinkBoxWindow.v1L();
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

            HHo.OHD.MHJ().sHM();

            // The toggle goes by the shrink box's own state, not the checkbox. The checkbox is
            // then set explicitly, so it always ends up matching the new state.
            if (shrinkBoxWindow.r9s())
            {
                shrinkBoxWindow.Q1H();
                LivePreviewCheckbox.IsChecked = false;
            }
            else
            {
                shrinkBoxWindow.u1J();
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

            HHo.OHD.MHJ().sHM();

            Logger.Info("Keep scale ratio event");

            // Same pattern as live preview: the current ratio state decides which call runs, and
            // the checkbox is set to the opposite of it.
            if (shrinkBoxWindow.O9b())
            {
                shrinkBoxWindow.D1m();
                KeepScaleRatioCheckbox.IsChecked = false;
            }
            else
            {
                shrinkBoxWindow.N1F();
                KeepScaleRatioCheckbox.IsChecked = true;
            }
        }

        /// <summary>
        /// The SystemParameters subscription is static, so it outlives this instance.
        /// </summary>
        public ShrinkBoxContextMenu(osv.CsC shrinkBoxWindow)
        {
            InitializeComponent();

            // Get a reference to the MenuDropAlignment private static member
            menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

            // Disable menu drop alignment
            DisableMenuDropAlignment();

            // Try and keep _menuDropAlignment disabled in case the effect is overwritten
            // during Windows display setting changes.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            this.shrinkBoxWindow = shrinkBoxWindow;
        }
    }
}
