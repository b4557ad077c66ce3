/*
 * Answers the shell's questions about how the desktop app was installed and launched, and drives
 * self-update and start-with-Windows registration. Each probe (install location, launch mode,
 * version, temp folder, startup state) is computed on first use and cached in a field, so later
 * calls return that first answer. Updating is a two-step sequence: CheckForUpdatesAsync reads the
 * RSS feed and stores the newest acceptable version and its download link, then InstallUpdateAsync
 * uses that stored link to download the setup, hands it to a detached PowerShell script and exits
 * the app. Start-with-Windows combines a scheduled logon task for elevated launches with a
 * per-user Run registry value for normal launches.
 */
using AppEnvironment;
using AppCore;
using ConfirmDialogs;
using Helpers;
using Logging;
using Platform;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Unclassified.TxLib;
using VersionCheck;
using Wpf.Helpers;

namespace AppLifecycle {
  public class AppController: VersionInfo, AppManager {
    /// <summary>
    /// Title of the newest acceptable feed item from the last successful check, or null if no item
    /// was newer. A failed check returns before it is updated, so the previous value stays.
    /// </summary>
    string _NewVersion;
    /// <summary>
    /// The nullable fields below are lazy caches: null means not yet computed. Only
    /// _CanStartWithWindowsViaResource is overwritten later, by SetStartWithWindows.
    /// </summary>
    bool? _IsProgramInstalled;
    bool? _CanStartWithWindowsViaResource;
    bool? _IsNormalLaunch;
    bool? _IsScheduledTask;
    /// <summary>
    /// Static, so the architecture result is shared by every instance and computed at most once per
    /// process.
    /// </summary>
    static bool? _ShouldDownloadArm64Setup;
    string _TempFolder;
    string _AppVersion;
    /// <summary>
    /// PowerShell watcher started by RegisterRestartApp. UnRegisterRestartApp kills it and clears
    /// the field.
    /// </summary>
    Process _RestartAppProcess;
    Process _RunUpdateInstallerProcess;
    /// <summary>
    /// Validated download link found by CheckForUpdatesAsync. InstallUpdateAsync throws when it is
    /// null.
    /// </summary>
    string _UpdateLink;
    /// <summary>
    /// Command-line arguments that the launch-mode checks inspect.
    /// </summary>
    readonly StartupEventArgs _StartupEventArgs;

    static readonly AppLogger _Log = new AppLogger("C57YX");

    /// <summary>The release feed the update check reads; BRIROTIX_UPDATE_FEED or a test points it at a local stand-in.</summary>
    public static string UpdateFeedAddress { get; set; } = Environment.GetEnvironmentVariable("BRIROTIX_UPDATE_FEED") ?? "https://updates.example/category/stable_versions_win10_2004/feed/";

    public AppController(StartupEventArgs StartupEventArgs) {
      _StartupEventArgs = StartupEventArgs;
    }

    public string GetPlatform() => "Desktop";

    public bool IsInstalled() => _IsInstalled();

    public bool StartsWithWindows() => _CheckStartsWithWindows();

    public bool SupportsAutoUpdate() => true;

    public bool IsNormalLaunch() => _CheckNormalLaunch();

    public bool IsScheduledLaunch() => _CheckScheduledLaunch();

    public bool IsRestartProcessRunning() => Helpers.ProcessExtensions.IsRunning(_RestartAppProcess);

    public string GetVersionText() => _GetAppVersion();

    public string GetLatestVersion() => _NewVersion;
    void _SetNewVersion(string Value) => _NewVersion = Value;

    public string GetTempFolder() => _GetTempFolder();

    /// <summary>
    /// Needs both a validated link from the last check and an installed copy, so a portable copy
    /// reports no update even when the feed has one.
    /// </summary>
    public bool HasUpdateAvailable() => _UpdateLink != null && IsInstalled();

