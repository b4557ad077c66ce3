using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Unclassified.TxLib;

namespace BriroTix.UI.Settings.Views;

public partial class LicenseView
{
    private BriroTix.UI.Settings.SettingsWindow settingsWindow;
    private Brush defaultLabelBrush;

    public LicenseView()
    {
        this.InitializeComponent();
    }

    private void OnLoaded(object a, RoutedEventArgs b)
    {
        settingsWindow = BriroTix.UI.Settings.SettingsWindow.GetSettingsWindow(this);
        
        // Captured before the first update, because the warning state replaces the label's
        // Foreground and every other state restores this brush.
        defaultLabelBrush = LicenseTypeLabel.Foreground;
        
        UpdateLicenseLabel();

        // The lookup can return null; then the buttons get no window and activation does not
        // refresh the label.
        if (settingsWindow != null)
        {
            LicenseButtonsControl.AttachToWindow(settingsWindow);
            // Refreshing on activation picks up license changes made while the window was in the
            // background.
            settingsWindow.Activated += OnSettingsWindowActivated;
        }
        LicenseButtonsControl.UpdateLicenseControlsEvent += OnUpdateLicenseControls;
    }

    private void OnUnloaded(object a, RoutedEventArgs b)
    {
        if (settingsWindow != null)
        {
            LicenseButtonsControl.DetachFromWindow();
            settingsWindow.Activated -= OnSettingsWindowActivated;
        }
    }

    private void OnSettingsWindowActivated(object a, System.EventArgs b)
    {
        UpdateLicenseLabel();
    }

    private void OnUpdateLicenseControls(object a, System.EventArgs b)
    {
        UpdateLicenseLabel();
    }

    private void UpdateLicenseLabel()
    {
        if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
        {
            if (AppCore.ShellApplication.GetActivationManager().IsDirty())
            {
                LicenseTypeLabel.Text = string.Format(Tx.T("Pro _X days left_"), AppCore.ShellApplication.GetActivationManager().GetRetryCount());
                LicenseTypeLabel.Foreground = defaultLabelBrush;
            }
            else
            {
                LicenseTypeLabel.Text = Tx.T("Pro");
                LicenseTypeLabel.Foreground = defaultLabelBrush;
            }
        }
        else if (AppCore.ShellApplication.GetActivationManager().IsLicenseKeyStored() && AppCore.ShellApplication.GetActivationManager().GetActivationIssue().HasValue)
        {
            LicenseTypeLabel.Text = Tx.T("Not activated _license key issue_");
            LicenseTypeLabel.Foreground = new SolidColorBrush(Colors.OrangeRed);
        }
        else
        {
            LicenseTypeLabel.Text = Tx.T("Free _For non commercial usage_");
            LicenseTypeLabel.Foreground = defaultLabelBrush;
        }
    }

    private void OnPurchaseLinkClick(object a, MouseButtonEventArgs b)
    {
        Process.Start(new ProcessStartInfo(@"https://product.example/purchase/") { UseShellExecute = true });
    }
}
