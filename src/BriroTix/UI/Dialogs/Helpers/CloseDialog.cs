using System.Windows;
using System.Windows.Input;

namespace BriroTix.UI.Dialogs.Helpers
{
    public partial class CloseDialog : SourceChord.FluentWPF.AcrylicWindow
    {
        /// <summary>
        /// Tracks the check box through its handlers; false until the box is checked.
        /// </summary>
        private bool dontShowAgain;

        public bool GetDontShowAgain() => dontShowAgain;

        private void SetDontShowAgain(bool value)
        {
            this.dontShowAgain = value;
        }

        public CloseDialog() => this.InitializeComponent();

        /// <summary>
        /// Set on the whole window, so a left press anywhere on it starts a drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => base.DragMove();

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e) => this.SetDontShowAgain(true);

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e) => this.SetDontShowAgain(false);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => base.Close();
    }
}
