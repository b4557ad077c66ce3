using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Unclassified.TxLib;
using BriroTix;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Windows.Foundation;
using Helpers;
using Logging;

namespace AppLifecycle
{
    /// <summary>
    /// Store-packaged edition: start at sign-in uses the package StartupTask, and updates use
    /// StoreContext.
    /// </summary>
    public class UwpAppManager : AppEnvironment.VersionInfo, AppLifecycle.AppManager
    {
        private static readonly AppLogger log = new AppLogger("1HYXF");
        private string latestVersion;
        public string GetPlatform()
        {
            return "MS Store";
        }

        public bool IsInstalled()
        {
            return true;
        }

        public bool StartsWithWindows()
        {
            return IsStartupTaskEnabled();
        }

        public bool SupportsAutoUpdate()
        {
            return false;
        }

        public bool IsNormalLaunch()
        {
            return IsStartedWithoutArguments();
        }

        public bool IsScheduledLaunch()
        {
            return false;
        }

        public bool IsRestartProcessRunning()
        {
            return ProcessExtensions.IsRunning(restartProcess);
        }

        public string GetVersionText()
        {
            return GetCurrentVersion();
        }

        public string GetLatestVersion()
        {
            return latestVersion;
        }

        private void SetLatestVersion(string version)
        {
            latestVersion = version;
        }

        public string GetTempFolder()
        {
            // The package's temporary folder, which the system may clear.
            return Windows.Storage.ApplicationData.Current.TemporaryFolder.Path;
        }


        public bool HasUpdateAvailable()
        {
            return true;
        }

        private Windows.ApplicationModel.StartupTask cachedStartupTask;
        private readonly StartupEventArgs startupArgs;
        public UwpAppManager(StartupEventArgs e)
        {
            startupArgs = e;
        }

        private Windows.ApplicationModel.StartupTask GetStartupTask()
        {
            if (cachedStartupTask != null)
            {
                return cachedStartupTask;
            }
            // Blocks on the WinRT call. Only a non-null task is cached, so a failed lookup is
            // tried again on the next call. The id must match the startup task declared for the
            // package.
            cachedStartupTask = Windows.ApplicationModel.StartupTask.GetAsync("BriroTixStartupTask").GetAwaiter().GetResult();
            if (cachedStartupTask == null)
            {
                log.ErrorAndNotify("Failed to get StartupTask object");
            }
            return cachedStartupTask;
        }

        private bool IsStartupTaskEnabled()
        {
            Windows.ApplicationModel.StartupTask startupTask = GetStartupTask();
            if (startupTask == null)
            {
                return false;
            }
            // EnabledByPolicy counts as enabled; every other state, including user-disabled, reads
            // as off.
            return startupTask.State == Windows.ApplicationModel.StartupTaskState.Enabled || startupTask.State == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
        }

        private bool? startedWithoutArguments;

        private bool IsStartedWithoutArguments()
        {
            if (!startedWithoutArguments.HasValue)
            {
                // Fixed on the first call, so later calls report how the process was started.
                startedWithoutArguments = startupArgs.Args.Length == 0;
            }
            return startedWithoutArguments.Value;
        }

        private string cachedCurrentVersion;

        private string GetCurrentVersion()
        {

            return cachedCurrentVersion ?? (cachedCurrentVersion = PackageInterop.PackageHelper.GetCurrentPackageVersion());
        }

        private IReadOnlyList<StorePackageUpdate> pendingUpdates;

        public bool IsAnotherInstanceRunning()
        {
            // When multiple instances are allowed, this always reports no other instance.
            if (global::BriroTix.Settings.Instance.General.AllowMultiInstances)
            {
                return false;
            }
            // The count includes this process, so more than one means another instance is running.
            return Process.GetProcessesByName(AppCore.ShellApplication.GetAppName()).Length > 1;
        }

        public bool SetStartWithWindows(bool enable, bool option)
        {
            Windows.ApplicationModel.StartupTask startupTask = GetStartupTask();
            if (startupTask == null)
            {
                log.ErrorAndNotify("Failed to ConfigureStartWithWindows() because the StartupTask object is null");
                return false;
            }
            if (enable)
            {
                // The result depends on the state the system returns, which may differ from the
                // request. Only Enabled and EnabledByPolicy count as success.
                StartupTaskState? startupTaskState = startupTask?.RequestEnableAsync().GetAwaiter().GetResult();
                return startupTaskState == StartupTaskState.Enabled || startupTaskState == StartupTaskState.EnabledByPolicy;
            }
            // Disabling is reported as successful without reading back the state.
            startupTask.Disable();
            return true;
        }

        public bool SetRunAsAdminOnStartup(bool enable)
        {
            // Always throws; in this edition, start with Windows goes through SetStartWithWindows.
            throw new NotImplementedException("This function should not be called in the UWP implementation");
        }

