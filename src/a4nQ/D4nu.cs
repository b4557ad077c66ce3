/*
 * Answers environment questions for the desktop build: whether it runs from an installed location,
 * whether it starts with Windows, and how it was launched. It also applies the matching startup,
 * restart and update actions. Most answers are computed once and cached in nullable fields, so
 * later registry or settings changes go unseen unless a setter such as t498 overwrites the cache.
 * Start-with-Windows lives either in a per-user Run registry value for normal launches or in a
 * highest-level logon scheduled task for elevated launches, and t498 sets one and clears the
 * other. Updating runs in order: N49C reads the release feed and stores the newer version and its
 * link, b49i gates on that link, and B49v downloads the setup and hands off to a background
 * PowerShell script.
 */
using Microsoft.Win32;
using Notifications.Wpf;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using Unclassified.TxLib;
using x4Aw;
using Process = System.Diagnostics.Process;

namespace a4nQ
{
    /// <summary>
    /// Create one instance per process start, because the launch checks read the startup arguments
    /// captured by the constructor and cache the answer on first use.
    /// </summary>
    public class D4nu : W4n8.A4nd, S4AG.P4A0
    {
        /// <summary>
        /// Null when the last feed check found no newer version; written only through SetNewVersion
        /// at the end of a successful N49C.
        /// </summary>
        private string newVersion;
        /// <summary>
        /// These nullable flags mean "not computed yet"; each is filled on first call and then
        /// returned as is.
        /// </summary>
        private bool? isInstalled;
        private bool? startsWithWindows;
        private bool? isNormalLaunch;
        private bool? isLaunchedByScheduledTask;
        private string tempDirectory;
        private string appVersionString;
        /// <summary>
        /// Watcher process started by s49V; f49F reports on it and w49w kills it and clears the
        /// field.
        /// </summary>
        private Process restartProcess;
        private Process updateInstallerProcess;
        /// <summary>
        /// Set only by N49C when a feed item's link passes IsTrustedDownloadLink; B49v throws if it
        /// is still null.
        /// </summary>
        private string downloadLink;
        private readonly StartupEventArgs startupEventArgs;

        private static readonly R4AV Log = new R4AV("C57YX");

        public string X496()
        {
            return "Desktop";
        }

        public bool a49M()
        {
            return IsInstalled();
        }

        public bool w49U()
        {
            return IsStartingWithWindows();
        }

        public bool b49L()
        {
            return true;
        }

        public bool r49J()
        {
            return IsNormalLaunch();
        }

        public bool p49H()
        {
            return IsLaunchedByScheduledTask();
        }

        public bool f49F()
        {
            // restartProcess is null before s49V runs and after w49w clears it.
            return Helpers.ProcessExtensions.IsRunning(restartProcess);
        }

        public string g49m()
        {
            return GetAppVersionString();
        }

        public string q49f()
        {
            return newVersion;
        }

        private void SetNewVersion(string version)
        {
            newVersion = version;
        }

        public string a49I()
        {
            return GetTempDirectory();
        }

        /// <summary>
        /// An update can be installed only when a download link was found and the app is installed;
        /// a portable copy returns false even with a link.
        /// </summary>
        public bool b49i()
        {
            if (downloadLink != null)
            {
                return a49M();
            }

            return false;
        }

        public D4nu(StartupEventArgs startupEventArgs)
        {
            this.startupEventArgs = startupEventArgs;
        }

        /// <summary>
        /// Both checks are plain substring tests on the base directory, so "C:\Program Files
        /// (x86)\App\" also matches a ProgramFiles value of "C:\Program Files". Outside Program
        /// Files, the install location from the uninstall registry entry is tried, and a missing
        /// entry counts as portable.
        /// </summary>
        private bool IsInstalled()
        {
            if (isInstalled == null)
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (AppDomain.CurrentDomain.BaseDirectory.Contains(programFiles))
                {
                    isInstalled = true;
                }
                else
                {
                    string installLocation = GetInstallLocation();
                    isInstalled = installLocation != null && AppDomain.CurrentDomain.BaseDirectory.Contains(installLocation);
                }
            }

            return isInstalled.Value;
        }

