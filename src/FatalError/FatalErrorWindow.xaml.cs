/*
 * Builds a copyable crash report for a given exception. It gathers the app version, type, install
 * and elevation state, whether an IPC client exists, OS name and architectures, recent log output
 * and the exception text. Each probe runs in its own try, so a failing one yields
 * UNABLE_TO_DETERMINATE without losing the rest. Buttons copy the report, open the contact page,
 * or close the window while recording whether Reload or Exit was chosen, which the caller reads
 * through GetDismissed and GetAborted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Logging;

namespace FatalError
{
    /// <summary>
    /// Interaction logic for FatalErrorWindow.xaml
    /// </summary>
    public partial class FatalErrorWindow : Window
    {
        /// <summary>
        /// Exit sets the flag reported by GetDismissed (the caller exits); Reload sets the one reported
        /// by GetAborted (the caller exits and restarts). Cancel leaves both false.
        /// </summary>
        bool WasReloaded = false;
        bool WasExited = false;
        static readonly AppLogger logger = new AppLogger("1DDLR");

        public bool GetDismissed()
        {
            return WasReloaded;
        }

        private void SetDismissed(bool value)
        {
            WasReloaded = value;
        }

        public bool GetAborted()
        {
            return WasExited;
        }

        private void SetAborted(bool value)
        {
            WasExited = value;
        }

        public FatalErrorWindow()
        {
            // A failure to apply the language setting is logged and swallowed, so the error window
            // still opens.
            try { AppCore.ShellApplication.GetAppInstance()?.SetDefinedLanguage(false); } catch (Exception ex) { logger.FatalException(ex); }
            InitializeComponent();
        }

        public FatalErrorWindow(Exception e)
            : this()
        {
            try
            {
                var currentVer = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                string currentVerStr;
                try { currentVerStr = (currentVer != null) ? $"v{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}" : "v5.x.x"; }
                catch { currentVerStr = "UNABLE_TO_DETERMINATE"; }

                string type;
                try { type = AppCore.ShellApplication.GetAppManager().GetPlatform(); } catch { type = "UNABLE_TO_DETERMINATE"; }

                string isInstalled;
                try { isInstalled = AppCore.ShellApplication.GetAppManager().IsInstalled() ? "Yes" : "No"; } catch { isInstalled = "UNABLE_TO_DETERMINATE"; }

                string isAdminHelper;
                try { isAdminHelper = AppCore.ShellApplication.HasIpcClient() ? "Yes" : "No"; } catch { isAdminHelper = "UNABLE_TO_DETERMINATE"; }

                string isAdmin;
                try { isAdmin = AppCore.ShellApplication.GetAppManager().IsAdministrator() ? "Yes" : "No"; } catch { isAdmin = "UNABLE_TO_DETERMINATE"; }

                string osName;
                try { osName = GetCurrentWindowsVersion(); } catch { osName = "UNABLE_TO_DETERMINATE"; }

                string osArchitecture;
                try { osArchitecture = Platform.WindowNative.GetProcessorArchitecture(); } catch { osArchitecture = "UNABLE_TO_DETERMINATE"; }

                string appArchitecture;
                try { appArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } catch { appArchitecture = "UNABLE_TO_DETERMINATE"; }

                // Sections are marked with ** so they stand out when pasted, and the exception's
                // ToString supplies its type, message and stack trace.
                FatalErrorText.Text =
                    $"**Version: {currentVerStr}{System.Environment.NewLine}"
                    + $"Type: {type}{System.Environment.NewLine}"
                    + $"Installed: {isInstalled}{System.Environment.NewLine}"
                    + $"IsAdminHelper: {isAdminHelper}{System.Environment.NewLine}"
                    + $"IsAdmin: {isAdmin}{System.Environment.NewLine}"
                    + $"OS Name: {osName}{System.Environment.NewLine}"
                    + $"OS architecture: {osArchitecture}{System.Environment.NewLine}"
                    + $"App build architecture: {appArchitecture}{System.Environment.NewLine}{System.Environment.NewLine}"
                    + $"**Logs from last hour:{System.Environment.NewLine}{System.Environment.NewLine}{AppLogger.GetRecentLogs()}"
                    + $"**Exception:{System.Environment.NewLine}{System.Environment.NewLine}{e}";
            }
            catch (Exception ex)
            {
                // Reached only if building the report itself throws, for example while reading the
                // logs, since each probe above catches its own errors.
                FatalErrorText.Text = "Failed to get exception string. Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Parses the last space-separated token of the runtime's OS description as a version and
        /// maps it to a release name. For a description ending in 10.0.22631, the three parts give
        /// Build 22631, which is at least 22000, so the result is Windows 11 (Build 22631).
        /// </summary>
        static string GetCurrentWindowsVersion()
        {
            var osDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            Version? version = null;

            if (!string.IsNullOrEmpty(osDescription))
            {
                var description = osDescription.TrimEnd();
                var lastSpaceIndex = description.LastIndexOf(' ');
                var versionString = lastSpaceIndex >= 0 ? description.Substring(lastSpaceIndex + 1) : description;
                var versionParts = versionString.Split('.');

                try
                {
                    // Fewer than three parts leave version null. Non-numeric, negative or
                    // too-large parts are caught and also leave it null.
                    if (versionParts.Length >= 4)
                    {
                        version = new Version(int.Parse(versionParts[0]), int.Parse(versionParts[1]), int.Parse(versionParts[2]), int.Parse(versionParts[3]));
                    }
                    else if (versionParts.Length == 3)
                    {
                        version = new Version(int.Parse(versionParts[0]), int.Parse(versionParts[1]), int.Parse(versionParts[2]));
                    }
                }
                catch (ArgumentOutOfRangeException) { }
                catch (FormatException) { }
                catch (OverflowException) { }
            }

            if (version == null)
                return "UNABLE_TO_DETERMINATE";

            string name = "Unknown Windows";

            if (version.Major == 6)
            {
                if (version.Minor == 1) name = "Windows 7";
                else if (version.Minor == 2) name = "Windows 8";
                else if (version.Minor == 3) name = "Windows 8.1";
            }
            else if (version.Major == 10)
            {
                // Windows 10 and 11 both report major version 10, so build 22000 is the dividing
                // line.
                name = version.Build >= 22000 ? "Windows 11" : "Windows 10";
            }

            // A three-part version has Revision -1, and a revision of 0 is also dropped, so
            // 6.1.7601.0 gives Windows 7 (Build 7601).
            string build = version.Revision > 0 ? $"{version.Build}.{version.Revision}" : $"{version.Build}";
            return $"{name} (Build {build})";
        }

        private void CopyErrorMsgButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(FatalErrorText.Text);
            AppCore.ShellApplication.GetNotifier().ShowInformation("Error copied, please report it!", "BriroTix");
        }

        /// <summary>
        /// Only records the choice and closes; the caller acts on it through GetAborted.
        /// </summary>
        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            SetAborted(true);
            Close();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            SetDismissed(true);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ContactButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/contact/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to start the browser is logged and reported instead of being thrown
                // from the click handler.
                logger.ErrorAndNotify($"Failed to open the contact page. Error: {ex}", false);
            }
        }
    }
}