    string _GetAppVersion() {
      if(_AppVersion != null)
        return _AppVersion;

      var AssemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
      if(AssemblyVersion == null) {
        _Log.ErrorAndNotify("Failed to get app version. Returning v0.0.0", false);
        _AppVersion = "v0.0.0";
        return _AppVersion;
      }

      _AppVersion = $"v{AssemblyVersion.Major}.{AssemblyVersion.Minor}.{AssemblyVersion.Build}";
      return _AppVersion;
    }

    /// <summary>
    /// Installed copies use a subfolder of the user temp path named after the app. Portable copies
    /// use "temp" beside the executable. The result is cached, so the install status seen on the
    /// first call decides it for the rest of the run.
    /// </summary>
    string _GetTempFolder() {
      if(_TempFolder != null)
        return _TempFolder;

      if(IsInstalled()) {
        _TempFolder = _TempFolder = Path.Combine(Path.GetTempPath(), ShellApplication.GetAppName());
      }
      else {
        //When the app is not installed it causes (temp folder) privacy issue. This is why we make sure to use local temp folder when the app is not installed.
        _TempFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
      }

      return _TempFolder;
    }

    /// <summary>
    /// Plain substring test on the app's base directory. For example, "C:\Program Files\App\"
    /// contains "C:\Program Files" and counts as installed.
    /// </summary>
    bool _IsInstalled() {
      if(_IsProgramInstalled != null)
        return _IsProgramInstalled.Value;

      var CurrentAppFolder = AppDomain.CurrentDomain.BaseDirectory;
      var ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);//e.g. "C:\Program Files" / "C:\Program Files (x86)"
      if(CurrentAppFolder.Contains(ProgramFilesPath)) {
        _IsProgramInstalled = true;
      }
      else {
        // Null when the uninstall key or its InstallLocation value is missing or unreadable, which
        // makes the copy count as portable.
        var RegistryInstallLocation = _GetAppInstallLocationInRegistry();
        //When the app was installed to another location the first check fails. this is why we are also checking for installation location in registry
        _IsProgramInstalled = RegistryInstallLocation != null && CurrentAppFolder.Contains(RegistryInstallLocation);
      }

      return _IsProgramInstalled.Value;
    }

    /// <summary>
    /// Not installed gives false. Installed and elevated gives true for a scheduled-task launch,
    /// otherwise the saved StartWithWindows setting. Installed and not elevated gives whether the
    /// per-user Run registry value exists.
    /// </summary>
    bool _CheckStartsWithWindows() {
      if(_CanStartWithWindowsViaResource.HasValue)
        return _CanStartWithWindowsViaResource.Value;

      if(IsInstalled()) {
        if(IsAdministrator()) {
          if(IsScheduledLaunch())
            _CanStartWithWindowsViaResource = true;
          else
            _CanStartWithWindowsViaResource = BriroTix.Settings.Instance.General.StartWithWindows;
        }
        else {
          _CanStartWithWindowsViaResource = _IsRegStartWithWindows();
        }
      }
      else {
        _CanStartWithWindowsViaResource = false;
      }

      return _CanStartWithWindowsViaResource.Value;
    }

    /// <summary>
    /// True with no arguments or when the first argument is the scheduled-task marker, so a
    /// scheduled launch also counts as normal. Any other first argument, such as
    /// "app_update_complete" passed back by the update script, makes it false.
    /// </summary>
    bool _CheckNormalLaunch() {
      if(_IsNormalLaunch.HasValue)
        return _IsNormalLaunch.Value;

      _IsNormalLaunch = this._StartupEventArgs.Args.Length == 0 || this._StartupEventArgs.Args[0] == RunAsAdminOnStartupArg;
      return _IsNormalLaunch.Value;
    }

    /// <summary>
    /// True only when the first argument equals the marker that the scheduled task puts on its
    /// command line.
    /// </summary>
    bool _CheckScheduledLaunch() {
      if(_IsScheduledTask.HasValue)
        return _IsScheduledTask.Value;

      _IsScheduledTask = this._StartupEventArgs.Args.Length != 0 && this._StartupEventArgs.Args[0] == RunAsAdminOnStartupArg;
      return _IsScheduledTask.Value;
    }

