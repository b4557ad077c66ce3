using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Unclassified.TxLib;

namespace BriroTix.UI.Settings.Views;

/// <summary>
/// Interaction logic for AboutView.xaml
/// </summary>
public partial class AboutView : Page
{
    private static Logging.AppLogger _moduleTag = new Logging.AppLogger("10E56");

    #region private fields

    private bool _isWindowClosed;

    #endregion

    #region constructor

    public AboutView()
    {
        this.InitializeComponent();
    }

    #endregion

    #region Events

    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {
        // Read by CheckForUpdates after its await, because the page can be navigated away while
        // the check runs.
        this._isWindowClosed = true;
    }

    private void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        Version version = Assembly.GetEntryAssembly()?.GetName().Version;
        this.VersionLabel.Text = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v5.x.x";
    }

    private void LinkHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        using Process proc = new();
        proc.StartInfo.FileName = e.Uri.AbsoluteUri;
        // Lets the shell open the URI with its default handler.
        proc.StartInfo.UseShellExecute = true;
        proc.Start();
        e.Handled = true;
    }

    private void GitHubSite_MouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://github.com/example-developer") { UseShellExecute = true });
    }

    private void BriroTix_MouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://vendor.example/") { UseShellExecute = true });
    }

    private void MyWebSite_MouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://vendor.example/contact/") { UseShellExecute = true });
    }

    /// <summary>
    /// True shows the new-version link, false shows the up-to-date label, and null shows the error
    /// label. If the page was unloaded during the await, the labels are left untouched.
    /// </summary>
    private async Task CheckForUpdates(bool manualCheck)
    {
        this.CheckForUpdatesLoadingIcon.Visibility = Visibility.Visible;
        await AppCore.ShellApplication.CheckForUpdatesAsync(Window.GetWindow(this), true, true);
        bool? checkResult = AppCore.ShellApplication.GetIsNewVersionAvailable();
        if (checkResult.HasValue)
        {
            if (checkResult.Value)
            {
                if (this._isWindowClosed)
                {
                    return;
                }

                this.NewVersionLabel.Visibility = Visibility.Visible;
                this.LastVersionLabel.Visibility = this.CheckUpdateErrorLabel.Visibility = Visibility.Collapsed;
                this.CheckForUpdatesLoadingIcon.Visibility = Visibility.Collapsed;
                // Must agree with NewVersionLabel_MouseDown, which repeats the CanInstallUpdate
                // test to choose between installing and opening the download page.
                this.NewVersionLabel.Text = AppCore.ShellApplication.GetAppManager().HasUpdateAvailable() 
                    ? Tx.T("A new version is available_ click here to update")
                    : string.Format(Tx.T("New version available_click to download_"), AppCore.ShellApplication.GetAppManager().GetLatestVersion());
            }
            else
            {
                if (this._isWindowClosed)
                {
                    return;
                }

                this.NewVersionLabel.Visibility = this.CheckUpdateErrorLabel.Visibility = Visibility.Collapsed;
                this.CheckForUpdatesLoadingIcon.Visibility = Visibility.Collapsed;
                this.LastVersionLabel.Visibility = Visibility.Visible;
            }

            return;
        }

        if (this._isWindowClosed)
        {
            return;
        }

        this.NewVersionLabel.Visibility = this.LastVersionLabel.Visibility = Visibility.Collapsed;
        this.CheckForUpdatesLoadingIcon.Visibility = Visibility.Collapsed;
        this.CheckUpdateErrorLabel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// async void event handler: an exception from the check is raised on the dispatcher.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        await this.CheckForUpdates(manualCheck: true);
    }

    private void NewVersionLabel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var appCore = AppCore.ShellApplication.GetAppManager();
        if (appCore.HasUpdateAvailable())
        {
            _ = appCore.InstallUpdateAsync(Window.GetWindow(this), false, true);
        }
        else
        {
            appCore.OpenReleasesPage();
        }
    }

    #endregion
}
