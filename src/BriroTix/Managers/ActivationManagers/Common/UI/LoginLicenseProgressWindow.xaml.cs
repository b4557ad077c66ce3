using ModernWpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BriroTix.Managers.ActivationManagers.Common.UI
{
    public partial class LoginLicenseProgressWindow
    {
        private bool isCanceled;
        public bool GetIsCanceled() => this.isCanceled;

        private void SetIsCanceled(bool value)
        {
            this.isCanceled = value;
        }

        public LoginLicenseProgressWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Clicks that no child control handles drag the window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.DragMove();
        }

        /// <summary>
        /// Set before Close, so the flag is already true when closing handlers run. Closing any
        /// other way leaves it false.
        /// </summary>
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetIsCanceled(true);
            base.Close();
        }
    }
}