    /// <summary>
    /// The process list includes the current process, so more than one match means another copy is
    /// running.
    /// </summary>
    public bool IsAnotherInstanceRunning() {
      if(BriroTix.Settings.Instance.General.AllowMultiInstances)
        return false;

      return Process.GetProcessesByName(ShellApplication.GetAppName()).Length > 1;
    }

    /// <summary>
    /// Returns true when a newer version was found, false when none was, and null when the request
    /// or feed parsing threw. A missing entry-assembly version throws to the caller instead,
    /// because it is checked before the try block.
    /// </summary>
    public async Task<bool?> CheckForUpdatesAsync(Window Window, bool ShowError) {
      // Cleared first so a failed or fruitless check cannot leave an earlier link behind for
      // InstallUpdateAsync or HasUpdateAvailable.
      _UpdateLink = null;

      var VersionNumber = Assembly.GetEntryAssembly()?.GetName().Version;
      if(VersionNumber == null)
        throw new Exception("Failed to get version number");

      var WebReqt = (HttpWebRequest)WebRequest.Create(UpdateFeedAddress);
      WebReqt.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      WebReqt.UserAgent = BriroTix.Web.UserAgentProvider.GetUserAgent();

      string NewVersion = null;
      try {
        using(var WebResp = await WebReqt.GetResponseAsync())
        using(var Stream = WebResp.GetResponseStream()) {
          // Items are visited in feed order, and the loop stops at the first title that is not
          // newer, so only the leading run of newer items is considered.
          foreach(var Item in System.Xml.XPath.Extensions.XPathSelectElements(XDocument.Load(Stream), "/rss/channel/item")) {
            var Title = System.Xml.XPath.Extensions.XPathSelectElement(Item, "title")?.Value;
            if(Title == null)
              continue;

            // An item is kept when betas are enabled or its title has no "-beta". For example,
            // "v2.6.0-beta" is skipped while IncludeBetaVersions is false.
            if(!(BriroTix.Settings.Instance.General.Updates.IncludeBetaVersions || !Title.Contains("-beta")))
              continue;

            if(!VersionComparer.IsNewerThanVersion(VersionNumber, Title))
              break;

            // The version is recorded before any link is validated, so the method can return true
            // while _UpdateLink stays null and HasUpdateAvailable stays false.
            NewVersion = Title;

            var ShouldDownloadArm64 = ShouldDownloadArm64Setup();
            _Log.Info($"Checking for update (arm64: {ShouldDownloadArm64})");
            // On Arm64 the arm64 link is tried first. If it is missing or rejected, the generic
            // download_link of the same item is tried.
            if(ShouldDownloadArm64) {
              _UpdateLink = _GetUpdateLink(Item, "download_arm64");
              if(_UpdateLink == null)
                _Log.WarnMessage("No/Invalid arm64 link. Fallback to x64 check");
            }

            if(_UpdateLink == null) {
              _UpdateLink = _GetUpdateLink(Item, "download_link");
            }

            // Stops at the first newer item with a usable link. If that item has no usable link,
            // the loop ends without trying older items.
            if(_UpdateLink != null)
              break;

            _Log.ErrorAndNotify("No valid update link was found", false);
            break;
          }
        }
      }
      catch(Exception Ex) {
        // The error is shown only when requested. In both cases the check time and _NewVersion
        // keep their previous values.
        if(ShowError)
          ShellApplication.GetNotifier().ShowException(Ex, "Check for updates");

        return null;
      }

      // Stored with the invariant culture so the string reads back the same whatever the user's
      // regional settings.
      BriroTix.Settings.Instance.General.Updates.LastUpdateCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
      _SetNewVersion(NewVersion);
      return GetLatestVersion() != null;
    }

