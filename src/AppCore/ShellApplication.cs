/*
 * Boots the tray application in one of two roles, chosen by the first command-line argument. The
 * normal instance loads activation, hotkeys, the tray, startup dialogs, and the update and rating
 * timers. The elevated helper connects to the WINTOP_ADMINHELPER pipe and runs window commands
 * sent by the normal instance. Both roles share static state (app manager, activation manager,
 * notifier, pipe ends, exit flag) and an STA background thread that drains QueueManager every 10
 * ms. The normal instance starts the helper on demand through StartAdminHelper and
 * ExecuteCommands. Every exit goes through ExitProgram2, and EnsureExit kills the process if
 * threads linger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Dialogs;
using App.TrialDialogs;
using AppLifecycle;
using CloseDialog;
using ConfirmDialogs;
using FatalError;
using IpcMessages;
using LicenseLoading;
using Logging;
using Monitoring;
using MouseHotkeys;
using Notifications.Wpf;
using NotificationService;
using PackageInterop;
using BriroTix.Ipc;
using WindowManagement;
using SettingsWizard;
using SuggestProDialog;
using TrayApp;
using Unclassified.TxLib;
using ActionQueue;
using Views;
using BriroTix;
using BriroTix.ToolBar;
using BriroTix.Managers.ActivationManagers;
using BriroTix.Managers.ActivationManagers.UwpActivationManager;
using BriroTix.UI.Settings;
using Wpf.Helpers;
using WpfExtensions;
using LanguageType = BriroTix.Settings.GeneralType.LanguageType;

namespace AppCore
{
    public partial class ShellApplication : Application
    {
        /// <summary>
        /// Static get/set pairs expose shared process state. Setters of the singletons assigned
        /// during startup are private, so only this class replaces them. SetIsNewVersionAvailable
        /// is public, so other code can set or reset the cached update answer.
        /// </summary>
        public static bool IsExiting() => isExiting;
        private static void SetIsExiting(bool value) => isExiting = value;
        public static ShellApplication GetAppInstance() => appInstance;
        private static void SetAppInstance(ShellApplication value) => appInstance = value;
        public static NotificationManager2 GetNotifier() => notifier;
        private static void SetNotifier(NotificationManager2 value) => notifier = value;
        public static AppManager GetAppManager() => appManager;
        private static void SetAppManager(AppManager value) => appManager = value;
        public static IMonitorWindow GetActivationManager() => activationManager;
        private static void SetActivationManager(IMonitorWindow value) => activationManager = value;
        /// <summary>
        /// Tri-state cache of the update check: null means no answer yet, which makes
        /// CheckForUpdatesAsync ask the app manager again. True or false is reused by every later
        /// call.
        /// </summary>
        public static bool? GetIsNewVersionAvailable() => isNewVersionAvailable;
        public static void SetIsNewVersionAvailable(bool? value) => isNewVersionAvailable = value;
        /// <summary>
        /// The pipe client exists only in the helper role, created for the app_admin_helper
        /// argument. The server exists only in the normal instance after StartAdminHelper succeeds.
        /// Many branches below use HasIpcClient as the test for running as the helper.
        /// </summary>
        public static bool HasIpcClient() => GetIpcClient() != null;
        public static bool HasIpcServer() => GetIpcServer() != null;
        public static int GetProcessId() => processId;
        private static void SetProcessId(int value) => processId = value;
        public static bool IsQueueRunning() => isQueueRunning;
        private static void SetIsQueueRunning(bool value) => isQueueRunning = value;
        /// <summary>
        /// True as soon as a promotion dialog object exists, even one created hidden by
        /// ShowLicenseWindow(false) and still waiting in the startup queue. OnPromotionDialogClosed
        /// clears it.
        /// </summary>
        public bool HasLicenseWindow() => promotionCouponDialog != null;
        public static PipeCommandServer<CommandMessage> GetIpcServer() => ipcServer;
        private static void SetIpcServer(PipeCommandServer<CommandMessage> value) => ipcServer = value;
        public static PipeClient<CommandMessage> GetIpcClient() => ipcClient;
        private static void SetIpcClient(PipeClient<CommandMessage> value) => ipcClient = value;
        private static readonly AppLogger Logger = new AppLogger("5ZH8X");
        public static string GetAppName() => AppName;
        private static readonly string AppName = "BriroTix";
        /// <summary>
        /// Both DispatcherTimers are created by the static initializer, so they belong to the
        /// dispatcher of the thread that first touches the class. Elsewhere they are only toggled
        /// through IsEnabled or Start/Stop, never recreated.
        /// </summary>
        private static readonly DispatcherTimer checkUpdatesTimer = new DispatcherTimer();
        private static readonly DispatcherTimer askRateTimer = new DispatcherTimer();

        /// <summary>
        /// Once set, the background loop, the activation wait loop in OnStartup and
        /// HandleExceptionAsync all stop or return at their next check. ExitProgram2 is the only
        /// place that clears it again, and only when a requested restart cannot be registered and
        /// exitOnFailure is false.
        /// </summary>
        private static bool isExiting;
        private static ShellApplication appInstance;
        private static NotificationManager2 notifier;
        private static AppManager appManager;
        private static IMonitorWindow activationManager;
        private static bool? isNewVersionAvailable;
        private static int processId;
        /// <summary>
        /// True from the start of BackgroundLoop until its final line. EnsureExit and
        /// KillIfStillRunning read it to decide whether the worker has finished draining.
        /// </summary>
        private static bool isQueueRunning;

        /// <summary>
        /// Splash shown while activation loads. Its Closing handler sets this field to null, so the
        /// later Close calls go through ?. and become no-ops once it is gone.
        /// </summary>
        private LoadingLicenseWindow loadingLicenseWindow;

        private void OnAppStartup(object sender, StartupEventArgs e) => OnStartup(e);

        /// <summary>
        /// Order matters here. The notifier and app manager must exist before anything reports or
        /// branches on launch type. Cache and settings get their sync mode before loading. The
        /// language resource must be loaded before any Tx.T text is produced. As an async void
        /// override, each await hands control back to the dispatcher, so the splash and
        /// notifications stay responsive while activation loads.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            SetAppInstance(this);
            WpfHelpers.InitializeDpi();
            WpfHelpers.RegisterWindowTrim();
            ConfigureEnvironment();
            SetNotifier(new NotificationManager2());

            Logger.Info("Loading the app manager");
            LoadAppManager(e);

            GetAppManager().LoadNativeLibraries();

            // e.Args[0] is only read when IsNormalLaunch is false. The && short-circuit therefore
            // keeps an argument-less normal launch from indexing an empty array.
            var imAdminHelper = !GetAppManager().IsNormalLaunch() && e.Args[0] == "app_admin_helper";

            Logger.Info("Loading cached data");

            // The helper loads cache and settings in sync mode. The mode is set before Load and
            // Reload so it applies from the first read.
            Cache.SyncMode = imAdminHelper;
            Cache.Load();

            Tx.LoadFromEmbeddedResource("BriroTix.languages.txd");

            Logger.Info("Loading the activation manager");
            LoadActivationManager();

            Logger.Info("Load settings");

            Settings.ReadOnlyMode = imAdminHelper;
            Settings.Load();

            if (!imAdminHelper)
            {
                // The splash shows for every run not launched on startup. For startup runs it
                // shows only when the activation manager reports none of active, topmost or dirty.
                // Example: a startup run whose state is topmost shows no splash.
                if (!GetActivationManager().IsRunningOnStartup() ||
                    (!GetActivationManager().IsActive() && !GetActivationManager().IsTopmost() && !GetActivationManager().IsDirty()))
                {
                    loadingLicenseWindow = new LoadingLicenseWindow();
                    loadingLicenseWindow.Closing += OnLoadingLicenseWindowClosing;
                    loadingLicenseWindow.Show();
                }
            }

            // An elevated scheduled launch whose settings no longer want elevation removes the
            // elevated startup registration and shuts down. Application.Shutdown does not end this
            // method, so the return is what stops the rest of startup.
            if (GetAppManager().SupportsAutoUpdate() && GetAppManager().IsAdministrator() && GetAppManager().IsScheduledLaunch() && !Settings.Instance.General.IsRunAsAdmin)
            {
                GetAppManager().SetRunAsAdminOnStartup(false);
                GetAppInstance().Shutdown();
                return;
            }

            Logger.Info("Setting the defined language");
            // Applied before any dialog or notification so that translated text uses the chosen
            // culture. Passing true lets an Unknown language be replaced in settings by the one
            // detected from the OS culture.
            SetDefinedLanguage(true);

            if (GetAppManager().IsNormalLaunch())
            {
                // A second normal instance stops here, before any subsystem starts. Only a
                // non-scheduled launch shows the 10-second warning, which carries a callback that
                // calls Current.Shutdown.
                if (GetAppManager().IsAnotherInstanceRunning())
                {
                    if (!GetAppManager().IsScheduledLaunch())
                    {
                        GetNotifier().ShowNotification(NotificationType.Warning, "BriroTix", "Some other instance of the application is already running (or starting up).", TimeSpan.FromSeconds(10), "", null, () => Current.Shutdown(), false);
                    }

                    return;
                }

                // Settings want elevation, the process is not elevated, and the user chose not to
                // be asked, so the app relaunches itself elevated. On success RestartAsAdmin kills
                // this process. On failure the callback clears IsRunAsAdmin, so the next launch
                // does not try again.
                if (GetAppManager().SupportsAutoUpdate() && Settings.Instance.General.IsRunAsAdmin && !GetAppManager().IsAdministrator())
                {
                    if (!Settings.Instance.General.AskForRunAsAdmin)
                    {
                        if (RestartAsAdmin(null, () => Settings.Instance.General.IsRunAsAdmin = false))
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                // Non-normal launches carry a mode word as the first argument. Update outcomes
                // only add a notification and then continue as a normal instance. app_admin waits
                // for the previous instance to go away. app_admin_helper turns this process into
                // the pipe client.
                switch (e.Args[0])
                {
                    case "app_update_complete":
                        GetNotifier().ShowSuccess(string.Format(Tx.T("_BRIROTIX_UPDATED_NOTIFICATION_"), GetAppManager().GetVersionText()), "BriroTix", null, null, null);
                        break;
                    case "app_update_failed":
                        GetNotifier().ShowWarning(Tx.T("_BRIROTIX_UPDATE_FAILED_NOTIFICATION_"), () => GetAppManager().OpenReleasesPage(), null, TimeSpan.FromSeconds(20));
                        break;
                    case "app_admin":
                        {
                            // The elevated relaunch polls every 500 ms until the non-elevated
                            // instance it replaces has exited. If that takes about 20 seconds, the
                            // failure is logged and shown, and the new process kills itself.
                            var sw = Stopwatch.StartNew();
                            while (GetAppManager().IsAnotherInstanceRunning())
                            {
                                if (sw.Elapsed.Seconds >= 20)
                                {
                                    Logger.FatalAndNotify("Failed to run BriroTix as Admin_ The original process did not exited in a reasonable time", false);
                                    GetNotifier().ShowError(Tx.T("Failed to run BriroTix as Admin_ The original process did not exited in a reasonable time"), null, null, null, false);
                                    Process.GetCurrentProcess().Kill();
                                    break;
                                }
                                Thread.Sleep(500);
                            }
                            break;
                        }
                    case "app_admin_helper":
                        Logger.Info("Started as admin helper instance, Creating Admin client");
                        // ProcessCommand receives every message from the normal instance. The
                        // second callback ends the helper through ExitProgram2(false, true).
                        // Connect and StartListening run only at the end of OnStartup, after the
                        // window subsystems and background loop exist.
                        SetIpcClient(new PipeClient<CommandMessage>("WINTOP_ADMINHELPER", ProcessCommand, () =>
                        {
                            GetAppInstance().ExitProgram2(false, true);
                        }));
                        break;
                }
            }

            if (HasIpcClient())
            {
                // In the helper, activation comes from the synced cache as the log states; Reset
                // is the only activation call, and nothing is awaited or shown.
                Logger.Info("Loading activation state from cache (admin process helper mode)");
                GetActivationManager().Reset();
            }
            else
            {
                Logger.Info("Loading activation state");
                // The activation load is raced against a 30-second delay with Task.WhenAny. If the
                // delay wins, the load task keeps running unobserved, its result is never read,
                // and the timeout branch reports the failure.
                var t = GetActivationManager().LoadSettingsAsync();
                var tr = await Task.WhenAny(t, Task.Delay(TimeSpan.FromSeconds(30)));
                if (tr == t)
                {
                    var r = t.Result;
                    // A successful load can still be an unlicensed or expired state;
                    // ShowActivationNotification decides what to show. An ignored failure shows
                    // nothing. Any other failure is logged and passed to the failure notice.
                    if (r.IsSuccessful())
                    {
                        ShowActivationNotification(r.IsChanged(), false, r.IsTrialExpired(), false, false);
                    }
                    else if (!r.IsIgnored())
                    {
                        Logger.ErrorAndNotify(string.Format("Failed to load the activation state. {0}", r), false);
                        NotifyActivationLoadFailure(r.GetErrorMessage());
                    }

                    loadingLicenseWindow?.Close();

                    // Neither topmost nor active: startup waits here on a thread-pool loop that
                    // checks every 100 ms until the state becomes topmost or exit starts. Because
                    // of the await, the dispatcher keeps running, so dialogs and notifications
                    // opened above still work while startup is parked.
                    if (!GetActivationManager().IsTopmost() && !GetActivationManager().IsActive())
                    {
                        await Task.Run(async () =>
                        {
                            while (!IsExiting() && !GetActivationManager().IsTopmost())
                            {
                                await Task.Delay(TimeSpan.FromMilliseconds(100));
                            }
                        });

                        if (IsExiting())
                        {
                            return;
                        }
                    }
                }
                else
                {
                    loadingLicenseWindow?.Close();
                    NotifyActivationLoadFailure("Timeout getting activation information");
                    // The timeout notice may lead to an exit, so the flag is checked before any
                    // subsystem is initialized.
                    if (IsExiting()) return;
                }

                t = null;
            }

            Logger.Info("Load MonitorHwnd Manager subsystem");
            // Monitor and window registries start in both roles, because the helper also executes
            // window commands against tracked windows.
            MonitorRegistry.Initialize();

            Logger.Info("Load Window Manager subsystem");
            WindowManager.Initialize();

            // Keyboard hotkeys, mouse hotkeys, the tray icon and the startup dialog chain belong
            // only to the normal instance. The helper works only through pipe commands.
            if (!HasIpcClient())
            {
                Logger.Info("Loading hotkeys");
                BriroTix.HotKeys.HotKeysManager.Init();

                Logger.Info("Loading mouse hotkeys");
                MouseHotkeyManager.Start();

                Logger.Info("Creating system tray");
                TrayIconManager.Initialize();
                ShowStartupWindows();
            }

            Logger.Info("Start background thread loop");
            // A dirty activation state starts a fresh trial stopwatch, replacing any stopwatch
            // ShowActivationNotification created earlier. BackgroundLoop checks it hourly.
            if (GetActivationManager().IsDirty())
            {
                trialStopwatch = Stopwatch.StartNew();
            }

            // Started after WindowManager.Initialize, because every pass of the loop calls
            // WindowManager.OnTimerTick.
            StartBackgroundThread();

            if (!HasIpcClient())
            {
                // Closing sets the field to null, so this close only runs if the splash is still
                // referenced at this point.
                if (loadingLicenseWindow != null)
                {
                    Logger.Info("Closing the \"Getting license window\"");
                    loadingLicenseWindow.Close();
                }

                Logger.Info("Processing update check flow");

                #region Processing update check flow

                // The hourly interval and Tick handler are attached exactly once here.
                // SetUpdateCheckEnabled, SuspendTimers and ResumeTimers only flip IsEnabled, so
                // handlers never stack.
                checkUpdatesTimer.Interval = TimeSpan.FromHours(1);
                checkUpdatesTimer.Tick += async (ss, se) => await RunScheduledUpdateCheckAsync();

                // An immediate check runs only when game mode is off and the last check is more
                // than three days old. Hourly checks are then enabled only if it returns false,
                // meaning availability stayed unknown or an offered install did not complete. If
                // no immediate check runs, the timer stays off for this run.
                if (ShouldCheckForUpdates() && !await CheckForUpdatesAsync(null, true, true))
                {
                    // Schedule periodic checks
                    SetUpdateCheckEnabled(true);
                }

                #endregion

                // At most one rating prompt is scheduled per run, and none once the user has opted
                // out.
                if (!Cache.Values.Other.DontAskRateAgain)
                {
                    Logger.Info("Scheduling ask-for-rate dialog");
                    ScheduleAskForRate();
                }

                // ImportSettingsAsync sets this before restarting. Setting it back to null after
                // the success notice limits the message to the first run after an import.
                if (Settings.Instance.IsSettingsImportFile == true)
                {
                    // Remove the flag
                    GetNotifier().ShowSuccess(Tx.T("BriroTix started successfully with the newly imported settings"), "BriroTix", null, null, null);
                    Settings.Instance.IsSettingsImportFile = null;
                }
            }
            else
            {
                // Admin helper process
                try
                {
                    // The helper opens its pipe last, after window subsystems and the worker
                    // thread exist, so the first command finds everything ready. A failed connect
                    // or listen is logged and ends the helper.
                    GetIpcClient().Connect();
                    GetIpcClient().StartListening();
                }
                catch (Exception ex)
                {
                    Logger.FatalException(ex);
                    ExitProgram2(false, true);
                }
            }
        }

        /// <summary>
        /// Helper-side dispatcher for pipe messages. CommandId is cast to CommandType and Handle
        /// names the target window. For on/off commands, Parameter 1 means on and any other value
        /// means off. Unknown ids match no case and are ignored. Work is handed to QueueManager or
        /// the UI-thread helper rather than done inline. Per-window commands look the window up and
        /// do nothing when the helper does not track it.
        /// </summary>
        private void ProcessCommand(CommandMessage command)
        {
            Logger.Info(string.Format("Processing command id {0}", command.CommandId));
            switch ((CommandType)command.CommandId)
            {
                case CommandType.AddWindow:
                    // Registers a window with the helper. A handle already in the list is skipped.
                    // Parameter 1 marks it as previously unregistered. A null result from
                    // CreateWindowItem adds nothing. Initialize runs before the add and
                    // InitializeWindowItem after it.
                    ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
                    {
                        var windows = WindowManager.Windows;
                        if (windows.Contains(command.Handle))
                        {
                            // Window's already in the list. do nothing
                            return;
                        }

                        var wasUnregistered = command.Parameter == 1;

                        // The list is passed by ref, so CreateWindowItem may change which
                        // collection the local refers to; the later Add uses whatever it leaves
                        // there.
                        WindowManager.CreateWindowItem(ref windows, out var window, out _, out var zOrder, command.Handle, null, null, true, false, wasUnregistered);
                        if (window == null)
                        {
                            return;
                        }

                        window.Initialize(zOrder, wasUnregistered);

                        windows.Add(window, true);

                        WindowManager.InitializeWindowItem(window);
                    }, "VJ29R", true);
                    break;
                case CommandType.UnlistUnmanagedWindows:
                    ActionQueue.QueueManager.RunActionInThreadQueue2(WindowManager.UnlistUnmanagedWindows, "W1GCJ", true);
                    break;
                case CommandType.SetOnTop:
                    // Parameter 1 sets the window on top and any other value clears it. The ?.
                    // skips handles the helper does not track.
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.SetOnTop(command.Parameter == 1, true, true), "DL05L", true, null);
                    break;
                case CommandType.ToggleOnTop:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleOnTop(), "IOORW", true, null);
                    break;
                case CommandType.Shrink:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        var f = WindowManager.FindWindowItem(command.Handle);
                        if (f == null)
                            return;

                        // Same 1/other convention: 1 shrinks, anything else restores the window.
                        if (command.Parameter == 1)
                            f.ShrinkWindow2(null, null, true, false);
                        else
                            f.UnshrinkWindow(null, true, true);
                    }, "EP6K6", true, null);
                    break;
                case CommandType.ShrinkMinimizeToTaskbar:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ShrinkMinimizeToTaskbar(true), "MP7K1", true, null);
                    break;
                case CommandType.ShowCropSelector:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        var f = WindowManager.FindWindowItem(command.Handle);
                        if (f == null)
                            return;

                        f.ShowCropSelector2(false, null, true, true);
                    }, "NXZLI", true, null);
                    break;
                case CommandType.ToggleShrink:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleShrink(), "4CMY0", true, null);
                    break;
                case CommandType.ToggleShrinkMouseInteract:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleShrinkMouseInteract(), "74R9T", true, null);
                    break;
                case CommandType.ToggleShrinkCropEditor:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleShrinkCropEditor(), "IFF65", true, null);
                    break;
                case CommandType.DarkMode:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        var f = WindowManager.FindWindowItem(command.Handle);
                        if (f == null)
                            return;

                        // 1 enables dark mode for the window, any other value disables it.
                        if (command.Parameter == 1)
                            f.EnableDarkMode(null, null, true, false);
                        else
                            f.DisableDarkMode(null, true);
                    }, "OPFVV", true, null);
                    break;
                case CommandType.ToggleDarkMode:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleDarkMode(), "6T8SK", true, null);
                    break;
                case CommandType.Opacity:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        var f = WindowManager.FindWindowItem(command.Handle);
                        if (f == null)
                            return;

                        // 1 enables opacity, any other value disables it; the level itself is sent
                        // separately through RequestOpacityLevel or AdjustOpacity.
                        if (command.Parameter == 1)
                            f.EnableOpacity(null, null);
                        else
                            f.DisableOpacity(null, true);
                    }, "6G12F", true, null);
                    break;
                case CommandType.ToggleOpacity:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleOpacity(), "8AOJS", true, null);
                    break;
                case CommandType.ToggleClickThrough:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleClickThrough(), "0VHQP", true, null);
                    break;
                case CommandType.RequestOpacityLevel:
                    // The byte cast keeps only the low 8 bits of Parameter. Example: 300 becomes
                    // 44, and 255 passes through unchanged.
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.RequestOpacityLevel((byte)command.Parameter, null, null), "MEBJV", true, null);
                    break;
                case CommandType.AdjustOpacity:
                    // Unlike RequestOpacityLevel, the int Parameter is passed through without
                    // truncation.
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.AdjustOpacity(command.Parameter), "YLQYH", true, null);
                    break;
                case CommandType.ClickThroughOpacity:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.SetClickThroughOpacity(command.Parameter == 1, null, null), "39GEU", true, null);
                    break;
                case CommandType.GlassMode:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        var f = WindowManager.FindWindowItem(command.Handle);
                        if (f == null)
                            return;

                        // 1 enables glass mode, any other value disables it.
                        if (command.Parameter == 1)
                            f.EnableGlassMode(null, null, false, true);
                        else
                            f.DisableGlassMode(null, true);
                    }, "BAXF8", true, null);
                    break;
                case CommandType.ToggleGlassMode:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => WindowManager.FindWindowItem(command.Handle)?.ToggleGlassMode(), "YZ0TV", true, null);
                    break;
                case CommandType.MinimizeWindow:
                    // Minimize and close go to the UI-thread helper at ApplicationIdle priority
                    // instead of the action queue, with the wait flag false.
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => WindowManager.FindWindowItem(command.Handle)?.MinimizeWindow(true), "LCW6V", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.CloseWindow:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => WindowManager.FindWindowItem(command.Handle)?.CloseWindow(true), "O6QAX", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.MinimizeAllShrunkWindows:
                    // The bulk commands are request and response. Every path sends exactly one
                    // reply: Status carries the handle returned by WindowManager, and a null reply
                    // is sent when the call throws.
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        try
                        {
                            var hwnd = WindowManager.MinimizeAllShrunkWindows();
                            GetIpcClient().SendResponse(new IpcMessage
                            {
                                Status = hwnd
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorAndNotify(string.Format("Failed in WindowManager.MinimizeAllShrunkWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
                            GetIpcClient().SendResponse(null);
                        }
                    }, "DCGE0", true, null);
                    break;
                case CommandType.MinimizePipWindows:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        try
                        {
                            var hwnd = WindowManager.MinimizePipWindows();
                            GetIpcClient().SendResponse(new IpcMessage
                            {
                                Status = hwnd
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorAndNotify(string.Format("Failed in WindowManager.AllWinsMinimizeToTaskbarWithShrinkActive(). {0}", ex), false);
                            GetIpcClient().SendResponse(null);
                        }
                    }, "KP3M3", true, null);
                    break;
                case CommandType.MinimizeAllWindows:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        try
                        {
                            var hwnd = WindowManager.MinimizeAllWindows();
                            GetIpcClient().SendResponse(new IpcMessage
                            {
                                Status = hwnd
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorAndNotify(string.Format("Failed in WindowManager.MinimizeAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
                            GetIpcClient().SendResponse(null);
                        }
                    }, "CF9XE", true, null);
                    break;
                case CommandType.UntopAllWindows:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        try
                        {
                            var hwnd = WindowManager.UntopAllWindows();
                            GetIpcClient().SendResponse(new IpcMessage
                            {
                                Status = hwnd
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorAndNotify(string.Format("Failed in WindowManager.UnTopAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
                            GetIpcClient().SendResponse(null);
                        }
                    }, "55R2L", true, null);
                    break;
                case CommandType.UnshrinkAllWindows:
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        try
                        {
                            var hwnd = WindowManager.UnshrinkAllWindows();
                            GetIpcClient().SendResponse(new IpcMessage
                            {
                                Status = hwnd
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorAndNotify(string.Format("Failed in WindowManager.UnShrinkAllWindows(). Sending empty response to avoid deadlock. {0}", ex), false);
                            GetIpcClient().SendResponse(null);
                        }
                    }, "51JOP", true, null);
                    break;
                case CommandType.ReloadSettings:
                    // Reloads settings from storage so the helper picks up values the normal
                    // instance has saved.
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(ResetSettings, "WDOTF", true, null);
                    break;
                case CommandType.ApplyHighlightOption:
                    // Each apply, enable or refresh command reloads settings first. The message
                    // carries only an id, a handle and one number, so the helper must read the
                    // actual values from the saved settings.
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyHighlightOption(); }, "D615X", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ApplyDisableWhenMaximized:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyDisableWhenMaximized(); }, "VSCGO", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.RefreshHighlights:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.RefreshHighlights(); }, "I5IFY", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.SetCompactMode:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.SetCompactMode(command.Parameter == 1); }, "HV4B8", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ApplyOpacityLevel:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyOpacityLevel(); }, "K4U0P", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ApplyMouseAboveOpacity:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyMouseAboveOpacity(); }, "E775O", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.EnableToolbar:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.EnableToolbar(false, false); }, "7DP33", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.DisableToolbar:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.DisableToolbar(false, false); }, "JLW9R", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.RefreshToolbarPopup:
                    // The toolbar popup may not exist in the helper; ?. makes the refresh a no-op
                    // then.
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); ToolBarHoverController.ToolBarPopup()?.ApplyToolbarTheme(); }, "FCCYS", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ApplyTopMostState:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyTopMostState(); }, "6E2HJ", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ClearToolbarState:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); ToolBarHoverController.ToolBar()?.ApplyDefaultColor(); }, "XQKAO", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ResetToolbarPosition:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); ToolBarHoverController.ToolBar()?.ApplyArrowThickness(); }, "IEOWV", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.ApplyExclusionMode:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.ApplyExclusionMode(); }, "R8XTL", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.EnableGameModeCheck:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.EnableGameModeCheck(); }, "N9G7F", false, DispatcherPriority.ApplicationIdle);
                    break;
                case CommandType.DisableGameModeCheck:
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => { ResetSettings(); WindowManager.DisableGameModeCheck(); }, "SCJBQ", false, DispatcherPriority.ApplicationIdle);
                    break;
            }
        }

        /// <summary>
        /// Each startup dialog that closes shows the next queued one, so startup dialogs appear one
        /// at a time.
        /// </summary>
        private void OnStartupWindowClosed(object sender, EventArgs e) => ShowNextStartupWindow();

        /// <summary>
        /// Packaged installs get UwpAppManager; all others get AppController. Everything later that
        /// differs by install type goes through this object, including updates, elevation,
        /// autostart, restart registration and reviews.
        /// </summary>
        private static void LoadAppManager(StartupEventArgs e)
        {
            if (PackageHelper.IsPackagedApp())
            {
                Logger.Info("Loading the UwpAppManager");
                SetAppManager(new UwpAppManager(e));
            }
            else
            {
                Logger.Info("Loading the DesktopAppManager");
                SetAppManager(new AppController(e));
            }
        }

        /// <summary>
        /// Same packaged/desktop split for licensing. OnActivationStateChanged is combined with +
        /// onto any handler the manager already holds, rather than replacing it.
        /// </summary>
        private void LoadActivationManager()
        {
            if (PackageHelper.IsPackagedApp())
            {
                Logger.Info("Loading the UwpActivationManager");
                SetActivationManager(new UwpActivationManager());
            }
            else
            {
                Logger.Info("Loading the DesktopActivationManager");
                SetActivationManager(new DesktopActivationManager());
            }

            var manager = GetActivationManager();
            manager.SetStateChangedHandler(manager.GetStateChangedHandler() + OnActivationStateChanged);
        }

        /// <summary>
        /// Asks about autostart only for installed builds that do not already start with Windows
        /// and whose settings still allow asking. Both answers store the inverse of the don't-show
        /// checkbox. Only confirming registers autostart, elevated when IsRunAsAdmin is set.
        /// </summary>
        private void AskStartWithWindows()
        {
            // Start with windows, ask question
            if (!GetAppManager().IsInstalled() || GetAppManager().StartsWithWindows() || !Settings.Instance.General.AskForStartWithWindows)
                return;

            {
                var f = ConfirmDialog.CreateStartWithWindowsDialog();
                f.YesButtonClicked += (s, e) =>
                {
                    Settings.Instance.General.AskForStartWithWindows = !f.DontShowCheckBox.IsChecked.GetValueOrDefault();
                    GetAppManager().SetStartWithWindows(true, Settings.Instance.General.IsRunAsAdmin);
                };
                f.NoButtonClicked += (s, e) => Settings.Instance.General.AskForStartWithWindows = !f.DontShowCheckBox.IsChecked.GetValueOrDefault();
                EnqueueStartupWindow(f);
            }
        }

        /// <summary>
        /// Queues the setup wizard when settings request it. The field keeps the open wizard and is
        /// cleared on close.
        /// </summary>
        private void ShowSettingsWizardIfNeeded()
        {
            // Settings wizard
            if (!Settings.Instance.General.ShowSettingsWizard)
                return;

            settingsWizardWindow = new SettingsWizardWindow();
            settingsWizardWindow.Closed += OnSettingsWizardClosed;
            EnqueueStartupWindow(settingsWizardWindow);
        }

        private void OnSettingsWizardClosed(object sender, EventArgs e) => settingsWizardWindow = null;

        /// <summary>
        /// FIFO of dialogs for the startup chain. Each dialog gets a Closed handler that shows the
        /// next one, so only the head is ever shown.
        /// </summary>
        private readonly List<Window> startupWindows = new List<Window>();
        private void EnqueueStartupWindow(Window window)
        {
            window.Closed += OnStartupWindowClosed;
            startupWindows.Add(window);
        }

        /// <summary>
        /// In game mode nothing is shown and the queue is left as it is. Otherwise the head is
        /// shown without waiting and removed. Example: with [admin question, wizard] queued, the
        /// first call shows the admin question and leaves [wizard]. Closing the question then shows
        /// the wizard.
        /// </summary>
        private void ShowNextStartupWindow()
        {
            if (WindowManager.IsGameMode())
            {
                return;
            }

            if (startupWindows.Count == 0)
            {
                return;
            }

            startupWindows[0].Show();
            startupWindows.RemoveAt(0);
        }

        /// <summary>
        /// The enqueue order is the display order: run-as-admin question, start-with-Windows
        /// question, settings wizard, then a Pro offer. The final call starts the chain.
        /// </summary>
        private void ShowStartupWindows()
        {
            AskRunAsAdmin();
            AskStartWithWindows();
            ShowSettingsWizardIfNeeded();

            ShowProDialogs();
            ShowNextStartupWindow();
        }

        /// <summary>
        /// Skipped when activation is topmost, when a promotion dialog already exists, or when the
        /// trial-expired dialog is enabled, since ShowActivationNotification covers that case. A
        /// due promotion wins over the upgrade suggestion. Both are created with show=false so the
        /// startup queue decides when they appear.
        /// </summary>
        private void ShowProDialogs()
        {
            if (GetActivationManager().IsTopmost())
                return;

            if (HasLicenseWindow())
                return;

            if (Settings.Instance.Activation.ShowTrialExpiredDialog)
                return;

            if (PromotionCouponDialog.ShouldSuggestPromotion())
            {
                ShowLicenseWindow(false);
                EnqueueStartupWindow(promotionCouponDialog);

                return;
            }

            if (Settings.Instance.Activation.ShowSuggestProVerDialog)
            {
                ShowProUpgrade(false);
                EnqueueStartupWindow(suggestProWindow);
            }
        }

        private void OnSuggestProWindowClosed(object sender, EventArgs e) => suggestProWindow = null;

        private void OnPromotionDialogClosed(object sender, EventArgs e) => promotionCouponDialog = null;

        /// <summary>
        /// Asks only when auto-update is supported, settings want elevation, the process is not
        /// elevated, and asking is still allowed. Confirming relaunches elevated; the onStarted
        /// callback sets IsRunAsAdmin just before this process is killed. Declining clears
        /// IsRunAsAdmin.
        /// </summary>
        private void AskRunAsAdmin()
        {
            // Run as admin, ask question
            if (!GetAppManager().SupportsAutoUpdate() || !Settings.Instance.General.IsRunAsAdmin || GetAppManager().IsAdministrator() || !Settings.Instance.General.AskForRunAsAdmin)
                return;

            {
                var f = ConfirmDialog.CreateRunAsAdminDialog((confirmed, askAgain) =>
                {
                    Settings.Instance.General.AskForRunAsAdmin = askAgain;
                    if (confirmed)
                    {
                        RestartAsAdmin(() => Settings.Instance.General.IsRunAsAdmin = true, null);
                    }
                    else
                    {
                        Settings.Instance.General.IsRunAsAdmin = false;
                    }
                });
                EnqueueStartupWindow(f);
            }
        }

        /// <summary>
        /// Activation manager callback. The changed flag is passed through, and all trial and
        /// deactivation flags are false.
        /// </summary>
        private void OnActivationStateChanged(bool changed) => ShowActivationNotification(changed, false, false, false, false);

        private Thread backgroundThread;
        /// <summary>
        /// Reset while the crash window is open; BackgroundLoop waits on it before each pass.
        /// </summary>
        private readonly ManualResetEvent backgroundResumed = new ManualResetEvent(true);
        /// <summary>
        /// Body of the STA worker thread. Each pass sleeps 10 ms, calls RunNextQueuedAction, runs
        /// the hourly trial check, and ticks the window manager. Exceptions from the check and tick
        /// are logged and the loop continues. After the exit flag is set, it disables the queue,
        /// clears window items, and requests dispatcher shutdown at Render priority. Clearing
        /// isQueueRunning last signals EnsureExit that the worker is done.
        /// </summary>
        public void BackgroundLoop()
        {
            ActionQueue.QueueManager.SetQueueEnabled(true);
            SetIsQueueRunning(true);
            while (!IsExiting())
            {
                Thread.Sleep(10);
                backgroundResumed.WaitOne();
                ActionQueue.QueueManager.RunNextQueuedAction();
                try
                {
                    // The hourly trial check runs only in the normal instance and only while
                    // activation is dirty and topmost.
                    if (!HasIpcClient() && GetActivationManager().IsDirty() && GetActivationManager().IsTopmost())
                    {
                        // Elapsed.Hours is the hour part of the span. With a null stopwatch the
                        // lifted comparison is false and nothing happens. Example: at 1 h 05 min
                        // the status is queried, a change raises a notification, and Restart
                        // starts the next hour from zero.
                        if (trialStopwatch?.Elapsed.Hours >= 1)
                        {
                            Logger.Info("Checking activation state");
                            GetActivationManager().GetStatus(out var changed, out var trialExpired);
                            if (changed)
                            {
                                ShowActivationNotification(true, false, trialExpired, false, false);
                            }

                            trialStopwatch.Restart();
                        }
                    }

                    WindowManager.OnTimerTick();
                }
                catch (Exception ex)
                {
                    Logger.FatalException(ex);
                }
            }

            // The queue is switched off before window items are cleared, so no further queued
            // actions are run by this loop.
            ActionQueue.QueueManager.SetQueueEnabled(false);
            WindowManager.ClearWindowItems();

            // Shutdown even for the background process
            GetAppInstance().Dispatcher.BeginInvokeShutdown(DispatcherPriority.Render);

            SetIsQueueRunning(false);
        }

        /// <summary>
        /// Starts a worker only if none is alive, so repeated calls are harmless. It is an STA
        /// background thread, so it does not keep the process alive by itself. Its id is registered
        /// with QueueManager before Start, so the id is in place before the first queued action
        /// runs.
        /// </summary>
        private void StartBackgroundThread()
        {
            if (backgroundThread == null || !backgroundThread.IsAlive)
            {
                backgroundThread = new Thread(BackgroundLoop)
                {
                    Name = "Main background thread",
                    IsBackground = true
                };
                backgroundThread.SetApartmentState(ApartmentState.STA);

                ActionQueue.QueueManager.SetUiThreadId(backgroundThread.ManagedThreadId);
                backgroundThread.Start();
            }
        }

        /// <summary>
        /// Relaunches the same executable with the app_admin argument, using ShellExecute and the
        /// runas verb, which makes Windows show its elevation prompt. On success onStarted runs and
        /// this process is killed, so the true return is never observed. A refused prompt makes
        /// Process.Start throw, which lands in the catch: onFailed runs, the error is shown, and
        /// false is returned.
        /// </summary>
        public bool RestartAsAdmin(Action onStarted = null, Action onFailed = null)
        {
            try
            {
                var appFile = Environment.ProcessPath;
                var p = new Process
                {
                    StartInfo = { FileName = appFile, Arguments = "app_admin", UseShellExecute = true, Verb = "runas" }
                };
                if (!p.Start())
                {
                    Logger.ErrorAndNotify("Failed to start BriroTix as admin", false);
                    GetNotifier().ShowError("Failed to start BriroTix as admin", null, null, null, false);
                    onFailed?.Invoke();
                    return false;
                }

                onStarted?.Invoke();

                Process.GetCurrentProcess().Kill();
                return true;
            }
            catch (Exception e)
            {
                onFailed?.Invoke();
                Logger.FatalAndNotify(string.Format("Unable to start window as admin. Ex: {0}", e), false);
                GetNotifier().ShowException(e, "Start BriroTix as Admin");
            }

            return false;
        }

        /// <summary>
        /// Runs the action at once when asking is disabled or a helper pipe already exists.
        /// Otherwise one shared confirmation opens on the UI thread. A request that arrives while
        /// it is open only focuses it; that request's action and declined callback are never run.
        /// Both answers store the inverse of the don't-show checkbox, which starts checked.
        /// </summary>
        private static void RunWithAdminAccess(Action action, Action declined = null)
        {
            if (!Settings.Instance.General.AskForAdminAccess || HasIpcServer())
            {
                action();
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (adminAccessDialog != null)
                {
                    adminAccessDialog.Focus();
                }
                else
                {
                    var f = new ConfirmDialog()
                    {
                        Message = { Text = Tx.T("_ASK_ADMIN_ACCESS_DIALOG_") },
                        DontShowCheckBox = { Visibility = Visibility.Visible, IsChecked = true }
                    };
                    adminAccessDialog = f;
                    adminAccessDialog.YesButtonClicked += (s, e) =>
                    {
                        Settings.Instance.General.AskForAdminAccess = !adminAccessDialog.IsDontShowChecked();
                        action();
                    };
                    adminAccessDialog.NoButtonClicked += (s, e) =>
                    {
                        Settings.Instance.General.AskForAdminAccess = !adminAccessDialog.IsDontShowChecked();
                        declined?.Invoke();
                    };
                    // Clearing the field on close lets the next request open a fresh dialog.
                    adminAccessDialog.Closed += (s, e) => adminAccessDialog = null;
                    adminAccessDialog.Show();
                }
            }, "0OLRX", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The one admin-access prompt currently open, shared by all RunWithAdminAccess calls.
        /// </summary>
        private static ConfirmDialog adminAccessDialog;

        /// <summary>
        /// Normal instance's end of the pipe. It stays null until StartAdminHelper succeeds and
        /// becomes null again when the helper exits or startup fails.
        /// </summary>
        private static PipeCommandServer<CommandMessage> ipcServer;
        private static PipeClient<CommandMessage> ipcClient;
        /// <summary>
        /// Reentrancy guard: a call made while the helper is still starting returns immediately.
        /// The finally block resets it.
        /// </summary>
        private bool isStartingAdminHelper;

        /// <summary>
        /// Starts the elevated helper through the app manager, then creates and starts the pipe
        /// server on the name the helper connects to. The server's function joins id, handle and
        /// parameter into one string. Example: id 3, handle 1234, parameter 1 gives "312341". On
        /// any failure the half-started helper is killed if possible, the server is cleared, and
        /// the exception is rethrown to the caller.
        /// </summary>
        public void StartAdminHelper()
        {
            if (isStartingAdminHelper || HasIpcServer())
                return;

            isStartingAdminHelper = true;

            try
            {
                Logger.Info("Starting the admin helper process");

                adminHelperProcess = GetAppManager().CreateElevatedProcess("app_admin_helper");
                if (!adminHelperProcess.Start())
                {
                    var e = new Exception("Failed to start BriroTix as admin helper instance");
                    Logger.ErrorException(e);
                    throw e;
                }

                // After the helper exits, its pipe is closed (unless the app is exiting, whose
                // teardown closes it) and HasIpcServer turns false, so the next ExecuteCommands
                // starts a new helper.
                adminHelperProcess.Exited += (s, e) => { if (!IsExiting()) GetIpcServer()?.Close(); SetIpcServer(null); };
                adminHelperProcess.EnableRaisingEvents = true;

                WindowManager.RefreshToolbar();
                SetIpcServer(new PipeCommandServer<CommandMessage>("WINTOP_ADMINHELPER", command => string.Format("{0}{1}{2}", command.CommandId, command.Handle, command.Parameter)));
                GetIpcServer().StartAndInitConnection();
                // Window states are pushed to all windows only after the server has started.
                WindowManager.ApplyWindowStatesToAll();
                Logger.Info("Adming helper process successfully started");
            }
            catch (Exception ex)
            {
                if (adminHelperProcess != null)
                {
                    try
                    {
                        adminHelperProcess?.Kill();
                    }
                    catch (NotSupportedException)
                    {
                        // Expected for process run in priveledge that are not the same as currently run
                    }
                    catch (InvalidOperationException)
                    {
                        // When process has exited
                    }
                }

                SetIpcServer(null);
                Logger.ErrorAndNotify(string.Format("An error has occurred while running the Admin helper process. {0}", ex), false);
                throw ex;
            }
            finally
            {
                isStartingAdminHelper = false;
            }
        }

        /// <summary>
        /// Sends a batch to the helper in list order, starting the helper first if needed. With
        /// askForAdminAccess the work runs through RunWithAdminAccess. It may then run later on the
        /// UI thread after the user confirms, or never, because the declined callback is null.
        /// Errors go to onError when one is given; otherwise they are logged and rethrown from
        /// wherever the work ran.
        /// </summary>
        public void ExecuteCommands(List<CommandMessage> commands, bool askForAdminAccess = false, Action<Exception> onError = null, Action onCompleted = null)
        {
            if (askForAdminAccess)
            {
                RunWithAdminAccess(() =>
                {
                    try
                    {
                        StartAdminHelper();
                        foreach (var command in commands)
                        {
                            GetIpcServer().SendCommand(command, false);
                        }

                        onCompleted?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        if (onError != null)
                        {
                            onError.Invoke(ex);
                        }
                        else
                        {
                            Logger.ErrorException(ex);
                            throw;
                        }
                    }
                }, null);
            }
            else
            {
                try
                {
                    StartAdminHelper();
                    foreach (var command in commands)
                    {
                        GetIpcServer().SendCommand(command, false);
                    }

                    onCompleted?.Invoke();
                }
                catch (Exception ex)
                {
                    if (onError != null)
                    {
                        onError.Invoke(ex);
                    }
                    else
                    {
                        Logger.ErrorException(ex);
                        throw;
                    }
                }
            }
        }

        private void OnLoadingLicenseWindowClosing(object sender, CancelEventArgs e) => loadingLicenseWindow = null;

        /// <summary>
        /// Measures time since the last hourly trial check. It stays null until a dirty activation
        /// state is seen.
        /// </summary>
        private Stopwatch trialStopwatch;
        private Process adminHelperProcess;
        /// <summary>
        /// Marks the rating timer as paused by SuspendTimers rather than finished, so ResumeTimers
        /// knows to re-enable it.
        /// </summary>
        private static bool askRateSuspended;
        /// <summary>
        /// Pauses only timers that are running and remembers which, so ResumeTimers restores
        /// exactly those. The helper has no timers and returns at once.
        /// </summary>
        public static void SuspendTimers()
        {
            if (HasIpcClient())
                return;

            if (checkUpdatesTimer.IsEnabled)
            {
                Logger.Info("Suspending checkUpdatesDispatcher");
                checkUpdatesTimer.IsEnabled = false;
                checkUpdatesSuspended = true;
            }

            if (askRateTimer.IsEnabled)
            {
                Logger.Info("Suspending askRateDispatcherTimer");
                askRateTimer.IsEnabled = false;
                askRateSuspended = true;
            }
        }

        /// <summary>
        /// Re-enables only what SuspendTimers paused. Example: if only the rating timer was running
        /// at suspend time, only it comes back. A re-enabled DispatcherTimer counts its interval
        /// again from that moment.
        /// </summary>
        public static void ResumeTimers()
        {
            if (HasIpcClient())
                return;

            if (checkUpdatesSuspended)
            {
                Logger.Info("Resuming checkUpdatesDispatcher");
                checkUpdatesTimer.IsEnabled = true;
                checkUpdatesSuspended = false;
            }

            if (askRateSuspended)
            {
                Logger.Info("Resuming askRateDispatcherTimer");
                askRateTimer.IsEnabled = true;
                askRateSuspended = false;
            }
        }

        /// <summary>
        /// Leaves the timer as it is when it is already in the requested state. Enabling is skipped
        /// while the timer is marked suspended, leaving ResumeTimers to turn it back on. Disabling
        /// also clears the suspended mark, so ResumeTimers does not turn the timer back on.
        /// </summary>
        public static void SetUpdateCheckEnabled(bool enable)
        {
            Logger.Info($"ScheduleProcessCheckForUpdates(): enable = {enable}");

            if (checkUpdatesTimer.IsEnabled == enable)
            {
                // Already set
                if (!enable)
                    checkUpdatesSuspended = false;
                return;
            }

            if (enable)
            {
                if (checkUpdatesSuspended)
                {
                    Logger.Info("Skipping (checkUpdatesScheduledSuspended)");
                    // Check updates scheduling suspended
                    return;
                }
            }
            else
            {
                checkUpdatesSuspended = false;
            }

            checkUpdatesTimer.IsEnabled = enable;
        }

        /// <summary>
        /// Hourly tick body: no owner window, errors not shown, self-update allowed.
        /// </summary>
        private static async Task RunScheduledUpdateCheckAsync()
        {
            await CheckForUpdatesAsync(null, false, true);
        }

        /// <summary>
        /// Asks the app manager about availability once per process and caches the answer. True
        /// means this check needs no repeat: no update exists, the caller only wanted to know
        /// (selfUpdate false), the install succeeded, or the download page was offered. False means
        /// availability is still unknown or an offered install did not complete. When
        /// HasUpdateAvailable is false, the user gets a dialog offering the releases page instead.
        /// </summary>
        public static async Task<bool> CheckForUpdatesAsync(Window ownerWindow, bool showError, bool selfUpdate)
        {
            if (!GetIsNewVersionAvailable().HasValue)
            {
                Logger.Info(string.Format("IsNewVersionAvailable is null, checking if we have new version"));
                var v = await GetAppManager().CheckForUpdatesAsync(ownerWindow, showError);
                SetIsNewVersionAvailable(v);
            }

            Logger.Info(string.Format("IsNewVersionAvailable={0}", GetIsNewVersionAvailable()));
            // Still unknown after asking means the check produced no answer. False tells the
            // startup path to keep hourly retries on.
            if (!GetIsNewVersionAvailable().HasValue)
            {
                return false;
            }

            // No update: hourly checks stop and the cached false answers all later calls.
            if (GetIsNewVersionAvailable() == false)
            {
                SetUpdateCheckEnabled(false);
                return true;
            }

            // We have an update here
            if (GetAppManager().HasUpdateAvailable())
            {
                // The caller only wanted to know whether an update exists; nothing is installed
                // and the timer is left as it is.
                if (!selfUpdate)
                {
                    return true;
                }

                Logger.Info($"Calling to AppManager.InstallUpdatesAsync(): ownerWindow={ownerWindow},silentInstallUpdate={silentInstallUpdate},showError={showError}");
                var result = await GetAppManager().InstallUpdateAsync(ownerWindow, silentInstallUpdate, showError);
                Logger.Info($"result={result}");
                if (!result.HasValue)
                {
                    // Could not check or asked not to update now, future silent checks will choose to update
                    silentInstallUpdate = true;
                }
                else
                {
                    // Update declined
                    if (result == false)
                    {
                        SetUpdateCheckEnabled(false);
                        GetNotifier().ShowInformation(Tx.T("BriroTix will not ask you to update until the next restart"), "BriroTix", null, null, null);
                    }
                }

                // A completed install also stops periodic checks. A false result already stopped
                // them above, and null leaves the timer unchanged.
                if (result == true)
                {
                    SetUpdateCheckEnabled(false);
                }

                return result == true;
            }

            Logger.Info("Asking the user if he wants to download new version");
            var f = new ConfirmDialog()
            {
                Message = { Text = string.Format(Tx.T("A new version has been released _X_ would you like to download it now_"), GetAppManager().GetLatestVersion()) }
            };
            f.YesButtonClicked += (s, e) => GetAppManager().OpenReleasesPage();
            // The timer is switched off before awaiting the dialog, so an hourly tick cannot open
            // a second prompt while this one is open.
            SetUpdateCheckEnabled(false);
            await WpfHelpers.ShowPopupAsync(f);

            return true;
        }

        /// <summary>
        /// Never during game mode. A missing or unparsable stored time counts as due. Otherwise the
        /// whole number of days must exceed 3. Example: 3.9 days gives (int)3.9 = 3, not due; 4.2
        /// days gives 4, due.
        /// </summary>
        private static bool ShouldCheckForUpdates()
        {
            if (WindowManager.IsGameMode())
                return false;

            if (Settings.Instance.General.Updates.LastUpdateCheckTime == null)
                return true;

            if (!DateTime.TryParse(Settings.Instance.General.Updates.LastUpdateCheckTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastCheckTime))
                return true;

            return (int)(DateTime.Now - lastCheckTime).TotalDays > 3;
        }

        /// <summary>
        /// Becomes true after an install attempt returns null and stays true for the rest of the
        /// run, so later installs are requested in silent mode.
        /// </summary>
        private static bool silentInstallUpdate;
        /// <summary>
        /// Marks the update timer as paused by SuspendTimers. ResumeTimers uses it to turn the
        /// timer back on, and SetUpdateCheckEnabled(true) defers to it.
        /// </summary>
        private static bool checkUpdatesSuspended;

        /// <summary>
        /// Forces TLS 1.2 for connections made through ServicePointManager and overrides the system
        /// drop-shadow resource with false for the app's resources. It also caches this process's
        /// id.
        /// </summary>
        private static void ConfigureEnvironment()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Current.Resources[SystemParameters.DropShadowKey] = false;

            SetProcessId(Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Only OutOfMemoryException and StackOverflowException count as critical, matched by exact
        /// type. For those the app exits without restart and true is returned so callers stop. Any
        /// other exception returns false and is left to the caller.
        /// </summary>
        private bool HandleCriticalException(Exception exception)
        {
            var aet = exception.GetType();
            if (aet != typeof(OutOfMemoryException) && aet != typeof(StackOverflowException))
                return false;

            Logger.ErrorAndNotify(string.Format("Detected an exception that can't be handled. Exception: {0}", exception), false);

            try
            {
                ExitProgram2(false, true);
            }
            catch (Exception e)
            {
                Logger.ErrorAndNotify(string.Format("Failed in ExitProgram(). Error: {0}", e), false);
            }
            return true;
        }

        /// <summary>
        /// Handles one exception at a time: while the error window exists, further calls return
        /// early. The worker thread and queue are paused, along with anchor positioning if it was
        /// running, while the user decides. Each is resumed only if its pause succeeded. Dismiss or
        /// abort ends the app, with abort also requesting a restart, and failing to open the window
        /// also ends it.
        /// </summary>
        public async Task HandleExceptionAsync(Exception exception)
        {
            if (HandleCriticalException(exception) || fatalErrorWindow != null)
                return;

            var isExitIssue = false;
            var restartAfterExit = false;
            // Exceptions sent from callback tasks
            Logger.ErrorAndNotify(string.Format("Got fatal exception and handled by App_OnDispatcherUnhandledException: {0}", exception), false);

            // Matched by exact message text; such exceptions are logged above and otherwise
            // ignored.
            if (exception.Message == "The parameter is incorrect")
            {
                Logger.WarnMessage("Skipping and ignoring exception");
                return;
            }

            if (IsExiting())
            {
                return;
            }

            // Captured before anything is paused, so only positioning that was actually running
            // gets suspended and later resumed.
            var supense = WindowManager.GetAnchorEngine()?.IsRunning() ?? false;
            var resumeElementsManagerThread = false;
            var resumeOnRunningThread = false;

            try
            {
                // BackgroundLoop pauses before its next pass until the crash window is closed.
                backgroundResumed.Reset();
                ActionQueue.QueueManager.SetQueueEnabled(false);
                resumeOnRunningThread = true;
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify(string.Format("Failed to suspend onRunningThread. Exception: {0}", ex), false);
                Logger.FatalException(ex);
            }

            if (supense)
            {
                try
                {
                    WindowManager.GetAnchorEngine().Suspend();
                    resumeElementsManagerThread = true;
                }
                catch (Exception ex)
                {
                    Logger.ErrorAndNotify(string.Format("Failed to stop AbortPositioningThread. Exception: {0}", ex), false);
                }
            }

            try
            {
                fatalErrorWindow = new FatalErrorWindow(exception);
                await WpfHelpers.ShowPopupAsync(fatalErrorWindow);

                // Both dismiss and abort mean exit; only abort also asks for a restart.
                isExitIssue = fatalErrorWindow.GetDismissed() || fatalErrorWindow.GetAborted();
                restartAfterExit = fatalErrorWindow.GetAborted();
                fatalErrorWindow = null;
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify(string.Format("Failed to open fatal error window. Exception: {0}", ex), false);
                isExitIssue = true;
            }

            try
            {
                if (resumeOnRunningThread)
                {
                    ActionQueue.QueueManager.SetQueueEnabled(true);
                    backgroundResumed.Set();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify(string.Format("Failed to resume onRunningThread. Exception: {0}", ex), false);
            }

            if (resumeElementsManagerThread)
            {
                try
                {
                    WindowManager.GetAnchorEngine().Resume();
                }
                catch (Exception ex)
                {
                    Logger.ErrorAndNotify(string.Format("Failed to resume elements manager thread. Exception: {0}", ex), false);
                }
            }

            if (isExitIssue)
            {
                try
                {
                    ExitProgram2(restartAfterExit, true);
                }
                catch (Exception ex)
                {
                    Logger.FatalAndNotify(string.Format("Failed in ExitProgram(). Error: {0}", ex), false);
                }
            }
        }

        /// <summary>
        /// Non-null while the error window is open. It also blocks a second error window from
        /// opening.
        /// </summary>
        private static FatalErrorWindow fatalErrorWindow;
        /// <summary>
        /// Limits the Pro-only warning to once until the notice's callback re-arms it.
        /// </summary>
        private bool unsavedConfigNotified;

        /// <summary>
        /// Critical exceptions are left unhandled after the exit request. All others are marked
        /// handled before the await; setting the flag after it would be too late for the
        /// dispatcher, which must keep running while the error window is shown.
        /// </summary>
        private async void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (HandleCriticalException(e.Exception))
                return;

            e.Handled = true;
            await HandleExceptionAsync(e.Exception);
        }

        /// <summary>
        /// The delay comes from the cached last-ask time. A missing time, or one in the future, is
        /// reset to now with a 15-day wait. Otherwise the span is 3 days after an earlier prompt or
        /// 15 days before the first, minus time already elapsed; if that has passed, the prompt
        /// comes 3 hours after startup. Example: 10 days elapsed, not yet asked: 15 − 10 = 5 days.
        /// Fifteen days stays under DispatcherTimer's roughly 24.8-day interval limit.
        /// </summary>
        private void ScheduleAskForRate()
        {
            TimeSpan tsDelay;

            if (Cache.Values.Other.LastAskRateTime == null ||
               !Cache.Values.Other.LastAskRateTime.HasValue ||
                Cache.Values.Other.LastAskRateTime.Value >= DateTime.Now)
            {
                // First time, ask in 15 days
                Cache.Values.Other.LastAskRateTime = DateTime.Now;
                tsDelay = TimeSpan.FromDays(15);
            }
            else
            {
                // Schedule
                var fromNow = DateTime.Now - Cache.Values.Other.LastAskRateTime.Value;
                var ts = Cache.Values.Other.AskedToRate ?
                    TimeSpan.FromDays(3) :
                    TimeSpan.FromDays(15);

                if (fromNow < ts)
                {
                    tsDelay = ts - fromNow;
                }
                else
                {
                    tsDelay = TimeSpan.FromHours(3);
                }
            }

            askRateTimer.Interval = tsDelay;
            askRateTimer.Tick += AskRateTimerTick;
            askRateTimer.Start();
        }

        /// <summary>
        /// With isChanging true, activation state is saved first. Topmost activation, or a call
        /// with isChanging false, returns true. Otherwise it returns false. The first such false in
        /// a run also shows the Pro-only warning and hands ResetUnsavedConfigNotice to the
        /// notifier, which clears the flag when it runs.
        /// </summary>
        public bool CanLeaveUnsavedConfig(bool isChanging)
        {
            if (isChanging)
            {
                GetActivationManager().Save();
            }

            if (GetActivationManager().IsTopmost())
            {
                return true;
            }

            if (!isChanging)
                return true;

            // One popup per settings manager on its entire life time

            if (unsavedConfigNotified)
                return false;

            unsavedConfigNotified = true;
            GetNotifier().ShowWarning(Tx.T("The following configuration is not saved and is available only in BriroTix Pro"), null, ResetUnsavedConfigNotice, null);

            return false;
        }

        /// <summary>
        /// Stops the timer first so the prompt fires once per run. The dialog is not topmost, not
        /// activated, and shown in the taskbar, so it does not take focus. Whatever the answer, the
        /// user is marked as asked and the checkbox is stored. Confirming starts the review flow;
        /// declining offers a feedback page instead.
        /// </summary>
        private async void AskRateTimerTick(object sender, EventArgs e)
        {
            // It won't fire again
            askRateTimer.Stop();

            {
                var dialog = new ConfirmDialog()
                {
                    Message = { Text = Tx.T("_ASK_FOR_RATE_QUESTION_") },
                    DontShowCheckBox = { Visibility = Visibility.Visible },
                    Topmost = false,
                    ShowActivated = false,
                    ShowInTaskbar = true
                };
                await WpfHelpers.ShowPopupAsync(dialog);

                Cache.Values.Other.AskedToRate = true;
                Cache.Values.Other.DontAskRateAgain = dialog.IsDontShowChecked();

                if (dialog.IsConfirmed())
                {
                    // Only a review flow that reports success turns prompts off for good,
                    // overriding the checkbox, and shows the thanks window.
                    var r = await GetAppManager().ReviewAppAsync(null);
                    if (r)
                    {
                        Cache.Values.Other.DontAskRateAgain = true;
                        new CloseDialogWindow() { Message = { Text = Tx.T("_THANKS_FOR_FEEDBACK_MESSAGE_") } }.Show();
                    }
                }
                else
                {
                    // Not interested in 5 stars, ask for feedback
                    var f = new ConfirmDialog();
                    f.Message.Text = Tx.T("_PROVIDE_FEEDBACK_QUESTION_");

                    await WpfHelpers.ShowPopupAsync(f);
                    if (f.IsConfirmed())
                    {
                        Process.Start(new ProcessStartInfo("https://support.example/contact/") { UseShellExecute = true });
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first match: anchoring enabled, an active toolbar popup or toolbar,
        /// or any tracked window with an active feature. Returns false when none applies, including
        /// an empty window list.
        /// </summary>
        public static bool HasActiveLicenseOrWindows()
        {
            if (WindowManager.IsAnchorEnabled())
                return true;

            if (ToolBarHoverController.ToolBarPopup()?.IsActive ?? false)
                return true;

            if (ToolBarHoverController.ToolBar()?.IsActive ?? false)
                return true;

            return WindowManager.Windows.GetItems().Any(w => w.HasActiveFeature());
        }

        /// <summary>
        /// Non-null while its dialog exists, cleared by Closed handlers. The null checks keep one
        /// instance of each dialog at a time.
        /// </summary>
        private PromotionCouponDialog promotionCouponDialog;
        private TrialExpiredDialog trialExpiredDialog;

        /// <summary>
        /// Keeps one promotion dialog. An existing one is activated, whatever show says. Otherwise
        /// a new one is created and shown only when show is true; a hidden instance is left for the
        /// startup queue.
        /// </summary>
        public void ShowLicenseWindow(bool show)
        {
            if (promotionCouponDialog != null)
            {
                promotionCouponDialog.Activate();
                return;
            }

            promotionCouponDialog = PromotionCouponDialog.Create();
            promotionCouponDialog.Closed += OnPromotionDialogClosed;

            if (show)
                promotionCouponDialog.Show();
        }

        /// <summary>
        /// Brings an open Pro suggestion window forward; without one, opens settings on the
        /// Activation view.
        /// </summary>
        public void ActivateOrShowSettings()
        {
            if (suggestProWindow != null)
            {
                suggestProWindow.Activate();
                return;
            }

            ShowSettings(WindowView.Activation);
        }

        /// <summary>
        /// Does nothing when the window was never created or has already closed; otherwise closes
        /// it and drops the reference so the next ShowSettings builds a new one.
        /// </summary>
        public void CloseSettings()
        {
            if (settingsWindow == null || settingsWindow.GetIsClosed())
                return;

            settingsWindow?.Close();
            settingsWindow = null;
        }

        /// <summary>
        /// Reused across ShowSettings calls. GetIsClosed covers a closed window whose reference was
        /// not cleared.
        /// </summary>
        private SettingsWindow settingsWindow;
        private SettingsWizardWindow settingsWizardWindow;
        /// <summary>
        /// Builds a new window only when there is none or it has closed. An open one switches to
        /// the requested view, is shown, and is activated only if it is not already active.
        /// </summary>
        public void ShowSettings(WindowView view = default(WindowView))
        {
            if (settingsWindow == null || settingsWindow.GetIsClosed())
            {
                settingsWindow = new SettingsWindow(view);
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.ShowView(view);
                settingsWindow.Show();
                if (!settingsWindow.IsActive)
                {
                    settingsWindow.Activate();
                }
            }
        }

        /// <summary>
        /// The single Pro suggestion window, cleared by its Closed handler.
        /// </summary>
        private SuggestProWindow suggestProWindow;
        /// <summary>
        /// A new window is shown only when show is true. An existing one is activated whatever show
        /// says.
        /// </summary>
        public void ShowProUpgrade(bool show)
        {
            if (suggestProWindow == null)
            {
                suggestProWindow = new SuggestProWindow();
                suggestProWindow.Closed += OnSuggestProWindowClosed;
                if (show)
                {
                    suggestProWindow.Show();
                }
            }
            else
            {
                suggestProWindow.Activate();
            }
        }

        /// <summary>
        /// Reloads settings from storage, dropping unsaved in-memory changes. The helper calls this
        /// before every settings-dependent command.
        /// </summary>
        public static void ResetSettings()
        {
            Settings.Load();
        }

        /// <summary>
        /// With includeLicenseKey false, the current settings are cloned and the clone gets empty
        /// activation settings, so the file lacks license data while the live settings keep it.
        /// Failures are shown to the user and then rethrown to the caller.
        /// </summary>
        public static void ExportSettings(string filePath, bool includeLicenseKey)
        {
            try
            {
                Logger.Info(string.Format("Exporting settings (filePath={0},includeLicenseKey={1})", filePath, includeLicenseKey));
                var settings = Settings.Instance;
                if (!includeLicenseKey)
                {
                    settings = settings.Clone();
                    settings.Activation = new Settings.ActivationType();
                }
                SettingsFileWriter.Write(filePath, settings.ToStringValue());

                Logger.Info("Settings exported successfully");

                GetNotifier().ShowSuccess(Tx.T("Settings were exported successfully"), "BriroTix", null, null, null);
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify(string.Format("There was an unexpected error while exporting the settings. exception: {0}", ex), false);
                GetNotifier().ShowError(Tx.T("An unexpected error occurred during the settings export"), null, null, null, false);
                throw;
            }
        }

        /// <summary>
        /// Two phases. If the file fails to load, the method returns false and current settings are
        /// untouched. Otherwise current settings are backed up, and the imported ones are adjusted
        /// to this machine, saved, and applied by restarting. A failure in that phase restores the
        /// backup and reloads. True means the import was saved and an exit has been started.
        /// </summary>
        public async Task<bool> ImportSettingsAsync(string settingsFilePath)
        {
            Logger.Info("Importing settings file " + settingsFilePath);
            Settings s;
            try
            {
                s = Settings.FromFile(settingsFilePath);
            }
            catch (Exception ex)
            {
                Logger.WarnMessage(string.Format("Failed to load settings file. exception: {0}", ex));
                GetNotifier().ShowError(Tx.T("Failed to load the settings file_ it may be invalid"), null, null, null, false);
                return false;
            }

            try
            {
                Settings.Backup();

                // While previewing, the imported activation section is replaced by the current
                // one, so the import leaves activation as it is.
                if (GetActivationManager().IsPreviewing())
                {
                    s.Activation = Settings.Instance.Activation;
                }

                Logger.Info($"ImportSettings(): {GetAppManager().IsInstalled()},{GetAppManager().StartsWithWindows()},{s.General.StartWithWindows},{s.General.AskForStartWithWindows}");
                // Autostart in the file is reconciled with the real registration. If the app is
                // already registered, it stays on and keeps the current elevation choice. If not,
                // it registers when the file wants it or the user confirms, elevated only with
                // auto-update support. A failed registration turns both options off and re-enables
                // asking.
                if (GetAppManager().IsInstalled())
                {
                    if (GetAppManager().StartsWithWindows())
                    {
                        s.General.StartWithWindows = true;
                        s.General.AskForStartWithWindows = false;
                        s.General.IsRunAsAdmin = Settings.Instance.General.IsRunAsAdmin;
                    }
                    else
                    {
                        var startWithWindows = s.General.StartWithWindows;
                        if (!startWithWindows && s.General.AskForStartWithWindows)
                        {
                            // Ask

                            var f = ConfirmDialog.CreateStartWithWindowsDialog();
                            await f.ShowWindowAsync();

                            s.General.AskForStartWithWindows = !f.IsDontShowChecked();
                            startWithWindows = f.IsConfirmed();
                            f = null;
                        }

                        if (startWithWindows)
                        {
                            if (!GetAppManager().SetStartWithWindows(true, s.General.IsRunAsAdmin && GetAppManager().SupportsAutoUpdate()))
                            {
                                Logger.ErrorAndNotify("ImportSettings(): Failed to configure start with windows", false);
                                // Chained assignment: StartWithWindows and IsRunAsAdmin both
                                // become false.
                                s.General.StartWithWindows = s.General.IsRunAsAdmin = false;
                                s.General.AskForStartWithWindows = true;
                            }
                        }
                    }
                }
                else
                {
                    // StartWithWindows not supported (UWP or missing permissions for the installer mode) on the current user profile
                    s.General.StartWithWindows = false;
                }

                // OnStartup reads this flag on the next run to show the import confirmation once.
                s.IsSettingsImportFile = true;
                // Avoid getting the settings wizard after the restart
                s.General.ShowSettingsWizard = false;

                // The activation cache is deleted before saving, so the restarted process does not
                // start from activation data cached before the import.
                Cache.Values.DeleteActivationCache();
                Settings.Save(s);

                // Restart BriroTix to make all settings take effect.
                Logger.Info("Settings successfully imported, BriroTix will restart in few seconds");
                GetNotifier().ShowInformation(Tx.T("BriroTix will restart in a few seconds to apply the settings"), "BriroTix", null, null, TimeSpan.FromSeconds(5));

                // Waits 8 s, longer than the 5-second notice, before restarting. With
                // exitOnFailure false, ExitProgram2 returns false without exiting when the restart
                // cannot be registered. That leads to a second notice and a plain exit.
                await Task.Delay(TimeSpan.FromSeconds(8));

                if (ExitProgram2(true, false))
                    return true;

                // Failed to restart, only exit
                Logger.ErrorAndNotify("Failed to restart the app, will only try to exit", false);
                GetNotifier().ShowError(Tx.T("_NOTIFICATION_ERROR_IMPORT_SETTINGS_FAIL_RESTART_"), null, null, TimeSpan.FromSeconds(5), false);
                await Task.Delay(TimeSpan.FromSeconds(8));

                ExitProgram2(false, true);

                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify(string.Format("There was an unexpected error while importing settings file {0}. exception: {1}", settingsFilePath, ex), false);
                GetNotifier().ShowError(string.Format(Tx.T("_NOTIFICATION_ERROR_IMPORT_SETTINGS_INVALID_FILE_"), settingsFilePath), null, null, null, false);
                Settings.RestoreBackup();
                Logger.Info("Reloading settings (after handling import settings failure)");
                Settings.Load();
                return false;
            }
        }

        private void ResetUnsavedConfigNotice()
        {
            unsavedConfigNotified = false;
        }

        /// <summary>
        /// Only an Unknown language triggers detection from the UI culture's two-letter code; a
        /// stored language is applied as is. Chinese is split by full name: zh-TW, zh-HK and zh-MO
        /// map to Traditional, other zh cultures to Simplified. Unlisted codes fall back to
        /// English. SetLanguage then writes the resulting language to settings as well.
        /// </summary>
        public void SetDefinedLanguage(bool save = true)
        {
            var language = Settings.Instance.General.Language;
            if (language == LanguageType.Unknown)
            {
                var culture = CultureInfo.CurrentUICulture;
                Logger.Info("Unknown language detected: " + culture.TwoLetterISOLanguageName);
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "zh":
                        var name = culture.Name;
                        if (name == "zh-TW" || name == "zh-HK" || name == "zh-MO")
                        {
                            language = LanguageType.ChineseTraditional;
                            break;
                        }
                        language = LanguageType.Chinese;
                        break;
                    case "ja":
                        language = LanguageType.Japanese;
                        break;
                    case "de":
                        language = LanguageType.German;
                        break;
                    case "fr":
                        language = LanguageType.French;
                        break;
                    case "it":
                        language = LanguageType.Italian;
                        break;
                    case "pt":
                        language = LanguageType.Portuguese;
                        break;
                    case "sv":
                        language = LanguageType.Swedish;
                        break;
                    case "ko":
                        language = LanguageType.Korean;
                        break;
                    case "tr":
                        language = LanguageType.Turkish;
                        break;
                    case "pl":
                        language = LanguageType.Polish;
                        break;
                    case "ru":
                        language = LanguageType.Russian;
                        break;
                    case "uk":
                        language = LanguageType.Ukrainian;
                        break;
                    default:
                        Logger.Info("Falling back to default language");
                        language = LanguageType.English;
                        break;
                }

                Logger.Info(string.Format("SetDefinedLanguage is configuring language {0}", language));
                if (save)
                {
                    Logger.Info("Saving language");
                    Settings.Instance.General.Language = language;
                }
            }

            SetLanguage(language, false);
        }

        /// <summary>
        /// Maps the enum to a culture name and applies it to Tx and to the calling thread's culture
        /// and UI culture; other threads keep theirs. English and any unmapped value use the
        /// neutral "en" culture. The language is also written to the current settings. The
        /// notification appears only when notify is true.
        /// </summary>
        public void SetLanguage(LanguageType language, bool notify = false)
        {
            Logger.Info("SetLanguage called");
            string cultureName;
            switch (language)
            {
                case LanguageType.ChineseTraditional:
                    cultureName = "zh-TW";
                    break;
                case LanguageType.Chinese:
                    cultureName = "zh-cn";
                    break;
                case LanguageType.Japanese:
                    cultureName = "ja-JP";
                    break;
                case LanguageType.German:
                    cultureName = "de-DE";
                    break;
                case LanguageType.Portuguese:
                    cultureName = "pt-BR";
                    break;
                case LanguageType.French:
                    cultureName = "fr-FR";
                    break;
                case LanguageType.Italian:
                    cultureName = "it-IT";
                    break;
                case LanguageType.Swedish:
                    cultureName = "sv-SE";
                    break;
                case LanguageType.Korean:
                    cultureName = "ko-KR";
                    break;
                case LanguageType.Turkish:
                    cultureName = "tr-TR";
                    break;
                case LanguageType.Polish:
                    cultureName = "pl-PL";
                    break;
                case LanguageType.Russian:
                    cultureName = "ru-RU";
                    break;
                case LanguageType.Ukrainian:
                    cultureName = "uk-UA";
                    break;
                default:
                    Logger.Info("SetLanguage is falling back to default language");
                    cultureName = "en";
                    break;
            }

            Logger.Info("SetLanguage is configuring language " + cultureName);
            Tx.SetCulture(cultureName);
            var culture = CultureInfo.GetCultureInfo(cultureName);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Settings.Instance.General.Language = language;

            if (notify)
            {
                GetNotifier().ShowNotification(NotificationType.Information, Tx.T("Language changed"), Tx.T("The language changed to"), null, "", null, null, false);
            }
        }

        /// <summary>
        /// The helper never shows this. The normal instance queues ShowActivationLoadFailure on the
        /// UI thread at idle priority, where the notice is chosen from the activation state at that
        /// moment.
        /// </summary>
        private void NotifyActivationLoadFailure(string message = null)
        {
            if (HasIpcClient())
                return;

            ActionQueue.QueueManager.EnsureRunInUiThread(ShowActivationLoadFailure, "HCQ4A", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// When not active and not collapsed, a non-startup run, or a startup run that is neither
        /// topmost nor dirty, gets an error whose callback exits the app. The remaining startup
        /// runs get the assumed-activated warning. When active or collapsed, a startup run that is
        /// topmost or dirty gets the same warning; anything else gets a limited-functionality error
        /// and keeps running.
        /// </summary>
        private void ShowActivationLoadFailure()
        {
            if (!GetActivationManager().IsActive() && !GetActivationManager().IsCollapsed())
            {
                if (!GetActivationManager().IsRunningOnStartup() || (!GetActivationManager().IsTopmost() && !GetActivationManager().IsDirty()))
                {
                    GetNotifier().ShowError(Tx.T("BriroTix is not activated_ This version must be activated in order to run"), null, () => ExitProgram2(false, true), TimeSpan.FromSeconds(15), false);
                    return;
                }

                if (GetActivationManager().IsTopmost() || GetActivationManager().IsDirty())
                {
                    GetNotifier().ShowWarning(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"), null, null, null);
                }
            }
            else
            {
                if (GetActivationManager().IsRunningOnStartup() && (GetActivationManager().IsTopmost() || GetActivationManager().IsDirty()))
                {
                    GetNotifier().ShowWarning(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"), null, null, null);
                    return;
                }

                GetNotifier().ShowError(Tx.T("Failed to load activation information_ The program will continue to run with limited functionality"), null, null, null, false);
            }
        }

        /// <summary>
        /// Runs on the UI thread at idle priority, in three cases by activation state. Not topmost:
        /// the trial stopwatch stops, and the normal instance may open the trial-expired or
        /// promotion dialog and, on change, an expiry or license notice. Topmost, not locked and
        /// dirty: the time trial keeps the stopwatch running and announces the start. Topmost, not
        /// locked and clean: the countdown stops and activation is announced. Any change finally
        /// releases all window states.
        /// </summary>
        public void ShowActivationNotification(bool changed, bool deactivated = false, bool trialExpired = false, bool timeTrialExpired = false, bool forceShow = false)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (!GetActivationManager().IsTopmost())
                {
                    if (trialStopwatch != null && trialStopwatch.IsRunning)
                    {
                        trialStopwatch.Stop();
                    }

                    if (!HasIpcClient())
                    {
                        if (!deactivated)
                        {
                            // The dialog opens when (not collapsed, or either trial flag is set),
                            // the setting allows it, and no dialog is open; a time-trial expiry
                            // also needs forceShow. Example: timeTrialExpired true with forceShow
                            // false never opens it.
                            if ((!GetActivationManager().IsCollapsed() || trialExpired || timeTrialExpired)
                                && Settings.Instance.Activation.ShowTrialExpiredDialog
                                && trialExpiredDialog == null
                                && (!timeTrialExpired || forceShow))
                            {
                                // When a license window already exists, no trial dialog is
                                // created; the promotion is shown instead, but only if it is due.
                                if (!HasLicenseWindow())
                                {
                                    trialExpiredDialog = new TrialExpiredDialog(timeTrialExpired);
                                    trialExpiredDialog.Closed += (s, e) => trialExpiredDialog = null;
                                    trialExpiredDialog.Show();
                                }
                                else if (PromotionCouponDialog.ShouldSuggestPromotion())
                                {
                                    ShowLicenseWindow(true);
                                }
                            }

                            if (changed)
                            {
                                if (trialExpired)
                                {
                                    GetNotifier().ShowNotification(NotificationType.Error, Tx.T("BriroTix 30 days trial expired"), Tx.T("_30_DAYS_TRIAL_EXPIRED_NOTIFICATION_MESSAGE_"), TimeSpan.FromSeconds(20), "", () => ShowSettings(WindowView.Activation), null, false);
                                }
                                else if (timeTrialExpired)
                                {
                                    // "{0}" in the translated text is replaced with the allowed
                                    // minutes from the trial cache.
                                    GetNotifier()?.ShowWarning(Tx.T("_TIME_BASED_TRIAL_EXPIRED_TOAST_").Replace("{0}", Cache.Values.TrialActivation.MinutesAllowed.ToString()), null, null, null);
                                }
                                else
                                {
                                    GetNotifier().ShowNotification(NotificationType.Error, Tx.T("BriroTix license issue"), fdb.edo.bdt(GetActivationManager()), null, "", null, null, false);
                                }
                            }
                        }
                        else
                        {
                            GetNotifier().ShowInformation(Tx.T("BriroTix is now deactivated and will no run with limited functionality"), "BriroTix", null, null, null);
                        }
                    }
                }
                else if (!GetActivationManager().IsTimeBasedTrialActive())
                {
                    if (GetActivationManager().IsDirty())
                    {
                        // Time trial
                        if (GetActivationManager().GetStateChangedHandler() == null)
                        {
                            // Reached only when no state-changed handler is registered. It creates
                            // the stopwatch, or restarts a stopped one, so the hourly check in
                            // BackgroundLoop resumes.
                            if (trialStopwatch == null)
                            {
                                trialStopwatch = Stopwatch.StartNew();
                            }
                            else
                            {
                                if (!trialStopwatch.IsRunning)
                                    trialStopwatch.Start();
                            }
                        }

                        if (!HasIpcClient())
                        {
                            if (!deactivated)
                            {
                                if (changed)
                                {
                                    GetNotifier().ShowNotification(NotificationType.Success, Tx.T("_30 days trial started"), Tx.T("_30_DAYS_TRIAL_STARTED_NOTIFICATION_MESSAGE_"), TimeSpan.FromSeconds(15), "", null, null, false);
                                }
                            }
                            else
                            {
                                GetNotifier().ShowInformation(string.Format(Tx.T("_DEACTIVATED_BUT_RUNNING_AS_TRIAL_MODE_"), GetActivationManager().GetRetryCount()), "BriroTix", null, null, TimeSpan.FromSeconds(15));
                            }
                        }
                    }
                    else
                    {
                        // Disable trial countdown
                        if (GetActivationManager().GetStateChangedHandler() == null && trialStopwatch != null && trialStopwatch.IsRunning)
                        {
                            trialStopwatch.Stop();
                        }

                        if (changed && !HasIpcClient())
                        {
                            // A previewing state is reported as key activation, plus a validation
                            // warning when IsVisible is false. Any other activation gets the
                            // second success message.
                            if (GetActivationManager().IsPreviewing())
                            {
                                GetNotifier().ShowNotification(NotificationType.Success, Tx.T("BriroTix is activated!"), Tx.T("BriroTix has been successfully activated by the product key"), null, "", null, null, false);

                                if (!GetActivationManager().IsVisible())
                                {
                                    GetNotifier().ShowNotification(NotificationType.Warning, Tx.T("License key cant be validated"), Tx.T("_NOTIFICATION_APP_ACTIVATED_BUT_NOT_VALIDATED_"), null, "", null, null, false);
                                }
                            }
                            else
                            {
                                GetNotifier().ShowNotification(NotificationType.Success, Tx.T("BriroTix is activated!"), Tx.T("BriroTix has been successfully activated by Microsoft Store"), null, "", null, null, false);
                            }
                        }
                    }
                }

                if (changed)
                {
                    WindowManager.ReleaseAllState();
                }
            }, "HXQ88", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Sets the exit flag first so the worker loop and wait loops stop. Teardown then goes
        /// through EnsureRunInUiThread: hidden icons, anchoring, pipe server, input hooks, tray
        /// icon, restart registration, and finally EnsureExit. result is read after that call
        /// returns, so it is true only if teardown has finished by then. With a restart requested
        /// and exitOnFailure false, a failed registration clears the flag and abandons the exit.
        /// </summary>
        public bool ExitProgram2(bool restartAfterExit = false, bool exitOnFailure = true)
        {
            Logger.Info(string.Format("Exit program requested with restartAfterExit={0}", restartAfterExit));

            bool result = false;

            // Stop the background thread
            SetIsExiting(true);
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (WindowManager.GetAnchorHost().HasTrackedWindows())
                {
                    try
                    {
                        WindowManager.GetAnchorHost().RefreshAll();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(string.Format("Failed to reshow all hidden icons: {0}", ex));
                    }
                }

                if (WindowManager.GetAnchorEngine()?.IsRunning() ?? false)
                {
                    WindowManager.GetAnchorEngine().Stop();
                }

                if (HasIpcServer())
                {
                    GetIpcServer().Close();
                }

                DisableInputHooks();
                TrayIconManager.HideTrayIcon();

                // Restart registration is attempted only after hooks and the tray icon are already
                // gone. Its failure does not bring them back.
                if (restartAfterExit)
                {
                    try
                    {
                        GetAppManager().RegisterRestartApp();
                    }
                    catch (Exception ex)
                    {
                        Logger.FatalAndNotify($"Unable to restart the app, the app will only exit. Error: {ex}", false);
                        GetNotifier().ShowError($"Unable to restart the app, the app will only exit. Error: {ex.Message}", null, null, null, false);

                        if (!exitOnFailure)
                        {
                            Logger.Info("Skipping exit (exitOnFailure=false)");
                            SetIsExiting(false);
                            return;
                        }
                    }
                }
                else
                {
                    // Unregister from Windows reboot/shutdown app restart as requested
                    if (GetAppManager().IsRestartProcessRunning())
                    {
                        Logger.Info("IsRestartAppRegistered is set to true, calling to AppManager.UnRegisterRestartApp() before exit");
                        GetAppManager().UnRegisterRestartApp();
                    }
                }

                EnsureExit();

                result = true;
            }, "HCQ4A", true, DispatcherPriority.ApplicationIdle);

            return result;
        }

        /// <summary>
        /// If the worker loop is not running (it ended, or the exit came before it started), this
        /// ends the dispatcher as the loop does at its end, since the app shuts down only when told
        /// (app.xaml), and checks for leftover threads. Otherwise a new thread polls up to 30
        /// times, one second apart, for the loop to finish, then kills the process if anything is
        /// still running. Threads created with new Thread are foreground by default, so this one
        /// keeps the process alive until it finishes.
        /// </summary>
        private void EnsureExit()
        {
            if (!IsQueueRunning())
            {
                Dispatcher.BeginInvokeShutdown(DispatcherPriority.Render);
                KillIfStillRunning();
                return;
            }

            new Thread(() =>
            {
                try
                {
                    int iterations = 0;
                    while (IsQueueRunning() && iterations < 30)
                    {
                        iterations++;
                        Logger.Info(string.Format("Main queue thread not exited yet. Attempt {0}/{1} ...", iterations, 30));
                        Thread.Sleep(1000);
                    }

                    KillIfStillRunning();
                }
                catch (Exception e)
                {
                    Logger.FatalAndNotify(string.Format("There was fatal exception while ensuring the app to exit. Ex: {0}", e), false);

                    Logger.Info("Killing myself again ...");
                    Process.GetCurrentProcess().Kill();
                }
                finally
                {
                    Logger.Info(string.Format("Exit flag = {0}", IsExiting()));

                    // The flag is forced to true after every outcome, so all pollers keep
                    // stopping.
                    SetIsExiting(true);
                }
            })
            {
                Name = "Ensure-exit thread"
            }.Start();
        }

        /// <summary>
        /// Any one of the worker queue, mouse hotkeys or anchor engine still running is enough to
        /// kill the process outright, skipping WPF's normal shutdown.
        /// </summary>
        private static void KillIfStillRunning()
        {
            if (IsQueueRunning() || MouseHotkeyManager.IsRunning() || (WindowManager.GetAnchorEngine()?.IsRunning() ?? false))
            {
                Logger.ErrorAndNotify(string.Format("Program threads still running ({0},{1}, {2}), killing myself", IsQueueRunning(), MouseHotkeyManager.IsRunning(), WindowManager.GetAnchorEngine()?.IsRunning() ?? false), false);
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// enable is passed only to the keyboard hotkeys; the mouse hotkey manager is started in
        /// either case.
        /// </summary>
        public static void EnableInputHooks(bool enable = true)
        {
            BriroTix.HotKeys.HotKeysManager.LoadHotKeys(enable);
            MouseHotkeyManager.Start();
        }

        /// <summary>
        /// Called during exit teardown. It stops the mouse hotkey manager, whose running state
        /// KillIfStillRunning checks before deciding to kill the process.
        /// </summary>
        public static void DisableInputHooks()
        {
            BriroTix.HotKeys.HotKeysManager.UnloadHotKeys();
            MouseHotkeyManager.Stop();
        }
    }
}
