using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Notifications.Wpf;
using Unclassified.TxLib;
using AppCore;
using LicenseModels;
using App.TrialDialogs;
using SourceChord.FluentWPF;

namespace BriroTix.UI.Settings.Views.Windows
{
    /// <summary>
    /// Interaction logic for EnterKeyWindow.xaml
    /// </summary>
    public partial class EnterKeyWindow : AcrylicWindow
    {
        public bool SupportButtonVisible { get; set; }

        public Action OpenTrialWindow { get; set; }

        public Func<string, bool> ApplyProductKey { get; set; }

        public Action KeyActivationSuccess { get; set; }

        private LicenseExpiredWindow _expiredWindow;

        public EnterKeyWindow()
        {
            ShellApplication.DisableInputHooks();

            InitializeComponent();
        }


        private void ProductKeyInput_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Submit();
            }
        }

        private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
        {
            Submit();
        }

        private void Submit()
        {
            // A key made only of whitespace is treated as empty.
            var key = ProductKeyInput.Text.Trim();

            if (key == string.Empty)
            {
                ShellApplication.GetNotifier().ShowNotification(NotificationType.Error, Tx.T("No product key provided"), Tx.T("Please enter a product key and try again"));
                return;
            }

            // The trimmed key is written back, so the box shows exactly what was submitted.
            if (key != ProductKeyInput.Text)
            {
                ProductKeyInput.Text = key;
            }

            SupportButton.Visibility = Visibility.Collapsed;

            if (ApplyProductKey != null)
            {
                // If the delegate returns true, it has handled the key. Verification and the busy
                // state are skipped, and this window stays open.
                var applyTry = ApplyProductKey.Invoke(key);
                if (applyTry)
                {
                    return;
                }
            }

            LoadingIcon.Visibility = Visibility.Visible;
            // These stay disabled until ResetApplyButton runs, which blocks a second submit while
            // one is pending.
            ApplyButton.IsEnabled = ProductKeyInput.IsEnabled = CloseButton.IsEnabled = false;

            ShellApplication.GetActivationManager().ActivateLicenseKey(key, SupportButtonVisible, () => { Close(); KeyActivationSuccess?.Invoke(); }, ResetApplyButton);
        }


        private void Window_CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void ResetApplyButton(ActivationState? keyMessage)
        {
            LoadingIcon.Visibility = Visibility.Collapsed;
            ApplyButton.IsEnabled = ProductKeyInput.IsEnabled = CloseButton.IsEnabled = true;

            // A null issue, or any issue not listed below, falls through and shows the support
            // button. A valid key never arrives here: it closes the window through the success
            // action.
            if (keyMessage != null)
            {
                switch (keyMessage)
                {
                    // invalid license
                    case ActivationState.InvalidProductKey:
                        SupportButton.Visibility = Visibility.Visible;
                        return;

                    case ActivationState.ComputerLimitReached:
                        Close();
                        return;

                    // license has expired
                    case ActivationState.VersionTimeExpired:
                        _expiredWindow = LicenseExpiredWindow.Create();
                        _expiredWindow.Show();
                        // The handler reads _expiredWindow after this window has closed, so the
                        // field must be set before this window closes.
                        _expiredWindow.Closed += ExpiredWindowOnClosed;
                        Close();
                        return;
                }
            }

            SupportButton.Visibility = Visibility.Visible;
        }

        private void ExpiredWindowOnClosed(object sender, EventArgs e)
        {
            // The trial window opens only if the expired window reports that a trial was
            // requested.
            if (_expiredWindow.GetTrialRequested())
            {
                OpenTrialWindow?.Invoke();
            }
        }

        private void SupportButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/contact/") { UseShellExecute = true });
        }
    }
}