    /// <summary>
    /// Reports whether the Arm64 setup should be downloaded. Any failure to read the architecture
    /// caches false, so the x64 setup is used.
    /// </summary>
    static bool ShouldDownloadArm64Setup() {
      if(_ShouldDownloadArm64Setup.HasValue) {
        _Log.Info($"Should use arm64 update (cached): {_ShouldDownloadArm64Setup}");
        return _ShouldDownloadArm64Setup.Value;
      }

      try {
        _ShouldDownloadArm64Setup = WindowNative.GetProcessorArchitecture() == "Arm64";
        _Log.Info($"Should use arm64 update: {_ShouldDownloadArm64Setup}");
      }
      catch {
        _Log.WarnMessage("Unable to determine if should use arm64 update, fall back to false");
        _ShouldDownloadArm64Setup = false;
      }

      return _ShouldDownloadArm64Setup.Value;
    }

    /// <summary>
    /// A link is accepted only when it is non-null and begins with the fixed download prefix. Links
    /// to any other host are rejected.
    /// </summary>
    static bool _CheckIfUrlIsValid(string DownloadUrlCacheEntry) {
      return DownloadUrlCacheEntry != null && DownloadUrlCacheEntry.StartsWith("https://downloads.example/");
    }

    /// <summary>
    /// Returns the text of the named child element of a feed item, or null when the element is
    /// absent or its text fails the prefix check. Each outcome is logged.
    /// </summary>
    static string _GetUpdateLink(XElement Item, string NodeName) {
      var DownloadUrlCacheEntry = System.Xml.XPath.Extensions.XPathSelectElement(Item, NodeName)?.Value;
      if(DownloadUrlCacheEntry == null) {
        _Log.WarnMessage($"No {NodeName} node found in update feed item");
        return null;
      }
      
      _Log.Info($"Checking update link ({NodeName}): {DownloadUrlCacheEntry}");
      if(!_CheckIfUrlIsValid(DownloadUrlCacheEntry)) {
        _Log.ErrorAndNotify($"Invalid update link ({NodeName}): {DownloadUrlCacheEntry}", false);
        return null;
      }

      _Log.Info($"Found valid update link ({NodeName}): {DownloadUrlCacheEntry}");
      return DownloadUrlCacheEntry;
    }

    /// <summary>
    /// Requires a prior successful CheckForUpdatesAsync. Returns false if the user declines, the
    /// download result (false or null) if downloading fails, and true once the installer script is
    /// started and the app is told to exit.
    /// </summary>
    public async Task<bool?> InstallUpdateAsync(Window Window, bool SilentInstall, bool RunAsAdmin) {
      if(_UpdateLink == null)
        throw new Exception("No download link defined for this update. The caller should not execute this code in this situation!");

      if(!SilentInstall) {
        _Log.Info($"Asking the user if he wants to install the new version {GetLatestVersion()}");
        var Dialog = new ConfirmDialog() {
          Message = {
            Text =
              string.Format(
                Tx.T("A new version has been released _X_ would you like to update it now_"),
                GetLatestVersion()),
          },
        };
        bool ShouldUpdate = false;
        // Only the Yes button sets the flag, so closing the popup any other way counts as a
        // refusal.
        Dialog.YesButtonClicked += (sender, args) => {
          ShouldUpdate = true;
        };
        await WpfHelpers.ShowPopupAsync(Dialog);
        if(!ShouldUpdate) {
          _Log.Info($"User decided to not install the new version ({GetLatestVersion()})");
          return false;
        }
      }

      // The notification and the delay share the same 15 seconds, so the app stays up for as long
      // as the message is shown.
      var WaitTime = TimeSpan.FromSeconds(15);
      ShellApplication.GetNotifier().ShowInformation(Tx.T("_BRIROTIX_UPDATING_NOTIFICATION_"), "BriroTix", null, null, WaitTime);
      await Task.Delay(WaitTime);

      var TypeOfSetup = ShouldDownloadArm64Setup() ? "_arm64" : "";
      // The name carries the version and the architecture, e.g.
      // "<app>_update_to_v2.6.0_arm64.exe". An existing file of that name is reused without
      // downloading again.
      var TargetFilePath = Path.Combine(GetTempFolder(), $"{ShellApplication.GetAppName()}_update_to_{GetLatestVersion()}{TypeOfSetup}.exe");
      
      if(!File.Exists(TargetFilePath))
      {
        if(!Directory.Exists(GetTempFolder()))
          Directory.CreateDirectory(GetTempFolder());

        var IsDownloadSuccessful = await _DownloadSetupFile(TargetFilePath, SilentInstall);
        // Written as != true so that both a 404 (false) and other failures (null) take this path.
        if(IsDownloadSuccessful != true) {
          _Log.WarnMessage($"Operation to download the setup file failed with result {IsDownloadSuccessful}");
          if(!SilentInstall) {
            ShellApplication.GetNotifier().ShowError(Tx.T("_BRIROTIX_UPDATE_FAILED_NOTIFICATION_"), () => ShellApplication.GetAppManager().OpenReleasesPage(), null, TimeSpan.FromSeconds(20), false);
          }

          return IsDownloadSuccessful;
        }
      }

      // The script is started before exiting because it waits for the app's process to end before
      // it runs the setup.
      _RunUpdateInstallerScript(TargetFilePath);
      ShellApplication.GetAppInstance().ExitProgram2(false, true);
      return true;
    }

