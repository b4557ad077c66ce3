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
            DontShowCheckBox.IsChecked = !Settings.GetInstance().Activation.ShowSuggestProVerDialog;
            backdropLock.Enable();
        }

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each handler writes the inverse of the box's state back to the setting.
            backdropLock.Run(() => Settings.GetInstance().Activation.ShowSuggestProVerDialog = false);
        }

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            backdropLock.Run(() => Settings.GetInstance().Activation.ShowSuggestProVerDialog = true);
        }

        private void PurchaseLink_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://vendor.example/purchase/");
        }

        /// <summary>
        /// The store edition needs a loaded pro license that is either not a subscription or an
        /// active one; other editions only need IsProActivated.
        /// </summary>
        private void LicenseButtonsControl_UpdateLicenseControlsEvent(object sender, EventArgs e)
        {
            if (AppCore.ShellApplication.GetActivationManager().IsStoreVersion())
            {
                if (AppCore.ShellApplication.GetActivationManager().IsLicenseLoaded() && AppCore.ShellApplication.GetActivationManager().HasProLicense() && (!AppCore.ShellApplication.GetActivationManager().IsSubscription() || AppCore.ShellApplication.GetActivationManager().IsSubscriptionActive()))
                {
                    this.Close();
                }
            }
            else if (AppCore.ShellApplication.GetActivationManager().IsProActivated())
            {
                this.Close();
            }
        }
    }
}
