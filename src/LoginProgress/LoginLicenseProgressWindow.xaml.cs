/*
 * Code-behind for a borderless acrylic progress dialog that can be dragged with the left mouse
 * button. Its cancel button sets IsClosing before closing, so Closing handlers and the caller can
 * tell a user cancel from a close made by code.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace LoginProgress
{
    /// <summary>
    /// LoginLicenseProgressWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginProgressWindow : AcrylicWindow
    {
        /// <summary>
        /// 用户取消登录操作
        /// </summary>
        public bool IsClosing { get; private set; }

        public LoginProgressWindow()
        {
            InitializeComponent();
        }

        private void MouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void HCancel_Click(object sender, RoutedEventArgs e)
        {
            IsClosing = true;
            Close();
        }
    }
}