    /// <summary>
    /// The script polls up to 10 times at 5-second intervals for the app process to exit, and shows
    /// an error box if it is still running. It then runs the setup silently, relaunches the app
    /// with app_update_complete or app_update_failed depending on the setup's exit code, and
    /// deletes the setup file. Single quotes in paths are doubled for PowerShell literals, e.g.
    /// O'Neil becomes O''Neil. Braces are doubled because of C# interpolation.
    /// </summary>
    void _RunUpdateInstallerScript(string TargetFilePath) {
      _RunUpdateInstallerProcess = new Process {
        StartInfo =
        {
          FileName = "powershell.exe",
          WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
          Arguments = $"Add-Type -AssemblyName System.Windows.Forms;$m=10;$i=0;while($i -lt $m -and (Get-Process -Name 'BriroTix' -ErrorAction SilentlyContinue)){{Start-Sleep -s 5;$i++}};if($i -eq $m){{[System.Windows.Forms.MessageBox]::Show('Update failed: BriroTix is still running after multiple attempts. Please close it manually and try again, or manually download the latest version and install it.','Update Failed','OK','Error');exit 1}};$sp='{TargetFilePath.Replace("'", "''") }';$p=Start-Process -FilePath $sp -ArgumentList '/verysilent /noautostart' -Wait -PassThru;$a=if($p.ExitCode -eq 0){{'app_update_complete'}}else{{'app_update_failed'}};Start-Process '{Environment.ProcessPath.Replace("'", "''")}' -ArgumentList $a -WindowStyle Hidden;Remove-Item -Path $sp -Force",
          UseShellExecute = false,
          CreateNoWindow = true,
        }
      };

      if(!_RunUpdateInstallerProcess.Start()) {
        throw new Exception("RegisterBackgroundScriptToRunUpdateInstaller failed: Unable to start powershell process for updating the app");
      }
    }

