/*
 * Suggests the paid edition with a purchase link, license buttons and a don't-show-again box tied
 * to a stored setting. The window closes itself once the license control reports that pro is in
 * effect.
 */
using SourceChord.FluentWPF;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Reentrancy;
using BriroTix;

namespace SuggestProDialog
{
    /// <summary>
    /// Interaction logic for SuggestProVerDialog.xaml
    /// </summary>
    public partial class SuggestProWindow : AcrylicWindow
    {
        readonly ReentrancyGuard backdropLock = new ReentrancyGuard();

        public SuggestProWindow()
        {
            AppCore.ShellApplication.GetAppInstance().SetDefinedLanguage(false);

            InitializeComponent();

            LicenseButtonsControl.AttachToWindow(this);
            // The box shows the inverse of the stored setting. Setting IsChecked here can raise
            // Checked before backdropLock.Enable is called.
            DontShowCheckBox.IsChecked = !Settings.Instance.Activation.ShowSuggestProVerDialog;
            backdropLock.Enable();
        }

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each handler writes the inverse of the box's state back to the setting.
            backdropLock.Run(() => Settings.Instance.Activation.ShowSuggestProVerDialog = false);
        }

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            backdropLock.Run(() => Settings.Instance.Activation.ShowSuggestProVerDialog = true);
        }

        private void PurchaseLink_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/purchase/") { UseShellExecute = true });
        }

        /// <summary>
        /// With a stored licence key, the key must be activated and validated and be either not a
        /// subscription or an active one; without one, the Pro features only need to be unlocked.
        /// </summary>
        private void LicenseButtonsControl_UpdateLicenseControlsEvent(object sender, EventArgs e)
        {
            if (AppCore.ShellApplication.GetActivationManager().IsLicenseKeyStored())
            {
                if (AppCore.ShellApplication.GetActivationManager().IsPreviewing() && AppCore.ShellApplication.GetActivationManager().IsVisible() && (!AppCore.ShellApplication.GetActivationManager().IsSubscription() || AppCore.ShellApplication.GetActivationManager().IsSubscriptionActive()))
                {
                    this.Close();
                }
            }
            else if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                this.Close();
            }
        }
    }
}