        /// <summary>
        /// Installed copies use a subfolder of the user temp path named by S3.YA.i4R(), while
        /// portable copies use a "temp" folder beside the executable. The folder is not created
        /// here; B49v creates it before downloading.
        /// </summary>
        private string GetTempDirectory()
        {
            if (tempDirectory != null)
            {
                return tempDirectory;
            }

            if (a49M())
            {
                tempDirectory = Path.Combine(Path.GetTempPath(), S3.YA.i4R());
            }
            else
            {
                tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            }

            return tempDirectory;
        }

        /// <summary>
        /// Portable copies always report false. For installed copies the P499() branch answers from
        /// the scheduled-task launch or the saved setting, and otherwise it checks for the Run
        /// registry value.
        /// </summary>
        private bool IsStartingWithWindows()
        {
            if (startsWithWindows == null)
            {
                if (a49M())
                {
                    if (P499())
                    {
                        if (p49H())
                        {
                            startsWithWindows = true;
                        }
                        else
                        {
                            startsWithWindows = BriroTix.Settings.mqb().General.StartWithWindows;
                        }
                    }
                    else
                    {
                        startsWithWindows = IsRegisteredInRunKey();
                    }
                }
                else
                {
                    startsWithWindows = false;
                }
            }

            return startsWithWindows.Value;
        }

        private bool IsNormalLaunch()
        {
            if (isNormalLaunch == null)
            {
                // Any other first argument, such as the app_update_complete or app_update_failed
                // passed back by the update script, makes this launch not normal.
                isNormalLaunch = startupEventArgs.Args.Length == 0 || startupEventArgs.Args[0] == "runby_schtasks";
            }

            return isNormalLaunch.Value;
        }

        private bool IsLaunchedByScheduledTask()
        {
            if (isLaunchedByScheduledTask == null)
            {
                // Matches the marker that S49d appends to the scheduled task's command line.
                isLaunchedByScheduledTask = startupEventArgs.Args.Length != 0 && startupEventArgs.Args[0] == "runby_schtasks";
            }

            return isLaunchedByScheduledTask.Value;
        }

        public bool x49y()
        {
            if (BriroTix.Settings.mqb().General.AllowMultiInstances)
            {
                return false;
            }

            // The current process is in the list too, so more than one match means another copy is
            // already running.
            return Process.GetProcessesByName(S3.YA.i4R()).Length > 1;
        }

        /// <summary>
        /// schtasks is touched only when P499() holds, elevation is requested, or the setting says
        /// the task was set up before, so users who never chose admin mode get no elevation prompt.
        /// The setting is saved only when the schtasks step succeeds or is skipped.
        /// </summary>
        public bool S49d(bool runAsAdmin)
        {
            if (P499() || runAsAdmin || BriroTix.Settings.mqb().General.IsRunAsAdmin)
            {
                if (runAsAdmin)
                {
                    // /f overwrites an existing task of the same name. The escaped quotes keep an
                    // executable path with spaces intact, and the trailing runby_schtasks lets
                    // IsLaunchedByScheduledTask recognise this start.
                    if (!RunSchtasks("/create /sc onlogon /rl highest /f /tn \"Run BriroTix as Admin on startup\" /tr \"\\\"" + System.Windows.Forms.Application.ExecutablePath + "\\\" runby_schtasks",
                            Tx.T("Set BriroTix to start with Windows")))
                    {
                        return false;
                    }
                }
                else if (!RunSchtasks("/delete /tn \"Run BriroTix as Admin on startup\" /f",
                             Tx.T("Unset BriroTix to start with Windows")))
                {
                    return false;
                }
            }

            BriroTix.Settings.mqb().General.IsRunAsAdmin = runAsAdmin;
            return true;
        }

        /// <summary>
        /// Opens the Run key read-only; a missing key is thrown into the catch, which logs it and
        /// reports false.
        /// </summary>
        private static bool IsRegisteredInRunKey()
        {
            try
            {
                string runKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
                using RegistryKey runKey = Registry.CurrentUser.OpenSubKey(runKeyPath, false);
                if (runKey == null)
                {
                    throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");
                }

                return runKey.GetValue(S3.YA.i4R()) != null;
            }
            catch (Exception exception)
            {
                S3.YA.K45().vW0("Failed to enable/disable the option to start the program with windows. Error: " + exception.Message, null, null, null, false);
                return false;
            }
        }