    /// <summary>
    /// Returns true when the file is written, false on HTTP 404, and null on other HTTP errors or
    /// request exceptions. Any other exception is rethrown after cleanup. ResponseHeadersRead lets
    /// the body be streamed into the file instead of being buffered in memory first.
    /// </summary>
    async Task<bool?> _DownloadSetupFile(string TargetSetupPath,bool SilentInstall) {
      try {
        _Log.Info($"Sending request to download BriroTix update from \"{_UpdateLink}\"");
        using(var HttpClient = new System.Net.Http.HttpClient()) {
          using(var Response = await HttpClient.GetAsync(_UpdateLink, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)) {
            if(!Response.IsSuccessStatusCode) {
              _Log.WarnMessage($"Update failed with status code {Response.StatusCode}");
              if(!SilentInstall) {
                ShellApplication.GetNotifier().ShowError(string.Format(Tx.T("_BRIROTIX_UPDATE_FAILED_DOWNLOAD_NOTIFICATION_"), GetLatestVersion(), Response.StatusCode), null, null, null, false);
              }
              if(Response.StatusCode == HttpStatusCode.NotFound) {
                _Log.WarnMessage($"The download link \"{_UpdateLink}\" was not found");
                return false;
              }

              return null;
            }

            using(var Stream = await Response.Content.ReadAsStreamAsync())
            using(var FileStream = File.Create(TargetSetupPath)) {
              await Stream.CopyToAsync(FileStream);
              return true;
            }
          }
        } // Using HttpClient
      }
      catch(System.Net.Http.HttpRequestException HttpRequestException) {
        _Log.WarnMessage($"The request to download installation file was failed due to HttpRequestException. Exception: {HttpRequestException}");
        // A partial file must go, because InstallUpdateAsync skips the download whenever a file
        // with the target name already exists.
        _TryDeleteFile(TargetSetupPath);
        if(!SilentInstall) {
          ShellApplication.GetNotifier().ShowError(
            string.Format(
              Tx.T("_BRIROTIX_UPDATE_FAILED_DOWNLOAD_UNEXPECTED_NOTIFICATION_"),
              GetLatestVersion(),
              HttpRequestException.Message),
            null, null, null, false);
        }
        return null;
      }
      catch(Exception UnknownException) {
        _Log.ErrorAndNotify($"There was unexpected error while installing updates. Exception: {UnknownException}", false);
        _TryDeleteFile(TargetSetupPath);
        throw;
      }
    }

    /// <summary>
    /// Best-effort deletion. A failure is only logged and never propagates.
    /// </summary>
    static void _TryDeleteFile(string FilePath) {
      try {
        File.Delete(FilePath);
      }
      catch(Exception ex) {
        _Log.WarnMessage($"Failed to delete file \"{FilePath}\". Exception: {ex}");
      }
    }

    public void OpenReleasesPage() {
      Process.Start(new ProcessStartInfo("https://downloads.example/releases") { UseShellExecute = true });
    }