        public async Task<bool?> CheckForUpdatesAsync(Window ownerWindow, bool showError = true)
        {
            try
            {
                StoreContext storeContext = StoreIntegration.StoreContextProvider.GetStoreContext(ownerWindow);
                if (storeContext == null)
                {
                    log.ErrorAndNotify("Failed to check for updates. store context returned as null");
                    if (showError)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowError(log.GetLastMessage());
                    }
                    // null means the check itself failed; true and false say whether updates are
                    // pending.
                    return null;
                }
                try
                {
                    IReadOnlyList<StorePackageUpdate> packageUpdates = await storeContext.GetAppAndOptionalStorePackageUpdatesAsync();
                    pendingUpdates = packageUpdates;
                }
                catch (Exception ex)
                {
                    log.ErrorAndNotify($"Failed to check for updates. exception: {ex}");
                    if (showError)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowException(ex, Tx.T("Check for updates"));
                    }
                    return null;
                }
                // Written only after a successful query, in invariant culture so it parses the
                // same under any locale.
                global::BriroTix.Settings.Instance.General.Updates.LastUpdateCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
                if (pendingUpdates.Count > 0)
                {
                    // With any pending update, the latest version reads as the literal "latest",
                    // not a version number.
                    SetLatestVersion("latest");
                    return true;
                }
                // With no update, the latest version equals the running version.
                SetLatestVersion(GetVersionText());
                return false;
            }
            catch (Exception ex2)
            {
                log.ErrorAndNotify($"There was unexpected error while checking for updates. exception: {ex2}");
                if (showError)
                {
                    AppCore.ShellApplication.GetNotifier().ShowError(log.GetLastMessage());
                }
                return null;
            }
        }

        // See https://stackoverflow.com/questions/44392679/programmatically-update-uwp-app-from-ms-store
        public async Task<bool?> InstallUpdateAsync(Window ownerWindow, bool silentInstall, bool showError)
        {
            bool firstProgress = false;
            bool updateCanceled = false;
            // CheckForUpdatesAsync must have completed a query first. An empty list still passes this check and is
            // handed to the Store as is.
            if (pendingUpdates == null)
            {
                throw new InvalidOperationException("Method called while updates=null");
            }
            StoreContext storeContext = StoreIntegration.StoreContextProvider.GetStoreContext(ownerWindow);
            if (storeContext == null)
            {
                log.ErrorAndNotify("Install updates failed, store context is null");
                return false;
            }
            // Shown for 15 s before the install begins.
            AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("_BRIROTIX_UPDATING_NOTIFICATION_"), "BriroTix", null, null, TimeSpan.FromSeconds(15.0));
            // The relaunch watcher starts before the install request, because the Store may close
            // this process while installing and nothing here would run afterwards. It must be
            // stopped on every path that does not end in Completed, or the app is relaunched for
            // no reason.
            StartRestartAfterUpdateProcess();
            // Stopping on shutdown passes force=false, so the watcher is killed then only when
            // AppCore.ShellApplication.IsExiting() is true.
            AppCore.ShellApplication.GetAppInstance().Dispatcher.ShutdownStarted += OnDispatcherShutdownStarted;
            // Silent install is used only if both the caller asks for it and the Store allows it.
            bool silentDownload = storeContext.CanSilentlyDownloadStorePackageUpdates & silentInstall;
            IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> operation = silentDownload ? storeContext.TrySilentDownloadAndInstallStorePackageUpdatesAsync(pendingUpdates) : storeContext.RequestDownloadAndInstallStorePackageUpdatesAsync(pendingUpdates);
            firstProgress = true;
            updateCanceled = false;
            operation.Progress = (AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus>)Delegate.Combine(operation.Progress, new AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus>(delegate (IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> info, StorePackageUpdateStatus progressInfo)
            {
                // Only the first progress report counts. A Canceled state there marks the whole
                // update as cancelled; any other state shows the restart notice once.
                if (firstProgress)
                {
                    if (progressInfo.PackageUpdateState != StorePackageUpdateState.Canceled)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("BriroTix is updating and will soon restart"), "BriroTix");
                    }
                    else
                    {
                        updateCanceled = true;
                    }
                    firstProgress = false;
                }
            }));
            Exception ex = null;
            StorePackageUpdateResult updateResult = null;
            try
            {
                updateResult = await operation.AsTask();
            }
            catch (Exception exception)
            {
                log.ErrorException(exception);
                if (showError)
                {
                    AppCore.ShellApplication.GetNotifier().ShowWarning("There was an error in updating BriroTix. Error: " + exception.Message);
                }
                ex = exception;
                // The fallback runs only when the silent attempt threw; it retries once with the
                // interactive request.
                if (silentDownload)
                {
                    log.Info("Trying again to update using non silent mode");
                    operation = storeContext.RequestDownloadAndInstallStorePackageUpdatesAsync(pendingUpdates);
                    firstProgress = true;
                    operation.Progress = (AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus>)Delegate.Combine(operation.Progress, new AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus>(delegate (IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> info, StorePackageUpdateStatus progressInfo)
                    {
                        if (firstProgress)
                        {
                            if (progressInfo.PackageUpdateState != StorePackageUpdateState.Canceled)
                            {
                                AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("BriroTix is updating and will soon restart"), "BriroTix");
                            }
                            else
                            {
                                updateCanceled = true;
                            }
                            firstProgress = false;
                        }
                    }));
                    try
                    {
                        updateResult = await operation.AsTask();
                    }
                    catch (Exception exception2)
                    {
                        if (showError)
                        {
                            AppCore.ShellApplication.GetNotifier().ShowWarning("There was an error in updating BriroTix. Error: " + exception2.Message);
                        }
                        ex = exception2;
                    }
                }
            }
            // On Completed, the shutdown handler and the watcher are deliberately left in place,
            // so the watcher can relaunch the app once the new package is in.
            if (updateResult?.OverallState == StorePackageUpdateState.Completed)
            {
                return true;
            }
            // Every outcome other than Completed removes the handler and force-kills the watcher,
            // so a failed or cancelled install does not relaunch the app.
            AppCore.ShellApplication.GetAppInstance().Dispatcher.ShutdownStarted -= OnDispatcherShutdownStarted;
            StopRestartAfterUpdateProcess(true);
            if (updateResult == null)
            {
                log.ErrorAndNotify(Tx.T("Failed to update the app") + $" Exception: {ex}");
                if (showError)
                {
                    AppCore.ShellApplication.GetNotifier().ShowError(log.GetLastMessage());
                }
                return null;
            }
            if (updateCanceled || updateResult.OverallState == StorePackageUpdateState.Canceled)
            {
                return false;
            }
            string text = null;
            switch (updateResult.OverallState)
            {
                case StorePackageUpdateState.ErrorLowBattery:
                    text = Tx.T("The download or installation of the package updates did not succeed because the device does not have enough battery power");
                    break;
                case StorePackageUpdateState.ErrorWiFiRecommended:
                    text = Tx.T("The download did not succeed because a WiFi connection is recommended to download the package updates");
                    break;
                case StorePackageUpdateState.ErrorWiFiRequired:
                    text = Tx.T("The download did not succeed because a WiFi connection is required to download the package updates");
                    break;
                case StorePackageUpdateState.OtherError:
                    text = Tx.T("An unknown error occurred");
                    break;
                // States not listed here fall through and the method returns true.
                default:
                    text = null;
                    break;
            }
            if (text != null)
            {
                log.ErrorAndNotify(Tx.T("Failed to update BriroTix_ Reason_") + " " + text);
                if (showError)
                {
                    AppCore.ShellApplication.GetNotifier().ShowError(log.GetLastMessage());
                }
                return null;
            }
            return true;
        }

        private Process restartProcess;
        /// <summary>
        /// Only builds the process; the caller starts it. The runas verb needs UseShellExecute to
        /// show the elevation prompt. The path points into the app execution alias folder under
        /// LocalAppData.
        /// </summary>
        public Process CreateElevatedProcess(string runasParams)
        {
            Process process = new Process();
            string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\microsoft\\windowsapps\\BriroTixUwpElevated.exe";
            process.StartInfo.FileName = text;
            process.StartInfo.Arguments = runasParams;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.Verb = "runas";
            return process;
        }

        public void RegisterRestartApp()
        {
            restartProcess = new Process();
            restartProcess.StartInfo.FileName = "powershell.exe";
            // Checks up to 10 times, 5 s apart (about 50 s in all), for the moment no BriroTix
            // process is left, then launches once and stops.
            restartProcess.StartInfo.Arguments = "1..10 | % { if (-Not (Get-Process BriroTix -ErrorAction SilentlyContinue)) {" + GetLaunchAppCommand() + "; break;}; Sleep 5; }";
            restartProcess.StartInfo.UseShellExecute = false;
            restartProcess.StartInfo.CreateNoWindow = true;
            // Start returning false is turned into an exception, so callers don't go on without a
            // restart helper.
            if (!restartProcess.Start())
            {
                throw new Exception("Unable to start powershell process for restarting the app");
            }
        }

        public void UnRegisterRestartApp()
        {
            try
            {
                restartProcess?.Kill();
            }
            catch (Exception ex)
            {
                log.WarnMessage(string.Format("There was an error in UnRegisterRestartApp, error: {0}", ex));
                log.WarnException(ex);
            }

            // Cleared even when the kill failed, so the process is not tracked twice.
            restartProcess = null;
        }

        private Process restartAfterUpdateProcess;
        private void StartRestartAfterUpdateProcess()
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "powershell.exe";
                // The script records the package as it is now, then polls once a second until
                // Get-AppxPackage returns a package whose string form no longer matches the first
                // one. It then waits 4 s and launches the app. If the package never changes, the
                // loop never ends, so only a kill stops it.
                process.StartInfo.Arguments = "$p1 = Get-AppxPackage -Name '" + Windows.ApplicationModel.Package.Current.Id.Name + "';while (1) {$p2 = Get-AppxPackage -Name '" + Windows.ApplicationModel.Package.Current.Id.Name + "';if (($p2 -and (-Not ($p2 -like $p1)))) {break;} Start-Sleep -s 1;}; Start-Sleep -s 4;";
                Process process2 = process;
                process2.StartInfo.Arguments += GetLaunchAppCommand();
                process2.StartInfo.UseShellExecute = false;
                process2.StartInfo.CreateNoWindow = true;
                restartAfterUpdateProcess = process;
                restartAfterUpdateProcess.Start();
            }
            catch (Exception ex)
            {
                log.WarnMessage("There was an exception while starting the powershall process, error: " + ex.Message);
                log.WarnException(ex);
            }
        }

        private static string GetLaunchAppCommand()
        {
            // Launching through explorer with the shell:appsFolder AUMID (FamilyName!AppId) starts
            // the app with its package identity rather than as a bare exe.
            string text = "Start-Process -FilePath explorer.exe -ArgumentList shell:appsFolder\\" + Windows.ApplicationModel.Package.Current.Id.FamilyName + "!App";
            return text;
        }

        private void StopRestartAfterUpdateProcess(bool force)
        {
            if (restartAfterUpdateProcess == null)
            {
                return;
            }
            if (AppCore.ShellApplication.IsExiting() || force)
            {
                try
                {
                    restartAfterUpdateProcess.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        private void OnDispatcherShutdownStarted(object sender, EventArgs e)
        {
            StopRestartAfterUpdateProcess(false);
        }

        public void LoadNativeLibraries()
        {
            // We can't load the dll from the installed folder, we need to copy the files to local folder, this is because GDI dll is in system32, there for the dll gets loaded from there
            // See https://github.com/microsoft/terminal/issues/271
            string text = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "dlls");
            // The source DLL sits one directory above the app's base directory.
            string text2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ShrinkInteractHook", "ShrinkInteractHook.dll");
            string text3 = Path.Combine(text, "ShrinkInteractHook.dll");
            if (!Directory.Exists(text))
            {
                log.Info("Installing dlls in UWP LocalFolder of the current user");
                Directory.CreateDirectory(text);
                log.Info("Coping the ShrinkInteractHook.dll to " + text3);
                File.Copy(text2, text3);
            }
            else if (!File.Exists(text3))
            {
                log.Info(text3 + " Not found, coping this file to " + text3);
                File.Copy(text2, text3);
            }
            else if (!Helpers.SystemUtilities.AreFilesEqual(text3, text2))
            {
                log.Info("The dll " + text3 + " is not updated. Updating it now");
                try
                {
                    File.Delete(text3);
                }
                catch (Exception ex)
                {
                    log.ErrorAndNotify("Failed to delete " + text3 + ". Exception: " + ex.Message);
                }
                // File.Copy does not overwrite, so if the delete above failed, this throws because
                // the old file is still there.
                File.Copy(text2, text3);
            }
            log.Info("Adding dll folder as " + text);
            // The folder is registered only after the copy, so the DLL is found there and not
            // elsewhere.
            Interop2.NativeMethods.SetDllDirectory(text);
            Helpers.SystemUtilities.AppendToPath(new string[] { text });
        }

        public async Task<bool> ReviewAppAsync(Window ownerWindow)
        {
            StoreContext storeContext = StoreIntegration.StoreContextProvider.GetStoreContext(ownerWindow);
            if (storeContext == null)
            {
                log.ErrorAndNotify("RequestRateAppAsync failed. store context is null");
                return false;
            }
            // Only Succeeded counts; a dismissed or failed prompt returns false.
            return (await storeContext.RequestRateAndReviewAppAsync()).Status == StoreRateAndReviewStatus.Succeeded;
        }

        public void OpenReleasesPage()
        {
            Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?ProductId=9PG6GHB4CT57") { UseShellExecute = true });
        }

    }
}

namespace BriroTix
{
    public static class SettingsFileWriter
    {
        public static void Write(string path, string contents)
        {
            // Overwrites any existing file; Encoding.UTF8 writes a byte order mark first.
            System.IO.File.WriteAllText(path, contents, System.Text.Encoding.UTF8);
        }
    }
}
