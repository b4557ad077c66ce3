using SourceChord.FluentWPF;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace BriroTix.UI.Features.ShrinkBox
{
    /// <summary>
    /// Interaction logic for ShrinkPIPTipDialog.xaml
    /// </summary>
    public partial class ShrinkPIPTipDialog : AcrylicWindow
    {
        /// <summary>
        /// At most one tip dialog exists at a time. It is cleared in Closing so a later
        /// ShowTipDialog can create a new one.
        /// </summary>
        private static ShrinkPIPTipDialog currentDialog;

        /// <summary>
        /// Initializes a new instance of the ShrinkPIPTipDialog class.
        /// </summary>
        public ShrinkPIPTipDialog()
        {
            AppCore.ShellApplication.GetAppInstance().SetDefinedLanguage(false);

            InitializeComponent();
        }

        /// <summary>
        /// Displays a tip explaining PIP interaction in the ShrinkBoxWindow.
        /// </summary>
        public static void ShowTipDialog()
        {
            // While a dialog is open, further calls return without activating or recreating it.
            if (currentDialog != null)
            {
                return;
            }

            currentDialog = new ShrinkPIPTipDialog();

            currentDialog.Show();
        }

        private void Grid_MouseLeftButtonDown(
            object sender, 
            MouseButtonEventArgs e)
        {
            // The XAML routes MouseDown for every button here. Only the left button starts
            // DragMove, which needs that button held down.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void _this_Closing(
            object sender, 
            CancelEventArgs e)
        {
            // Cleared even when the close is caused by something other than the close button.
            currentDialog = null;

            // Opt to not show the tip dialog each time the ShrinkBoxWindow is opened
            if (DontShowAgainCheckBox.IsChecked == true)
            {
                BriroTix.Settings.Instance.Features.Shrink.ShowMouseInteractTipDialog = false;
            }
        }

        private void CloseButton_Click(
            object sender, 
            RoutedEventArgs e)
        {
            // Close the Tip Window
            Close();
        }
    }
}