    public void LoadNativeLibraries() {
      SystemUtilities.AppendToPath(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib") });
    }

    /// <summary>
    /// Opens the Store review page through the ms-windows-store URI scheme. The result tells
    /// whether the launch was accepted.
    /// </summary>
    public async Task<bool> ReviewAppAsync(Window Window) {
      return await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID"));
    }

    /// <summary>
    /// Marker argument on the scheduled task's command line. The launch-mode checks compare the
    /// first argument against it.
    /// </summary>
    static readonly string RunAsAdminOnStartupArg = "runby_schtasks";

    /// <summary>
    /// The create and delete commands both use this name, so they address the same task.
    /// </summary>
    const string _APP_SCH_TASK_NAME = "Run BriroTix as Admin on startup";

    /// <summary>
    /// Not started here. With the runas verb and shell execution, starting it asks for elevation
    /// and reruns the current executable with the given arguments.
    /// </summary>
    public Process CreateElevatedProcess(string Args) => new Process {
      StartInfo =
      {
        FileName = Environment.ProcessPath,
        Arguments = Args,
        UseShellExecute = true,
        Verb = "runas",
      }
    };

    /// <summary>
    /// The watcher tries up to 10 times at 5-second intervals. It starts the executable from the
    /// app folder as soon as no app process is found, and gives up silently if the app is still
    /// running after the last try.
    /// </summary>
    public void RegisterRestartApp() {
      _RestartAppProcess = new Process {
        StartInfo =
        {
          FileName = "powershell.exe",
          WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
          Arguments = "1..10 | % { if (-Not (Get-Process BriroTix -ErrorAction SilentlyContinue)) {Start-Process -FilePath \"BriroTix.exe\"; break;}; Sleep 5; }",
          UseShellExecute = false,
          CreateNoWindow = true,
        }
      };

      if(!_RestartAppProcess.Start()) {
        throw new Exception("Unable to start powershell process for restarting the app");
      }
    }

    /// <summary>
    /// Killing the watcher stops a relaunch that is still pending. Errors, for example when the
    /// watcher has already exited, are only logged.
    /// </summary>
    public void UnRegisterRestartApp() {
      try {
        _RestartAppProcess?.Kill();
      }
      catch(Exception Ex) {
        _Log.WarnMessage($"There was an error in UnRegisterRestartApp, error: {Ex}");
        _Log.WarnException(Ex);
      }

      //We WANT to set it to null - the next processes needs to open from empty new process object!
      _RestartAppProcess = null;
    }

    /// <summary>
    /// Reads InstallLocation from the installer's uninstall entry in the 32-bit registry view. Any
    /// error or a non-string value yields null.
    /// </summary>
    static string _GetAppInstallLocationInRegistry() {
      string InstlocPath = null;
      try {
        using(var UninstlockReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{CE6D6727-0A03-46C0-8C23-C997906F0A1E}_is1")) {
          var UninstlocValue = UninstlockReg?.GetValue("InstallLocation");
          if(UninstlocValue != null) {
            InstlocPath = UninstlocValue as string;
          }
        }
      }
      catch(Exception) {
      }

      return InstlocPath;
    }

    /// <summary>
    /// schtasks is run only when the process is elevated, elevation is requested, or the saved
    /// setting says the task exists. Otherwise nothing is changed and true is returned. /f
    /// overwrites an existing task. The quoted /tr value keeps paths with spaces intact and appends
    /// the marker, e.g. "\"C:\Apps\app.exe\" runby_schtasks". The setting is saved only after the
    /// schtasks step succeeds or is skipped.
    /// </summary>
    public bool SetRunAsAdminOnStartup(bool RunAsAdmin) {
      if(IsAdministrator() | RunAsAdmin || BriroTix.Settings.Instance.General.IsRunAsAdmin) {
        if(RunAsAdmin) {
          if(!_RunSchTasks($"/create /sc onlogon /rl highest /f /tn \"{_APP_SCH_TASK_NAME}\" /tr \"\\\"{System.Windows.Forms.Application.ExecutablePath}\\\" {RunAsAdminOnStartupArg}", Tx.T("Set BriroTix to start with Windows")))
            return false;
        }
        else if(!_RunSchTasks($"/delete /tn \"{_APP_SCH_TASK_NAME}\" /f", Tx.T("Unset BriroTix to start with Windows"))) {
          return false;
        }
      }

      BriroTix.Settings.Instance.General.IsRunAsAdmin = RunAsAdmin;
      return true;
    }

    /// <summary>
    /// Runs schtasks through the runas verb, so Windows asks for elevation. If the user cancels
    /// that prompt, Start throws, and the catch reports it and returns false.
    /// </summary>
    bool _RunSchTasks(string vArgs, string Operation) {
      using var process = new Process {
        StartInfo = new ProcessStartInfo {
          WindowStyle = ProcessWindowStyle.Hidden,
          FileName = "schtasks",
          Arguments = vArgs,
          UseShellExecute = true,
          Verb = "runas"
        }
      };

      try {
        if(!process.Start()) {
          ShellApplication.GetNotifier().ShowError("Operation \"" + Operation + "\" Failed", null, null, null, false);
          return false;
        }

        // Deleting a task that was never created exits non-zero as well, so only a create is judged by its exit code.
        process.WaitForExit();
        if(process.ExitCode != 0 && vArgs.StartsWith("/create")) {
          ShellApplication.GetNotifier().ShowError("Operation \"" + Operation + "\" Failed", null, null, null, false);
          return false;
        }
      }
      catch(Exception ex) {
        ShellApplication.GetNotifier().ShowException(ex, Operation);
        return false;
      }

      return true;
    }

    /// <summary>
    /// True when the per-user Run key holds a value named after the app. A missing key or read
    /// error shows an error notification and counts as false.
    /// </summary>
    static bool _IsRegStartWithWindows() {
      try {
        string WindowsRunStartupPlacepath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        using Microsoft.Win32.RegistryKey WindowsRunStartupKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WindowsRunStartupPlacepath, false);
        if(WindowsRunStartupKey == null)
          throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");

        return WindowsRunStartupKey.GetValue(ShellApplication.GetAppName()) != null;
      }
      catch(Exception ex) {
        ShellApplication.GetNotifier().ShowError(
          $"Failed to enable/disable the option to start the program with windows. Error: {ex.Message}", null, null, null, false);
        return false;
      }
    }