        /// <summary>
        /// Enabling writes the executable path under the S3.YA.i4R() name. Disabling deletes the
        /// value only if it exists, because RegistryKey.DeleteValue throws on a missing name.
        /// </summary>
        private static bool SetRunKeyRegistration(bool enable)
        {
            try
            {
                string runKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
                using RegistryKey runKey = Registry.CurrentUser.OpenSubKey(runKeyPath, true);
                if (runKey == null)
                {
                    throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");
                }

                if (enable)
                {
                    runKey.SetValue(S3.YA.i4R(), System.Windows.Forms.Application.ExecutablePath);
                }
                else if (runKey.GetValueNames().Contains(S3.YA.i4R()))
                {
                    runKey.DeleteValue(S3.YA.i4R());
                }

                return true;
            }
            catch (Exception exception)
            {
                S3.YA.K45().vW0("Failed to enable/disable the option to start the program with windows. Error: " + exception.Message, null, null, null, false);
                return false;
            }
        }

        /// <summary>
        /// Removes any Startup-folder shortcut with the same name, so only the Run value or the
        /// task starts the app.
        /// </summary>
        private static void DeleteStartupShortcut()
        {
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), S3.YA.i4R() + ".lnk");
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }

        /// <summary>
        /// Cases: start plus admin creates the task and removes the Run value; start without admin
        /// deletes the task where needed and writes the Run value; no start removes both. The cache
        /// and settings change only if every step succeeds, and if S49d(false) fails the Run value
        /// is left untouched.
        /// </summary>
        public bool t498(bool startWithWindows, bool runAsAdmin)
        {
            if (!a49M())
            {
                S3.YA.K45().NWx(NotificationType.Error, Tx.T("Not allowed in portable mode"),
                    Tx.T("BriroTix must be installed to make it start with Windows"), null, "", null, null, false);
                return false;
            }

            DeleteStartupShortcut();
            if (startWithWindows)
            {
                if (!S49d(runAsAdmin))
                {
                    return false;
                }

                if (!SetRunKeyRegistration(!runAsAdmin))
                {
                    return false;
                }
            }
            else if (!S49d(false) || !SetRunKeyRegistration(false))
            {
                return false;
            }

            startsWithWindows = startWithWindows;
            BriroTix.Settings.mqb().General.StartWithWindows = startWithWindows;
            BriroTix.Settings.mqb().General.IsRunAsAdmin = runAsAdmin;
            return true;
        }

        /// <summary>
        /// Returns false when the user declines and the download result (false or null) when the
        /// download fails. It returns true after the installer script is started. downloadLink must
        /// be set first, as checked right below.
        /// </summary>
        public async Task<bool?> B49v(Window owner, bool silentInstall, bool reserved)
        {
            if (downloadLink == null)
            {
                throw new Exception("No download link defined for this update. The caller should not execute this code in this situation!");
            }

            if (!silentInstall)
            {
                Log.Info("Asking the user if he wants to install the new version " + q49f());
                syp.Ry5 popup = new syp.Ry5();
                popup.Message.Text = string.Format(Tx.T("A new version has been released _X_ would you like to update it now_"), q49f());
                bool userAccepted = false;
                // userAccepted stays false unless the delegate handed to syv runs before the popup
                // task completes.
                popup.syv(delegate { userAccepted = true; });
                await n4W3.W4WA.ShowPopupAsync(popup);
                if (!userAccepted)
                {
                    Log.Info("User decided to not install the new version (" + q49f() + ")");
                    return false;
                }
            }


            // The download starts only after the notification's full 15 seconds have passed.
            var notificationDuration = TimeSpan.FromSeconds(15);
            S3.YA.K45().jWD(Tx.T("_BRIROTIX_UPDATING_NOTIFICATION_"), "BriroTix", null, null, notificationDuration);
            await Task.Delay(notificationDuration);


            string tempDirectory = a49I();
            string targetSetupPath = Path.Combine(tempDirectory, $"{S3.YA.i4R()}_update_to_{q49f()}.exe");
            // A setup file already in the temp folder for this version is reused without
            // downloading; DownloadSetupAsync deletes partial files on errors so this check does
            // not pick up a truncated one.
            if (!File.Exists(targetSetupPath))
            {
                if (!Directory.Exists(tempDirectory))
                {
                    Directory.CreateDirectory(tempDirectory);
                }

                bool? downloadResult = await DownloadSetupAsync(targetSetupPath, silentInstall);
                if (downloadResult != true)
                {
                    Log.f43Y($"Operation to download the setup file failed with result {downloadResult}");
                    if (!silentInstall)
                    {
                        S3.YA.K45().vW0(Tx.T("_BRIROTIX_UPDATE_FAILED_NOTIFICATION_"),
                            delegate { S3.YA.i4P().U49B(); },
                            null,
                            TimeSpan.FromSeconds(20),
                            false);
                    }

                    return downloadResult;
                }
            }


            // The script waits for this process to exit, so the call after it must let the app
            // close for the install to proceed.
            RunUpdateInstallerInBackground(targetSetupPath);
            S3.YA.J4W().cC(false, true);
            return true;
        }

        /// <summary>
        /// Tri-state result: true when the file is saved, false on a 404, and null on any other
        /// failed status or an HttpRequestException. Other exceptions are rethrown after the
        /// partial file is removed.
        /// </summary>
        private async Task<bool?> DownloadSetupAsync(string targetSetupPath, bool silentInstall)
        {
            try
            {
                Log.Info($"Sending request to download BriroTix update from \"{downloadLink}\"");
                using HttpClient httpClient = new HttpClient();
                using HttpResponseMessage response = await httpClient.GetAsync(downloadLink, HttpCompletionOption.ResponseHeadersRead);
                // ResponseHeadersRead returns once headers arrive, so the body streams straight to
                // disk instead of being buffered in memory.
                if (!response.IsSuccessStatusCode)
                {
                    Log.f43Y($"Update failed with status code {response.StatusCode}");

                    if (!silentInstall)
                    {
                        S3.YA.K45()
                            .vW0(string.Format(Tx.T("_BRIROTIX_UPDATE_FAILED_DOWNLOAD_NOTIFICATION_"),
                                q49f(), response.StatusCode), null, null, null, false);
                    }

                    // Only a 404 is treated as a definite "no such file"; other status codes
                    // return null so a later attempt may succeed.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Log.f43Y($"The download link \"{downloadLink}\" was not found");
                        return false;
                    }

                    return null;
                }

                using Stream contentStream = await response.Content.ReadAsStreamAsync();
                using FileStream fileStream = File.Create(targetSetupPath);
                await contentStream.CopyToAsync(fileStream);
                return true;
            }
            catch (HttpRequestException exception)
            {
                Log.f43Y(
                    $"The request to download installation file was failed due to HttpRequestException. Exception: {exception}");
                // File.Create may already have left a partial file, which the File.Exists check in
                // B49v would otherwise reuse.
                TryDeleteFile(targetSetupPath);
                if (!silentInstall)
                {
                    S3.YA.K45().vW0(string.Format(Tx.T("_BRIROTIX_UPDATE_FAILED_DOWNLOAD_UNEXPECTED_NOTIFICATION_"),
                        q49f(), exception.Message), null, null, null, false);
                }

                return null;
            }
            catch (Exception exception2)
            {
                Log.r43X(
                    $"There was unexpected error while installing updates. Exception: {exception2}", false);
                TryDeleteFile(targetSetupPath);
                throw;
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception)
            {
                Log.f43Y($"Failed to delete file \"{path}\". Exception: {exception}");
            }
        }

        /// <summary>
        /// The script polls up to 10 times at 5-second intervals (about 50 seconds) while the app
        /// process exists, and shows an error box and exits 1 if it never goes away. It then runs
        /// the setup silently, waits for it, relaunches this executable with app_update_complete or
        /// app_update_failed by exit code, and deletes the setup file.
        /// </summary>
        private void RunUpdateInstallerInBackground(string setupPath)
        {
            // Inside a PowerShell single-quoted string a quote is written twice, so
            // C:\a'b\setup.exe becomes 'C:\a''b\setup.exe'. The executable path below is escaped
            // the same way.
            string escapedSetupPath = setupPath.Replace("'", "''");
            updateInstallerProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "powershell.exe",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    Arguments = "Add-Type -AssemblyName System.Windows.Forms;" +
                                "$m=10;$i=0;" +
                                "while($i -lt $m -and (Get-Process -Name 'BriroTix' -ErrorAction SilentlyContinue)){Start-Sleep -s 5;$i++};" +
                                "if($i -eq $m){[System.Windows.Forms.MessageBox]::Show('Update failed: BriroTix is still running after multiple attempts. Please close it manually and try again, or manually download the latest version and install it.','Update Failed','OK','Error');exit 1};" +
                                $"$sp='{escapedSetupPath}';" +
                                "$p=Start-Process -FilePath $sp -ArgumentList '/verysilent /noautostart' -Wait -PassThru;" +
                                "$a=if($p.ExitCode -eq 0){'app_update_complete'}else{'app_update_failed'};" +
                                $"Start-Process '{Environment.ProcessPath.Replace("'", "''")}' -ArgumentList $a -WindowStyle Hidden;" +
                                "Remove-Item -Path $sp -Force",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };

            // The process is started and left running; nothing here waits for it.
            bool isPowershellProcessStarted = updateInstallerProcess.Start();
            if (!isPowershellProcessStarted)
            {
                throw new Exception(
                    "RegisterBackgroundScriptToRunUpdateInstaller failed: Unable to start powershell process for updating the app");
            }
        }

        /// <summary>
        /// UseShellExecute is needed to open a URL in the default browser rather than treat it as
        /// an executable.
        /// </summary>
        public void U49B()
        {
            Process.Start(new ProcessStartInfo("https://downloads.example/app/releases") { UseShellExecute = true });
        }

        public void d49r()
        {
            b4N0.c4Nx.n4ND(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib") });
        }

        public async Task<bool> y49u(Window owner)
        {
            // Returns the launcher's result for opening the store review page.
            return await global::Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID"));
        }

        /// <summary>
        /// Builds but does not start an elevated relaunch; the runas verb works only with
        /// UseShellExecute, and the caller must call Start.
        /// </summary>
        public Process T49Q(string arguments)
        {
            return new Process()
            {
                StartInfo =
                {
                    FileName = Assembly.GetExecutingAssembly().Location,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                }
            };
        }

        /// <summary>
        /// The watcher checks up to 10 times, 5 seconds apart, and starts the executable once no
        /// app process is left, then stops. If the app is still running after all checks it starts
        /// nothing. The executable name is relative, so the base-directory WorkingDirectory is what
        /// locates it.
        /// </summary>
        public void s49V()
        {
            restartProcess = new Process()
            {
                StartInfo =
                {
                    FileName = "powershell.exe",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    Arguments = "1..10 | % { if (-Not (Get-Process BriroTix -ErrorAction SilentlyContinue)) {Start-Process -FilePath \"BriroTix.exe\"; break;}; Sleep 5; }",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            if (!restartProcess.Start())
            {
                throw new Exception("Unable to start powershell process for restarting the app");
            }
        }

        /// <summary>
        /// Killing the watcher stops a pending relaunch; Kill throws if the process has already
        /// exited, which is logged and ignored.
        /// </summary>
        public void w49w()
        {
            try
            {
                restartProcess?.Kill();
            }
            catch (Exception exception)
            {
                Log.f43Y($"There was an error in UnRegisterRestartApp, error: {exception}");
                Log.L432(exception);
            }

            // Cleared even when Kill failed, so f49F no longer sees the watcher.
            restartProcess = null;
        }

        /// <summary>
        /// Reads InstallLocation from the 32-bit uninstall entry. A missing key or value, a
        /// non-string value or any exception all yield null.
        /// </summary>
        private static string GetInstallLocation()
        {
            string installLocation = null;
            try
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{CE6D6727-0A03-46C0-8C23-C997906F0A1E}_is1"))
                {
                    object value = uninstallKey?.GetValue("InstallLocation");
                    if (value != null)
                    {
                        installLocation = value as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            return installLocation;
        }

        private string GetAppVersionString()
        {
            if (appVersionString == null)
            {
                Version version = Assembly.GetEntryAssembly()?.GetName().Version;
                if (version == null)
                {
                    Log.r43X("Failed to get app version. Returning v0.0.0", false);
                    appVersionString = "v0.0.0";
                }
                else
                {
                    appVersionString = string.Format("v{0}.{1}.{2}", version.Major, version.Minor, version.Build);
                }
            }

            return appVersionString;
        }

        /// <summary>
        /// The runas verb asks for elevation and requires UseShellExecute. If the user declines the
        /// prompt, Start throws and the catch reports the failure and returns false.
        /// </summary>
        private bool RunSchtasks(string arguments, string operationName)
        {
            using Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "schtasks",
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                }
            };

            try
            {
                if (!process.Start())
                {
                    S3.YA.K45().vW0("Operation \"" + operationName + "\" Failed", null, null, null, false);
                    return false;
                }

                // Deleting a task that was never created exits non-zero as well, so only a create is judged by its exit code.
                process.WaitForExit();
                if (process.ExitCode != 0 && arguments.StartsWith("/create"))
                {
                    S3.YA.K45().vW0("Operation \"" + operationName + "\" Failed", null, null, null, false);
                    return false;
                }
            }
            catch (Exception exception)
            {
                S3.YA.K45().LWb(exception, operationName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts a link only when it starts with the fixed download prefix; N49C logs any other
        /// link and leaves downloadLink unchanged.
        /// </summary>
        private static bool IsTrustedDownloadLink(string link)
        {
            if (link.StartsWith("https://downloads.example/"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks feed items in document order, skipping items without a title and, unless enabled
        /// in settings, beta titles. The first remaining item decides: if
        /// h4Wl.D4Wq.g4WT(appVersion, title) is false the loop ends with no version. Otherwise its
        /// title becomes the new version and its link is taken if it passes the prefix check. Every
        /// path after that breaks, so at most one title is ever stored.
        /// </summary>
        public async Task<bool?> N49C(Window owner, bool showError)
        {
            string title = null;
            Version appVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (appVersion == null)
            {
                throw new Exception("Failed to get version number");
            }

            var request =
                (HttpWebRequest)WebRequest.Create("https://updates.example/category/stable_versions_win10_2004/feed/");
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = F4o2.s4oY.m4oZ();
            try
            {
                using WebResponse response = await request.GetResponseAsync();
                using Stream responseStream = response.GetResponseStream();
                XDocument feed = XDocument.Load(responseStream);
                foreach (XElement item in feed.XPathSelectElements("/rss/channel/item"))
                {
                    string receivedVersion = item.XPathSelectElement("title")?.Value;
                    if (receivedVersion == null)
                    {
                        continue;
                    }

                    if (BriroTix.Settings.mqb().General.Updates.IncludeBetaVersions == false &&
                        receivedVersion.Contains("-beta"))
                    {
                        continue;
                    }

                    if (h4Wl.D4Wq.g4WT(appVersion, receivedVersion) == false)
                    {
                        break;
                    }

                    title = receivedVersion;
                    string receivedDownloadLink = item.XPathSelectElement("download_link")?.Value;
                    if (receivedDownloadLink == null)
                    {
                        break;
                    }

                    if (IsTrustedDownloadLink(receivedDownloadLink))
                    {
                        Log.Info("Found valid download link: " + receivedDownloadLink);
                        downloadLink = receivedDownloadLink;
                        break;
                    }

                    Log.r43X("Invalid download link: " + receivedDownloadLink, false);
                    break;
                }
            }
            catch (Exception exception)
            {
                if (showError)
                {
                    S3.YA.K45().LWb(exception, "Check for updates");
                }

                // Any failure, including network and XML errors, returns null without recording a
                // check time or changing newVersion.
                return null;
            }

            // Stored in invariant culture so the saved text reads the same under any UI locale.
            BriroTix.Settings.mqb().General.Updates.LastUpdateCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            SetNewVersion(title);
            // A version can be stored even when its item had no usable link; b49i then still
            // depends on downloadLink.
            return q49f() != null;
        }
    }
}
