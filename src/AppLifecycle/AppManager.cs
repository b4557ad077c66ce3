using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace AppLifecycle
{
    /// <summary>
    /// The edition-specific side of the app (install, start with Windows, updates, restart,
    /// review, elevation): AppController for the desktop build, UwpAppManager for the Store build.
    /// </summary>
    public interface AppManager
    {
        string GetPlatform();
        bool IsInstalled();
        bool StartsWithWindows();
        bool SupportsAutoUpdate();
        bool IsNormalLaunch();
        bool IsScheduledLaunch();
        bool IsRestartProcessRunning();
        string GetVersionText();
        string GetLatestVersion();
        bool HasUpdateAvailable();
        bool IsAnotherInstanceRunning();
        Task<bool?> CheckForUpdatesAsync(Window ownerWindow, bool showError);
        Task<bool?> InstallUpdateAsync(Window ownerWindow, bool silentInstall, bool showError);
        void OpenReleasesPage();
        void LoadNativeLibraries();
        Task<bool> ReviewAppAsync(Window ownerWindow);
        Process CreateElevatedProcess(string args);
        void RegisterRestartApp();
        void UnRegisterRestartApp();
        bool SetRunAsAdminOnStartup(bool runAsAdmin);
        bool SetStartWithWindows(bool enable, bool runAsAdmin);
        DateTime GetVersionTime();
        bool IsAdministrator();
    }
}