    /// <summary>
    /// True writes the executable path under the app's name. False deletes that value only when
    /// present, because DeleteValue throws for a missing name. Errors are shown and give false.
    /// </summary>
    static bool SetRegStartWithWindows(bool State) {
      try {
        //NOTE: the name of the following path should not be changed because some of the installer sections wants to check this path to see if the is already setted up to start with windows.
        string WindowsRunStartupPlacepath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        using Microsoft.Win32.RegistryKey WindowsRunStartupKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WindowsRunStartupPlacepath, true);
        if(WindowsRunStartupKey == null)
          throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");

        //NOTE: this should not be changed, the uninstaller and installer use this name for autostart on windows
        if(State)
          WindowsRunStartupKey.SetValue(ShellApplication.GetAppName(), System.Windows.Forms.Application.ExecutablePath);
        else
          if(WindowsRunStartupKey.GetValueNames().Contains(ShellApplication.GetAppName()))
          WindowsRunStartupKey.DeleteValue(ShellApplication.GetAppName());

        return true;
      }
      catch(Exception ex) {
        ShellApplication.GetNotifier().ShowError(
          $"Failed to enable/disable the option to start the program with windows. Error: {ex.Message}", null, null, null, false);
        return false;
      }
    }

    /// <summary>
    /// Deletes the startup-folder shortcut if present. An exception from the deletion propagates to
    /// SetStartWithWindows.
    /// </summary>
    static void _RemoveLegacyStartupLinkInUsersStartup() {
      //Remove the old style for running with windows!
      var BriroTixShortcutInUserStartupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), $"{ShellApplication.GetAppName()}.lnk");
      if(File.Exists(BriroTixShortcutInUserStartupPath))
        File.Delete(BriroTixShortcutInUserStartupPath);
    }

    /// <summary>
    /// Portable copies are refused. Each step can end the method early with false, and steps
    /// already done are not undone. The cache and settings change only after every step succeeds.
    /// </summary>
    public bool SetStartWithWindows(bool State, bool RunAsAdmin) {
      if(!IsInstalled()) {
        ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Error, Tx.T("Not allowed in portable mode"), Tx.T("BriroTix must be installed to make it start with Windows"), null, "", null, null, false);
        return false;
      }
      _RemoveLegacyStartupLinkInUsersStartup();

      if (State) {
        if (!SetRunAsAdminOnStartup(RunAsAdmin))
          return false;

        // The Run value is written only for non-elevated startup, so exactly one mechanism
        // launches the app. For example, State true with RunAsAdmin true creates the task and
        // removes the Run value.
        if (!SetRegStartWithWindows(!RunAsAdmin))
          return false;
      }
      else {
        if (!SetRunAsAdminOnStartup(false))
          return false;

        if (!SetRegStartWithWindows(false))
          return false;
      }

      // Overwriting the cache makes StartsWithWindows report the new choice without recomputing
      // it.
      _CanStartWithWindowsViaResource = State;
      BriroTix.Settings.Instance.General.StartWithWindows = State;
      BriroTix.Settings.Instance.General.IsRunAsAdmin = RunAsAdmin;
      return true;
    }
  }
}
