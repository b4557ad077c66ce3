/*
 * Keeps a static registry of the desktop's top-level windows and drives every per-window feature
 * from it. EnumerateWindows walks the Z-order, filters out controls, shell windows and hidden or
 * excluded handles, and builds items through CreateWindowItem. UnlistUnmanagedWindows parks some
 * items in unlistedWindows so the same instances come back later. OnTimerTick is the periodic
 * driver: overlays refresh every second, the list every two seconds, game mode every five seconds,
 * and window state on every tick. Bulk commands fan out over the list and send a CommandMessage
 * over IPC or the toolbar pipe. Initialize must run before OnTimerTick, since it starts the
 * stopwatches the tick reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Unclassified.TxLib;

namespace WindowManagement
{
    public static class WindowManager
    {
        /// <summary>
        /// Style masks tested against the GWL_STYLE value in EnumerateWindows; a candidate window
        /// is kept only if at least one of them is set. WsExTransparent is checked in
        /// CreateWindowItem, and WsExToolWindow in IsExcludedHandle and when the fake thumbnail
        /// window is created.
        /// </summary>
        private const int GwlStyle = -16;
        private const uint WsBorder = 0x00800000;
        private const uint WsCaption = 0x00C00000;
        private const uint WsOverlapped = 0x00000000;
        private const uint WsThickFrame = 0x00040000;
        private const uint WsSysMenu = 0x00080000;
        private const uint WsMaximizeBox = 0x00010000;
        private const uint WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const uint WsPopup = 0x80000000;
        /// <summary>
        /// Event id raised for the fake thumbnail window in ShowFakeThumbnailWindow.
        /// </summary>
        private const int EventObjectShow = 0x8002;

        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("3BXOQ");

        /// <summary>
        /// Groups of windows keyed by string. ApplyIconTitles and DisableAnchors clear it; when
        /// ShowOnlyWindowIcon is set, ApplyIconTitles first collapses the label of each member's
        /// MainWindow.
        /// </summary>
        public static Dictionary<string, ICollection<WindowManagement.ManagedWindow>> GroupedWindows = new Dictionary<string, ICollection<WindowManagement.ManagedWindow>>();
        /// <summary>
        /// Drag entries keyed by the handle their WpfHandle returns. The callbacks that RefreshAnchors
        /// passes to ArrangeInAnchorGroup add and remove entries. A non-empty map makes HandlePiPs
        /// reset positions after changes. ManuallyProcessAnchorsDragEvents looks up the cursor's
        /// resolved handle here.
        /// </summary>
        private static Dictionary<nint, BriroTix.AnchorItem> anchorDragEntries = new Dictionary<nint, BriroTix.AnchorItem>();
        /// <summary>
        /// Shared cursor and foreground state. It is refreshed on every OnTimerTick and switched on
        /// or off by UpdatePinnedStateCheckState. GetActiveWindowItem, GetForegroundWindowItem,
        /// ApplyToActiveWindow and the anchor drag check all read it.
        /// </summary>
        public static SystemHandles.DisplayState CursorTracker = new SystemHandles.DisplayState();

        private static readonly BriroTix.DataUnits.Windows trackedWindows = new BriroTix.DataUnits.Windows();
        /// <summary>
        /// Can be replaced through SetHandleMap. Only its emptiness is read here. In IsActive,
        /// OnTimerTick and RefreshWindowsAndAnchors, a non-empty map keeps list refreshing going,
        /// even in a process that has an IPC client.
        /// </summary>
        private static Dictionary<nint, WindowManagement.ManagedWindow> handleMap = new Dictionary<nint, WindowManagement.ManagedWindow>();
        private static readonly ShellWrappers.ShellViewWrapper exclusionStore = new ShellWrappers.ShellViewWrapper();
        private static readonly BriroTix.Taskbar.TaskbarHider anchorHost = new BriroTix.Taskbar.TaskbarHider();
        /// <summary>
        /// Opacity states keyed by string. ApplyOpacityLevel pushes the global opacity level into
        /// every entry.
        /// </summary>
        private static readonly Dictionary<string, WindowManagement.ManagedWindow.OpacityState> opacityStates = new Dictionary<string, WindowManagement.ManagedWindow.OpacityState>();
        /// <summary>
        /// Maps a child handle to its parent. The first mapping for a child wins, and
        /// GetMappedParent falls back to the child itself.
        /// </summary>
        private static Dictionary<nint, nint> parentHandleMap = new Dictionary<nint, nint>();
        /// <summary>
        /// Items taken off the visible list but kept alive, keyed by handle. When the handle shows
        /// up again, CreateWindowItem returns the same instance instead of building a new one.
        /// Anchor enable and disable also walk this map, so parked windows follow the current
        /// anchor state.
        /// </summary>
        private static readonly Dictionary<nint, WindowManagement.ManagedWindow> unlistedWindows = new Dictionary<nint, WindowManagement.ManagedWindow>();

        private static bool isSuspended;
        private static bool isAnchorEnabled;
        /// <summary>
        /// Stays zero until EnsureFakeTaskListThumbnailHook creates the window.
        /// ShowFakeThumbnailWindow does nothing while it is zero.
        /// </summary>
        private static nint fakeThumbnailHandle = IntPtr.Zero;
        private static bool isGameMode;

        /// <summary>
        /// Latched to true once class registration fails, so registration is never tried again in
        /// this process.
        /// </summary>
        private static bool fakeThumbnailClassFailed;
        private static ScreenPositioning.AnchorEngine anchorEngine;

        /// <summary>
        /// EnableGameModeCheck replaces it with a running stopwatch, and OnTimerTick restarts it
        /// after each check. Game mode is therefore sampled at most once every five seconds.
        /// </summary>
        private static Stopwatch gameModeTimer = new Stopwatch();
        private static bool isEventHookActive;

        private static BriroTix.Ipc.PipeCommandServer<BriroTix.ToolBar.ToolbarEventArgs> toolbarPipeServer;
        private static BriroTix.Ipc.PipeClient<BriroTix.ToolBar.ToolbarEventArgs> toolbarPipeClient;

        /// <summary>
        /// Holds the window-procedure delegate in a static field.
        /// Marshal.GetFunctionPointerForDelegate does not keep a delegate alive, so without this
        /// reference the GC could collect it while the registered class still points native code at
        /// it.
        /// </summary>
        private static Interop2.NativeMethods.WndProc fakeWindowProc;

        /// <summary>
        /// Null until ApplyWindowStatesToAll sets it. RefreshWindowItems passes it to
        /// EnumerateWindows, so newly found windows are announced only after that call.
        /// </summary>
        private static Action<WindowManagement.ManagedWindow> onWindowAdded;

        /// <summary>
        /// Started by Initialize. HandlePiPs reads it to space renderer-crash checks and restarts
        /// it after each check.
        /// </summary>
        private static Stopwatch crashCheckTimer;
        /// <summary>
        /// Handles of visible anchored windows. Its emptiness decides HasAnchoredWindows and
        /// ShouldCheckPinnedStateAlways, so every removal path must unregister here.
        /// </summary>
        private static readonly HashSet<nint> anchorHandles = new HashSet<nint>();

        private static EventHooks.WinEventNotifier foregroundNotifier = new EventHooks.WinEventNotifier(Interop2.NativeMethods.WinEventType.EVENT_SYSTEM_FOREGROUND);
        /// <summary>
        /// Limits how often foreground changes and RefreshIfActive can trigger a list refresh; see
        /// RecoverFocusedPinnedWindow.
        /// </summary>
        private static readonly Throttling.Throttle foregroundThrottle = new Throttling.Throttle(50);
        /// <summary>
        /// Both stopwatches are started in Initialize. OnTimerTick reads them without a null check,
        /// so ticking before Initialize fails.
        /// </summary>
        private static Stopwatch overlayRefreshTimer;
        private static Stopwatch windowListRefreshTimer;
        private static bool isToolbarEnabled;

        /// <summary>
        /// Filled lazily by GetDefaultStoredTopMode. The capture-engine probe runs only once per
        /// process.
        /// </summary>
        private static BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType? defaultMoveAlgorithm;

        /// <summary>
        /// Computed from the DPI on first use and never recomputed, so later DPI changes do not
        /// reach these values.
        /// </summary>
        private static double? scaledIconSize;
        private static int? scaledBorderWidth;
        /// <summary>
        /// Set by RecoverFocusedPinnedWindow and cleared by RefreshWindowItems. It forces one
        /// position reset even when the window list did not change.
        /// </summary>
        private static bool IsFocusedWindowPinnedStateCheckPending;
        /// <summary>
        /// Records whether OnForeground is registered with foregroundNotifier, so AddCallback and
        /// RemoveCallback each run only once per state change.
        /// </summary>
        private static bool isForegroundHookConnected;

        public static BriroTix.DataUnits.Windows Windows
        {
            get
            {
                return trackedWindows;
            }
        }

        public static Dictionary<nint, WindowManagement.ManagedWindow> GetHandleMap()
        {
            return handleMap;
        }

        public static void SetHandleMap(Dictionary<nint, WindowManagement.ManagedWindow> value)
        {
            handleMap = value;
        }

        public static ShellWrappers.ShellViewWrapper GetExclusionStore()
        {
            return exclusionStore;
        }

        public static BriroTix.Taskbar.TaskbarHider GetAnchorHost()
        {
            return anchorHost;
        }

        /// <summary>
        /// A non-empty handle map always makes this true. With an empty map, the answer is true
        /// when anchored windows exist and anchoring is not suspended. Otherwise it comes from the
        /// anchor engine's IsRunning(), or false when no engine exists. Example: empty map, anchors
        /// enabled, two registered handles, not suspended, so the result is true without asking the
        /// engine.
        /// </summary>
        public static bool IsActive()
        {
            if (!GetHandleMap().Any())
            {
                if (!HasAnchoredWindows() || IsSuspended())
                {
                    return GetAnchorEngine()?.IsRunning() ?? false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether the foreground callback stays connected and whether RefreshIfActive does
        /// any work. It needs IsActive, no suspension and at least one registered anchor handle,
        /// but it does not look at the anchor feature flag.
        /// </summary>
        private static bool ShouldCheckPinnedStateAlways()
        {
            return IsActive() && !IsSuspended() && anchorHandles.Any();
        }

        public static bool IsSuspended()
        {
            return isSuspended;
        }

        public static void SetSuspended(bool value)
        {
            isSuspended = value;
        }

        public static bool IsAnchorEnabled()
        {
            return isAnchorEnabled;
        }

        public static void SetAnchorEnabled(bool value)
        {
            isAnchorEnabled = value;
        }

        /// <summary>
        /// Requires both the feature flag and at least one registered handle. Turning anchoring on
        /// therefore makes this true only after a visible anchored window has been registered.
        /// </summary>
        public static bool HasAnchoredWindows()
        {
            return IsAnchorEnabled() && anchorHandles.Any();
        }

        public static bool IsGameMode()
        {
            return isGameMode;
        }

        private static void SetGameMode(bool value)
        {
            isGameMode = value;
        }

        public static ScreenPositioning.AnchorEngine GetAnchorEngine()
        {
            return anchorEngine;
        }

        private static void SetAnchorEngine(ScreenPositioning.AnchorEngine value)
        {
            anchorEngine = value;
        }

        public static bool IsEventHookActive()
        {
            return isEventHookActive;
        }

        private static void SetEventHookActive(bool value)
        {
            isEventHookActive = value;
        }

        public static BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType GetDefaultMoveAlgorithm()
        {
            return GetDefaultStoredTopMode();
        }

        public static Dictionary<string, WindowManagement.ManagedWindow.OpacityState> GetOpacityStates()
        {
            return opacityStates;
        }

        public static double GetScaledIconSize()
        {
            return ComputeScaledIconSize();
        }

        public static double GetScaledBorderWidth()
        {
            return ComputeScaledBorderWidth();
        }

        public static BriroTix.Ipc.PipeCommandServer<BriroTix.ToolBar.ToolbarEventArgs> GetToolbarHelper()
        {
            return toolbarPipeServer;
        }

        private static void SetToolbarHelper(BriroTix.Ipc.PipeCommandServer<BriroTix.ToolBar.ToolbarEventArgs> value)
        {
            toolbarPipeServer = value;
        }

        private static BriroTix.Ipc.PipeClient<BriroTix.ToolBar.ToolbarEventArgs> AdminElevatedProcessToolbar
        {
            get
            {
                return toolbarPipeClient;
            }
            set
            {
                toolbarPipeClient = value;
            }
        }

        /// <summary>
        /// Must run once before OnTimerTick. It starts crashCheckTimer, overlayRefreshTimer and
        /// windowListRefreshTimer, which the tick path reads without null checks.
        /// </summary>
        public static void Initialize()
        {
            Logger.Info("Init()");
            // EnumerateWindows later asks this controller for its toolbar handles so that it can
            // skip them.
            BriroTix.ToolBar.ToolBarHoverController.Initialize();

            crashCheckTimer = Stopwatch.StartNew();

            SetEventHookActive(Helpers.SystemUtilities.IsWindows11());

            isToolbarEnabled = BriroTix.Settings.Instance.ToolBar.Enabled;
            // A process with an IPC client hosts the toolbar pipe server. The other side connects
            // to it as a client in AddAdminHelperToolbar.
            if (isToolbarEnabled && AppCore.ShellApplication.HasIpcClient())
            {
                AddAdminHelperToolbarNonElevated();
            }

            // Anchoring is loaded from settings only when ycPq() is true, no IPC client exists and
            // anchoring is not already on. An already-enabled flag is never overwritten here.
            if (AppCore.ShellApplication.GetActivationManager().IsTopmost() && !AppCore.ShellApplication.HasIpcClient() && !IsAnchorEnabled())
            {
                SetAnchorEnabled(BriroTix.Settings.Instance.Features.Anchor.Enabled);
                if (IsAnchorEnabled())
                {
                    TipsWindows.TipsWindow.ShowIfEnabled();
                }
            }

            // Must follow the anchor flag assignment above, because CursorTracker activation
            // depends on HasAnchoredWindows.
            UpdatePinnedStateCheckState();

            overlayRefreshTimer = Stopwatch.StartNew();
            windowListRefreshTimer = Stopwatch.StartNew();

            // Game-mode sampling starts only when the exclusion setting asks for it. Otherwise
            // gameModeTimer keeps its initial unstarted stopwatch.
            if (BriroTix.Settings.Instance.Exclusions.DisableOnGameMode)
            {
                EnableGameModeCheck();
            }
        }

        /// <summary>
        /// Called at the end of every RefreshWindowsAndAnchors, so the foreground callback follows
        /// the current anchor and suspension state.
        /// </summary>
        private static void RefreshPinnedStateCheckState()
        {
            if (ShouldCheckPinnedStateAlways())
            {
                EnablePiPPinnedStateCheck();
            }
            else
            {
                DisablePiPPinnedStateCheck();
            }
        }
        /// <summary>
        /// The connected flag is set at once, while AddCallback runs later on the UI thread at
        /// ApplicationIdle. A second call made before that work runs still returns early, so the
        /// callback is added only once.
        /// </summary>
        private static void EnablePiPPinnedStateCheck()
        {
            if (isForegroundHookConnected)
            {
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() => foregroundNotifier.AddCallback(OnForeground), "4LV9O", false, DispatcherPriority.ApplicationIdle);
            isForegroundHookConnected = true;
        }
        /// <summary>
        /// Mirrors EnablePiPPinnedStateCheck: the flag drops at once and the removal is queued to
        /// the UI thread.
        /// </summary>
        private static void DisablePiPPinnedStateCheck()
        {
            if (!isForegroundHookConnected)
            {
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() => foregroundNotifier.RemoveCallback(OnForeground), "THW1E", false, DispatcherPriority.ApplicationIdle);
            isForegroundHookConnected = false;
        }
        /// <summary>
        /// The foreground handle is not used; any foreground change leads to the same throttled
        /// refresh.
        /// </summary>
        private static void OnForeground(nint hwnd)
        {
            RecoverFocusedPinnedWindow();
        }

        /// <summary>
        /// Lets outside callers request the same throttled refresh, but only while
        /// ShouldCheckPinnedStateAlways holds.
        /// </summary>
        public static void RefreshIfActive()
        {
            if (!ShouldCheckPinnedStateAlways())
            {
                return;
            }

            RecoverFocusedPinnedWindow();
        }

        /// <summary>
        /// When TryTick refuses, the request is dropped rather than queued, so a burst of
        /// foreground changes produces at most one refresh per throttle window. An accepted request
        /// sets the pending flag, so the next RefreshWindowItems resets positions even if the list
        /// did not change.
        /// </summary>
        private static void RecoverFocusedPinnedWindow()
        {
            if (!foregroundThrottle.TryTick())
            {
                return;
            }

            IsFocusedWindowPinnedStateCheckPending = true;
            ScheduleFocusedWindowPinnedStateCheck();
        }

        /// <summary>
        /// Queues or runs RefreshWindowsAndAnchors; ReregisterWindowSubscription uses the same
        /// path.
        /// </summary>
        private static void ScheduleFocusedWindowPinnedStateCheck()
        {
            ActionQueue.QueueManager.QueueOrRunAction(RefreshWindowsAndAnchors, "WNDRF");
        }

        /// <summary>
        /// Passes the base value 30 and the horizontal DPI through GetSystemMetricsForDpi and multiplies the result
        /// by 1.26. Example: if GetSystemMetricsForDpi returned 40, the cached size would be 50.4.
        /// </summary>
        private static double ComputeScaledIconSize()
        {
            if (scaledIconSize == null)
            {
                scaledIconSize = Interop2.NativeMethods.GetSystemMetricsForDpi(30, (uint)Wpf.Helpers.WpfHelpers.DpiX) * 1.26;
            }
            return (double)scaledIconSize;
        }
        /// <summary>
        /// Like the icon size, but uses Dpi rather than DpiX and keeps an integer result.
        /// </summary>
        private static int ComputeScaledBorderWidth()
        {
            if (scaledBorderWidth == null)
            {
                scaledBorderWidth = Interop2.NativeMethods.GetSystemMetricsForDpi(4, (uint)Wpf.Helpers.WpfHelpers.Dpi);
            }
            return (int)scaledBorderWidth;
        }

        /// <summary>
        /// Connects this process as a pipe client under the same name the server uses in
        /// AddAdminHelperToolbarNonElevated. Every incoming toolbar message goes to
        /// OnAdminHelperMessage. A second call returns while a client already exists.
        /// </summary>
        private static void AddAdminHelperToolbar()
        {
            if (AdminElevatedProcessToolbar != null)
            {
                return;
            }

            AdminElevatedProcessToolbar = new BriroTix.Ipc.PipeClient<BriroTix.ToolBar.ToolbarEventArgs>("WINTOP_ADMINHELPER_TB", OnAdminHelperMessage, null);
            AdminElevatedProcessToolbar.Connect();
            AdminElevatedProcessToolbar.StartListening();
        }

        /// <summary>
        /// Creates and starts the pipe server only once. RemoveAdminHelperToolbarNonElevated must
        /// null it before a new one can be made.
        /// </summary>
        private static void AddAdminHelperToolbarNonElevated()
        {
            if (GetToolbarHelper() != null)
            {
                return;
            }

            SetToolbarHelper(new BriroTix.Ipc.PipeCommandServer<BriroTix.ToolBar.ToolbarEventArgs>("WINTOP_ADMINHELPER_TB", null));
            GetToolbarHelper().StartAndInitConnection();
        }

        /// <summary>
        /// Releases the client and clears the field so a later AddAdminHelperToolbar builds a fresh
        /// connection.
        /// </summary>
        private static void RemoveAdminHelperToolbar()
        {
            if (AdminElevatedProcessToolbar == null)
            {
                return;
            }

            AdminElevatedProcessToolbar.Release();
            AdminElevatedProcessToolbar = null;
        }

        /// <summary>
        /// Stops the server and clears the field so EnableToolbar can start a new one.
        /// </summary>
        private static void RemoveAdminHelperToolbarNonElevated()
        {
            if (GetToolbarHelper() == null)
            {
                return;
            }

            GetToolbarHelper().Close();
            SetToolbarHelper(null);
        }
        /// <summary>
        /// Handles one toolbar message from the pipe. When OpenToolbarSettings is set, the only effect is opening
        /// the toolbar settings page on the UI thread. Otherwise the target window is looked up by
        /// WindowHandle: DeleteConfig deletes that app's configuration, and any other message overwrites every
        /// listed setting. Each message therefore carries the full state, not a delta.
        /// </summary>
        private static void OnAdminHelperMessage(BriroTix.ToolBar.ToolbarEventArgs msg)
        {
            if (msg.OpenToolbarSettings)
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(() => AppCore.ShellApplication.GetAppInstance().ShowSettings(Views.WindowView.ToolBarView), "OH3UK", false, DispatcherPriority.ApplicationIdle);
                return;
            }

            // If the handle is not in the tracked list, an error is logged and nothing is written
            // or deleted.
            var item = Windows.Find(msg.WindowHandle);
            if (item == null)
            {
                Logger.ErrorAndNotify("PipeEvent_OnToolbarCommand: No window returned", false);
                return;
            }
            if (msg.DeleteConfig)
            {
                BriroTix.Settings.Instance.RemoveWindowSettings(item.AppKey());

                AppCore.ShellApplication.GetNotifier().ShowInformation(string.Format(Tx.T("Configuration deleted for window X"), item.QuotedTitleAndKey()));
            }
            else
            {
                // A missing entry is created and registered with Ank before the fields are
                // assigned, so the values below land on the stored object.
                var window = BriroTix.Settings.Instance.GetWindowSettings(item.AppKey());
                if (window == null)
                {
                    window = new BriroTix.Settings.WindowSettingsType(item.AppKey());
                    BriroTix.Settings.Instance.AddWindowSettings(window);
                }
                window.FeaturesSettings.SetTop.Enable = msg.SetTopEnable;
                window.FeaturesSettings.DarkMode.Enable = msg.DarkModeEnable;
                window.FeaturesSettings.DarkMode.AutoDisable = msg.DarkModeAutoDisable;
                window.FeaturesSettings.DarkMode.FilterImagesV2 = msg.DarkModeFilterImagesV2;
                window.FeaturesSettings.DarkMode.FixColors = msg.DarkModeFixColors;

                window.FeaturesSettings.GlassMode.Enable = msg.GlassModeEnable;
                window.FeaturesSettings.GlassMode.BackgroundLevel = msg.GlassModeBackgroundLevel;
                window.FeaturesSettings.GlassMode.BlurLevel = msg.GlassModeBlurLevel;
                window.FeaturesSettings.GlassMode.BrightnessLevel = msg.GlassModeBrightnessLevel;
                window.FeaturesSettings.GlassMode.DarkBackground = msg.GlassModeDarkBackground;
                window.FeaturesSettings.GlassMode.ImagesLevel = msg.GlassModeImagesLevel;
                window.FeaturesSettings.GlassMode.TextsLevel = msg.GlassModeTextsLevel;
                window.FeaturesSettings.GlassMode.FilterImages = msg.GlassModeFilterImages;

                window.FeaturesSettings.ShrinkMode.KeepResizeRatio = msg.ShrinkModeKeepResizeRatio;
                window.FeaturesSettings.ShrinkMode.EnableLivePreview = msg.ShrinkModeEnableLivePreview;

                window.FeaturesSettings.Opacity.Enable = msg.OpacityEnable;
                window.FeaturesSettings.Opacity.OpacityLevel = msg.OpacityLevel;
                window.FeaturesSettings.Opacity.EnableClickThrough = msg.OpacityEnableClickThrough;
                window.FeaturesSettings.Opacity.DisableWhenMouseAbove = msg.OpacityDisableWhenMouseAbove;

                AppCore.ShellApplication.GetNotifier().ShowInformation(string.Format(Tx.T("Configuration saved for window X"), item.QuotedTitleAndKey()));
            }
        }
        /// <summary>
        /// Only connects the pipe client when the toolbar is enabled; DisableToolbar clears that
        /// flag.
        /// </summary>
        public static void RefreshToolbar()
        {
            if (isToolbarEnabled)
            {
                AddAdminHelperToolbar();
            }
        }

        /// <summary>
        /// Installs HandleElementCreated as the new-window callback, so windows found by later
        /// enumerations are announced too. It then announces every current window that lacks
        /// elevated access.
        /// </summary>
        public static void ApplyWindowStatesToAll()
        {
            onWindowAdded = HandleElementCreated;

            HandleAllPiPEvents(Windows.GetItems().Where(o => !o.HasElevatedAccess()));
        }

        /// <summary>
        /// Sends one AddOnPiP command per window, with qcBu set to 1 for shrunk windows and 0
        /// otherwise. Example: three windows with one shrunk send three commands, one of them
        /// carrying 1.
        /// </summary>
        private static void HandleAllPiPEvents(IEnumerable<WindowManagement.ManagedWindow> windows)
        {
            foreach (var wd in windows)
            {
                AppCore.ShellApplication.GetIpcServer().SendCommand(new IpcMessages.CommandMessage()
                {
                    CommandId = (int)IpcMessages.CommandType.AddOnPiP,
                    Handle = wd.Handle(),
                    Parameter = wd.IsShrunk() ? 1 : 0,
                }, false);
            }
        }

        /// <summary>
        /// Unlike HandleAllPiPEvents, qcBu is left at its default, because a newly found window is
        /// announced without its shrink state.
        /// </summary>
        private static void HandleElementCreated(WindowManagement.ManagedWindow window)
        {
            AppCore.ShellApplication.GetIpcServer().SendCommand(new IpcMessages.CommandMessage()
            {
                Handle = window.Handle(),
                CommandId = (int)IpcMessages.CommandType.AddOnPiP,
            }, false);
        }

        /// <summary>
        /// Switches CursorTracker on only while KcPa() is true, anchoring is not suspended and
        /// anchored windows exist. Call it after every change to those flags, as Initialize,
        /// EnableAnchors, DisableAnchors and ToggleAnchorMode do.
        /// </summary>
        private static void UpdatePinnedStateCheckState()
        {
            CursorTracker.SetActive(AppCore.ShellApplication.GetAppManager().IsAdministrator() && !IsSuspended() && HasAnchoredWindows());
        }

        private static BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType GetDefaultStoredTopMode()
        {
            // The probe NcSP() runs once; its outcome selects the capture-based or IUIA-based
            // algorithm for the rest of the process.
            if (defaultMoveAlgorithm == null)
            {
                if (Capture.CaptureAnchorEngine.IsSupportedWindows11())
                {
                    defaultMoveAlgorithm = BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType.CaptureBased;
                }
                else
                {
                    defaultMoveAlgorithm = BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType.IUIABased;
                }
            }
            return defaultMoveAlgorithm.Value;
        }

        /// <summary>
        /// Builds the anchor engine at most once, and never in a process with an IPC client.
        /// RebuildAnchorEngine must clear the engine first, or this returns without replacing it.
        /// </summary>
        public static void InitializeAnchorEngine()
        {
            if (AppCore.ShellApplication.HasIpcClient())
            {
                return;
            }
            if (GetAnchorEngine() != null)
            {
                return;
            }
            var option = BriroTix.Settings.Instance.Features.Anchor.AutoMoveAlgorithm;
            // Auto is resolved to the cached detected algorithm before the switch.
            if (option == BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType.Auto)
            {
                option = GetDefaultMoveAlgorithm();
            }
            switch (option)
            {
                case BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType.IUIABased:
                    {
                        SetAnchorEngine(new ScreenPositioning.ElementPositioner());
                        break;
                    }
                // Any value other than IUIABased, including unknown ones, falls through to the
                // capture-based engine.
                case BriroTix.Settings.FeaturesType.AnchorType.AutoMoveAlgorithmType.CaptureBased:
                default:
                    {
                        SetAnchorEngine(new Capture.CaptureAnchorEngine());
                        break;
                    }
            }
        }

        /// <summary>
        /// Restarts the five-second stopwatch, samples game mode once immediately, and tells the
        /// IPC peer that the check is on. The peer is skipped when there is no IPC server.
        /// </summary>
        public static void EnableGameModeCheck()
        {
            Logger.Info("OnGameModeCheckEnabled()");
            gameModeTimer = Stopwatch.StartNew();
            UpdateGameModeCheck();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.GameModeStatus_AreHooksEnabled));
        }

        /// <summary>
        /// Clears game mode and resumes timers and input hooks unconditionally, even when game mode
        /// was not active at that moment.
        /// </summary>
        public static void DisableGameModeCheck()
        {
            Logger.Info("OnGameModeCheckDisabled()");
            gameModeTimer.Stop();
            SetGameMode(false);
            AppCore.ShellApplication.ResumeTimers();
            AppCore.ShellApplication.EnableInputHooks(true);
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.GameModeStatus_AreHooksDisabled));
        }
        /// <summary>
        /// Queued variant of clearing: items are disposed with a false second flag, and
        /// unlistedWindows is left untouched, unlike ClearWindowItems.
        /// </summary>
        public static void ClearAllWindows()
        {
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                foreach (var window in Windows.GetItems())
                {
                    window.Dispose(true, false);
                    ProcessRemovedWindow(window, true);
                }
                Windows.Clear();
            }, "FO9KD", true);
        }

        /// <summary>
        /// A shrunk window is eligible only when its shrink session exists and IsOriginalHidden() returns false.
        /// A null session gives null, which is not equal to false, so such a window is rejected.
        /// </summary>
        public static bool IsWindowEligible(WindowManagement.ManagedWindow item)
        {
            return (!item.IsShrunk() || item.ShrinkSession()?.IsOriginalHidden() == false) && IsManageableHandle(item.Handle());
        }

        /// <summary>
        /// All three checks must pass, and they short-circuit in order, so the exclusion store is
        /// consulted only for handles that pass IsWindowVisible and are not cloaked.
        /// </summary>
        public static bool IsManageableHandle(nint hwnd)
        {
            return Interop2.NativeMethods.IsWindowVisible(hwnd) && !Platform.WindowNative.IsWindowCloaked(hwnd) && GetExclusionStore().TryIsHandleValid(hwnd);
        }
        /// <summary>
        /// Unlists stale items first (by default), then merges newly enumerated windows into the
        /// shared list. Afterwards the list is resorted and shrink states are refreshed when
        /// anything changed.
        /// </summary>
        public static void RefreshWindowItems(bool unlistFirst = true)
        {
            if (unlistFirst)
            {
                UnlistUnmanagedWindows();
            }

            // EnumerateWindows takes the list by ref, and a property cannot be passed by ref, so
            // the shared list goes through a local.
            var pWindows = Windows;
            EnumerateWindows(ref pWindows, out bool windowsAdded, out bool windowsRemoved,
                isNewWindowList: true,
                initializeNewItems: true,
                excludeOwnWindows: false,
                newWindowAdded: onWindowAdded);

            var changed = false;
            // Both flags are also set when an existing item only changed Z-order position, so a
            // pure reorder triggers Refresh, ResetPositions and RefreshShrinkStates as well.
            if (windowsAdded || windowsRemoved)
            {
                Windows.Refresh();
                ResetPositions();
                changed = true;

                RefreshShrinkStates();
            }

            // A pending focus check guarantees one ResetPositions per refresh, but never a second
            // one when the change branch already ran it.
            if (IsFocusedWindowPinnedStateCheckPending)
            {
                if (!changed)
                {
                    ResetPositions();
                }
                IsFocusedWindowPinnedStateCheckPending = false;
            }
        }

        /// <summary>
        /// Goes through the tracked list and takes each item out of it. Depending on the checks
        /// below, the item is either parked in unlistedWindows or dropped for good. One
        /// RemoveAddOnPiP command covers all non-elevated items, sent after the loop.
        /// </summary>
        public static void UnlistUnmanagedWindows()
        {
            bool needsTempWindowsRemoved = false;
            // Iterates over a snapshot because Windows.Remove below changes the underlying list.
            foreach (var window in Windows.GetList().ToList())
            {
                bool removeBecause;
                // Items whose window still exists may be kept in place or parked. All others are
                // disposed, removed and forgotten, including any parked entry for the same handle.
                if (Interop2.NativeMethods.IsWindow(window.Handle()))
                {
                    removeBecause = false;
                    // In game mode only shrunk items stay in the list. Outside game mode, shrunk
                    // items and items with a manageable handle stay.
                    if (IsGameMode())
                    {
                        if (window.IsShrunk())
                        {
                            continue;
                        }
                    }
                    else if (window.IsShrunk() || IsManageableHandle(window.Handle()))
                    {
                        continue;
                    }

                    Logger.Info($"Unlisting: {window}");
                    // Guards Dictionary.Add, which throws on a duplicate key when the handle is
                    // already parked.
                    if (!unlistedWindows.ContainsKey(window.Handle()))
                    {
                        unlistedWindows.Add(window.Handle(), window);
                    }

                    // Only items without elevated access need the peer told, and only in a process
                    // with an IPC server.
                    if (AppCore.ShellApplication.HasIpcServer())
                    {
                        if (!window.HasElevatedAccess())
                        {
                            needsTempWindowsRemoved = true;
                        }
                    }
                }
                else
                {
                    removeBecause = true;
                    Logger.Info($"Removing: {window}");
                    if (unlistedWindows.ContainsKey(window.Handle()))
                    {
                        unlistedWindows.Remove(window.Handle());
                    }

                    if (AppCore.ShellApplication.HasIpcServer())
                    {
                        if (!window.HasElevatedAccess())
                        {
                            needsTempWindowsRemoved = true;
                        }
                    }
                }

                // Parked items are disposed with false and removed ones with true. Either way the
                // item leaves Windows and its anchor handle is unregistered.
                window.Dispose(removeBecause, false);
                Windows.Remove(window);
                ProcessRemovedWindow(window, removeBecause);
            }

            if (needsTempWindowsRemoved)
            {
                AppCore.ShellApplication.GetIpcServer().SendCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.RemoveAddOnPiP), false);
            }
        }

        /// <summary>
        /// Synchronous full reset: disposes every item with both flags true, empties the list and
        /// forgets parked items, so nothing can be reused afterwards.
        /// </summary>
        public static void ClearWindowItems()
        {
            foreach (var window in Windows.GetItems())
            {
                window.Dispose(true, true);
                ProcessRemovedWindow(window, true);
            }
            Windows.Clear();

            unlistedWindows.Clear();
        }

        /// <summary>
        /// Walks top-level windows front to back, starting from the handle GetTopWindow returns and moving
        /// with GetWindow. Accepted windows are numbered by Z-order, and the ones not yet tracked are
        /// created and appended. windowsAdded reports new items and windowsRemoved is set only on
        /// reordering; this method removes nothing.
        /// </summary>
        public static void EnumerateWindows(ref BriroTix.DataUnits.Windows windows, out bool windowsAdded, out bool windowsRemoved,
            bool isNewWindowList = true, bool initializeNewItems = true,
            bool excludeOwnWindows = false,
            Action<WindowManagement.ManagedWindow> newWindowAdded = null)
        {
            windowsAdded = windowsRemoved = false;
            // In game mode nothing is enumerated and both flags stay false, so callers see no
            // change.
            if (IsGameMode())
            {
                return;
            }

            // Counts only accepted windows, so the frontmost accepted window gets 1, the next 2,
            // and so on.
            int zOrder = 0;

            for (var hwnd = Interop2.NativeMethods.GetTopWindow(IntPtr.Zero); hwnd != IntPtr.Zero; hwnd = Interop2.NativeMethods.GetWindow(hwnd, 2)) // GW_HWNDNEXT
            {
                // ignoring our own hwnd
                if (hwnd == BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().Handle || hwnd == BriroTix.ToolBar.ToolBarHoverController.ToolBar().GetWindowHandle())
                {
                    continue;
                }

                // Despite the variable name, this holds the window title; the real class name goes
                // into internalClassName.
                string className = Platform.WindowNative.GetWindowTitle(hwnd);

                // Windows that dy8 recognises bypass the manageable-handle check below, so they
                // are accepted even when IsManageableHandle would reject them.
                bool isBriroTixShrinkBox = PictureInPicture.PipSession.IsShrinkBoxHandle(hwnd);

                string internalClassName = null;
                // A window titled BRIROTIX_SHRINK_GUI skips every filter below; only
                // excludeOwnWindows drops it.
                if (className != "BRIROTIX_SHRINK_GUI")
                {
                    if (!isBriroTixShrinkBox && !IsManageableHandle(hwnd))
                    {
                        continue;
                    }
                    internalClassName = Platform.WindowNative.GetWindowClassName(hwnd);

                    switch (className)
                    {
                        // An untitled window is dropped unless its class starts with
                        // Chrome_WidgetWin_. A null class is also dropped, because
                        // IsShadowClassName returns true for it.
                        case "":
                            if (IsShadowClassName(internalClassName))
                            {
                                continue;
                            }
                            break;
                        case "Program Manager":
                            continue;
                        case "_BRIROTIX_INTERNAL_UI_":
                            continue;
                    }
                    // Standard controls, menus, tooltips and CoreWindow hosts are never treated as
                    // managed windows.
                    switch (internalClassName)
                    {
                        case "Button":
                            continue;
                        case "Static":
                            continue;
                        case "#32768":
                            continue;
                        case "#32774":
                            continue;
                        case "ComboBoxEx32":
                            continue;
                        case "SysDragImage":
                            continue;
                        case "ComboBox":
                            continue;
                        case "RichEdit":
                            continue;
                        case "Edit":
                            continue;
                        case "SysLink":
                            continue;
                        case "ListBox":
                            continue;
                        case "SysIPAddress32":
                            continue;
                        case "SysHeader32":
                            continue;
                        case "RichEdit20A":
                            continue;
                        case "RichEdit20W":
                            continue;
                        case "RichEdit50W":
                            continue;
                        case "SysListView32":
                            continue;
                        case "ReBarWindow32":
                            continue;
                        case "SysTreeView32":
                            continue;
                        case "msctls_progress32":
                            continue;
                        case "msctls_trackbar32":
                            continue;
                        case "ScrollBar":
                            continue;
                        case "msctls_updown32":
                            continue;
                        case "SysTabControl32":
                            continue;
                        case "ToolbarWindow32":
                            continue;
                        case "msctls_statusbar32":
                            continue;
                        case "tooltips_class32":
                            continue;
                        case "Windows.UI.Core.CoreWindow":
                            continue;
                    }

                    // The window is kept only when at least one of the frame or menu style bits is
                    // set.
                    uint dwStyles = Interop2.NativeMethods.GetWindowLong(hwnd, GwlStyle);

                    if (!((dwStyles & WsBorder) != 0 ||
                        (dwStyles & WsCaption) != 0 ||
                        (dwStyles & WsOverlapped) != 0 ||
                        (dwStyles & WsThickFrame) != 0 ||
                        (dwStyles & WsSysMenu) != 0 ||
                        (dwStyles & WsMaximizeBox) != 0))
                    {
                        continue;
                    }
                }
                else if (excludeOwnWindows)
                {
                    continue;
                }

                WindowManagement.ManagedWindow ai;

                // Example: A, B and C had offsets 1, 2 and 3; B moves to the front, gets 1 and A
                // gets 2. Both flags are then set, so the caller resorts the list.
                ai = windows.Find(hwnd);
                if (ai != null)
                {
                    zOrder++;
                    if (zOrder != ai.EdgeOffset())
                    {
                        ai.SetEdgeOffset(zOrder);
                        windowsAdded = true;
                        windowsRemoved = true;
                    }
                }
                else
                {
                    // A null item means the window was rejected or could not be built, and it does
                    // not take a Z-order slot.
                    CreateWindowItem(ref windows, out ai, out bool skipFTest, out byte? appState,
                        hwnd, className, internalClassName, isNewWindowList,
                        excludeOwnWindows,
                        isBriroTixShrinkBox);

                    if (ai != null)
                    {
                        zOrder++;
                        ai.SetEdgeOffset(zOrder);
                        windows.Add(ai, false);
                        // Reused items, with skipFTest true, skip Initialize because they were
                        // initialised before parking. InitializeWindowItem still reapplies
                        // visibility and anchor registration.
                        if (initializeNewItems)
                        {
                            if (!skipFTest)
                            {
                                ai.Initialize(appState, isBriroTixShrinkBox);
                            }
                            InitializeWindowItem(ai);
                        }
                        windowsAdded = true;

                        // The callback fires only for windows without elevated access.
                        if (newWindowAdded != null && !ai.HasElevatedAccess()
                            && newWindowAdded != null)
                        {
                            newWindowAdded(ai);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reapplies visibility and, when ycPq() allows it and the item is anchored, registers its
        /// handle so anchoring sees it.
        /// </summary>
        public static void InitializeWindowItem(WindowManagement.ManagedWindow window)
        {
            window.ApplyVisibility(true);

            if (AppCore.ShellApplication.GetActivationManager().IsTopmost() && window.IsAnchored())
            {
                RegisterAnchorHandle(window);
            }
        }

        /// <summary>
        /// Hidden windows are never registered, so they cannot make HasAnchoredWindows true.
        /// </summary>
        public static void RegisterAnchorHandle(WindowManagement.ManagedWindow w)
        {
            if (!w.IsVisible())
            {
                return;
            }
            anchorHandles.Add(w.Handle());
        }

        public static void UnregisterAnchorHandle(WindowManagement.ManagedWindow w)
        {
            anchorHandles.Remove(w.Handle());
        }

        /// <summary>
        /// Every removal path calls this, so a window that is gone never keeps its handle in
        /// anchorHandles.
        /// </summary>
        private static void ProcessRemovedWindow(WindowManagement.ManagedWindow w,
            bool removedArray)
        {
            UnregisterAnchorHandle(w);
        }

        /// <summary>
        /// Returns through out parameters: a null window means skip this handle. skipFTest is true
        /// only for an instance reused from unlistedWindows. appState holds the window opacity only
        /// on the regular (non shrink GUI) path and stays null otherwise.
        /// </summary>
        public static void CreateWindowItem(ref BriroTix.DataUnits.Windows windows, out WindowManagement.ManagedWindow window, out bool skipFTest, out byte? appState,
            nint hwnd,
            string className = null,
            string internalClassName = null,
            bool isNewWindowList = true,
            bool excludeOwnWindows = false,
            bool IsShrinkGUI = false)
        {
            window = null;
            skipFTest = false;
            appState = null;

            // Direct callers may leave the title and class null; they are fetched here so the
            // later checks can compare them.
            if (className == null)
            {
                className = Platform.WindowNative.GetWindowTitle(hwnd);
            }
            if (internalClassName == null)
            {
                internalClassName = Platform.WindowNative.GetWindowClassName(hwnd);
            }

            // When the handle is parked, the same instance comes back and the parked entry is
            // removed. The exception is a shrunk item whose session IsOriginalHidden() is true: it returns null
            // and stays parked.
            if (isNewWindowList && unlistedWindows.TryGetValue(hwnd, out window))
            {
                if (window.IsShrunk())
                {
                    if (window.ShrinkSession()?.IsOriginalHidden() ?? false)
                    {
                        window = null;
                        return;
                    }
                }
                unlistedWindows.Remove(hwnd);
                skipFTest = true;
                Logger.Info("Returning window item instance from unlisted: " + window.FormatLabel(className));
                return;
            }

            // Without a process item the handle is skipped, so every created item has a process.
            ProcessTracking.ProcessItem processItem = ProcessItems.ProcessItemCache.GetProcessItemByHandle(hwnd);
            if (processItem == null)
            {
                return;
            }

            // With excludeOwnWindows set, windows of this process are skipped, shrink boxes
            // included.
            if (excludeOwnWindows && AppCore.ShellApplication.GetProcessId() == processItem.GetProcessId())
            {
                return;
            }

            if (className == "BRIROTIX_SHRINK_GUI")
            {
                if (excludeOwnWindows)
                {
                    return;
                }
                // A shrink box needs its parent item. For an accessible process, the parent is
                // found as the item whose shrink session MVP() window is this handle; parked items
                // are searched first, then the live list.
                WindowManagement.ManagedWindow parentWindow = null;
                if (processItem.IsAccessible())
                {
                    parentWindow = (from l in unlistedWindows.Values
                                    where l.ShrinkSession()?.GetShrinkBox()?.GetWindowHandle() == hwnd
                                    select l).FirstOrDefault() ?? windows.GetItems().FirstOrDefault(w => w.ShrinkSession()?.GetShrinkBox()?.GetWindowHandle() == hwnd);
                    if (parentWindow == null)
                    {
                        Logger.ErrorAndNotify("Can't find the parent window of this shrink box", false);
                        return;
                    }
                }
                else // it's admin process
                {
                    // For a process that is not accessible, the parent handle is read from a
                    // property stored on the shrink box. Zero means none is stored, and the box is
                    // skipped.
                    var parentWindowHwnd = ShrinkBox.ShrinkBoxWindow.GetParentWindowProperty(hwnd);
                    if (parentWindowHwnd == IntPtr.Zero)
                    {
                        Logger.ErrorAndNotify("Unable to get the parent window hwnd for this admin shrink box", false);
                        return;
                    }
                    parentWindow = (from l in unlistedWindows.Values
                                    where l.Handle() == parentWindowHwnd
                                    select l).FirstOrDefault() ?? windows.Find(parentWindowHwnd);

                    if (parentWindow == null)
                    {
                        Logger.ErrorAndNotify($"Unable to find window item with hwnd {parentWindowHwnd} for this admin shrink box", false);
                        return;
                    }

                    // EnsureDynamicState runs on the parent found for the admin shrink box before
                    // the child is built.
                    parentWindow.EnsureDynamicState();
                }

                try
                {
                    window = new WindowManagement.ManagedWindow(hwnd, processItem, internalClassName, className, parentWindow);
                }
                catch (Exception ex)
                {
                    Logger.ErrorAndNotify("Failed to create WindowItem instance, exception: " + ex, false);
                    return;
                }
            }
            else
            {
                // A fully transparent window, with opacity 0, or one with the transparent extended
                // style is skipped. Shrink boxes bypass both checks.
                var appState_ = Platform.WindowNative.GetWindowOpacity(hwnd);
                appState = appState_;
                if (!IsShrinkGUI)
                {
                    if (appState_ == 0)
                    {
                        return;
                    }
                    if ((Platform.WindowNative.GetWindowExStyle(hwnd) & WsExTransparent) != 0)
                    {
                        return;
                    }
                }

                // A window still flagged as temporarily disabled gets SetTemporarilyDisabled(hwnd,
                // true) called on it before it is wrapped.
                if (Platform.WindowNative.IsTemporarilyDisabled(hwnd))
                {
                    Logger.Info($"The window {hwnd} was temporary disabled and not enabled again (program possibly crashed), enabling again");
                    Platform.WindowNative.SetTemporarilyDisabled(hwnd, true);
                }

                // Exclusion by executable name applies only while building a new list.
                if (isNewWindowList && processItem != null)
                {
                    if (BriroTix.Settings.Instance.Exclusions.IsExcluded(processItem.GetExecutableName()))
                    {
                        return;
                    }
                }

                try
                {
                    window = new WindowManagement.ManagedWindow(hwnd, processItem, internalClassName, className, null);
                }
                catch (Exception ex)
                {
                    Logger.ErrorAndNotify("Failed to create WindowItem instance, exception: " + ex, false);
                    return;
                }
            }
            Logger.Info("Creating window item instance: " + window.FormatLabel(className));
        }

        /// <summary>
        /// Returns false only for classes starting with Chrome_WidgetWin_. Every other class, and
        /// null, counts as a shadow. Example: "Chrome_WidgetWin_1" gives false, so the untitled
        /// window is kept.
        /// </summary>
        private static bool IsShadowClassName(string className)
        {
            if (className?.StartsWith("Chrome_WidgetWin_") == true)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The first parent recorded for a child is kept, and later calls for the same child are
        /// ignored.
        /// </summary>
        public static void MapParentHandle(nint parentHandle, nint childHandle)
        {
            if (parentHandleMap.ContainsKey(childHandle))
            {
                return;
            }
            parentHandleMap.Add(childHandle, parentHandle);
        }

        public static void RemoveParentMapping(nint childHandle)
        {
            if (!parentHandleMap.ContainsKey(childHandle))
            {
                return;
            }
            parentHandleMap.Remove(childHandle);
        }

        /// <summary>
        /// Unmapped handles map to themselves, so callers can pass any handle. Example: a child
        /// 0x200 mapped to 0x100 gives 0x100, while an unmapped 0x300 gives 0x300.
        /// </summary>
        public static nint GetMappedParent(nint childHandle)
        {
            if (parentHandleMap.TryGetValue(childHandle, out nint parentHandle))
            {
                return parentHandle;
            }

            return childHandle;
        }
        /// <summary>
        /// Registers the TaskListThumbnailWnd class once and creates a single hidden window of that
        /// class. A failed registration is latched, so later calls return at once.
        /// </summary>
        private static void EnsureFakeTaskListThumbnailHook()
        {
            if (fakeThumbnailClassFailed)
            {
                return;
            }
            if (fakeThumbnailHandle == IntPtr.Zero)
            {
                fakeWindowProc = Interop2.NativeMethods.DefWindowProc;
                var wc = default(Interop2.NativeMethods.WindowClassEx);
                // Size receives the marshaled size of the struct, and WindowProc the native pointer of
                // the delegate kept in fakeWindowProc.
                wc.Size = Marshal.SizeOf(typeof(Interop2.NativeMethods.WindowClassEx));
                wc.WindowProc = Marshal.GetFunctionPointerForDelegate(fakeWindowProc);
                wc.Instance = Interop2.NativeMethods.GetModuleHandle(IntPtr.Zero);
                wc.ClassName = "TaskListThumbnailWnd";
                // A zero result from RegisterClassEx counts as a failure and is latched in
                // fakeThumbnailClassFailed.
                if (Interop2.NativeMethods.RegisterClassEx(ref wc) == 0)
                {
                    Logger.ErrorAndNotify("Failed to register class for fake TaskListThumbnailWnd", false);
                    fakeThumbnailClassFailed = true;
                    return;
                }

                // Created at -9999, -9999 with zero size, with the tool-window extended style and
                // the popup style.
                fakeThumbnailHandle = Interop2.NativeMethods.CreateWindowEx(WsExToolWindow, "TaskListThumbnailWnd",
                    "TaskListThumbnailWnd_Fake", WsPopup, -9999, -9999, 0, 0,
                    IntPtr.Zero, IntPtr.Zero, wc.Instance, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Ensures the fake window exists, then raises EventObjectShow for it through NotifyWinEvent. Nothing
        /// is raised when creation failed.
        /// </summary>
        public static void ShowFakeThumbnailWindow()
        {
            EnsureFakeTaskListThumbnailHook();

            if (fakeThumbnailHandle == IntPtr.Zero)
            {
                return;
            }

            Interop2.NativeMethods.NotifyWinEvent(EventObjectShow, fakeThumbnailHandle, 0, 0);
        }

        /// <summary>
        /// Runs on every timer tick. It refreshes the toolbar hover controller, applies each item's
        /// window state, focus and cursor handling, and checks renderers for crashes at most every
        /// 2.5 seconds. Positions are reset only when something changed while drag entries exist.
        /// </summary>
        private static void HandlePiPs()
        {
            // Example: a first tick 3000 ms after the last restart checks every renderer and
            // restarts the stopwatch, and ticks at 1000 ms skip the check.
            var checkRenderers = crashCheckTimer.Elapsed.TotalMilliseconds >= 2500;

            bool pipDuplicateIconFound = false;
            bool hasChanges = false;
            BriroTix.ToolBar.ToolBarHoverController.Refresh();
            foreach (var window in Windows.GetList())
            {
                // The two out flags are OR-ed across all items, so one changed or duplicated-icon
                // item is enough to trigger the reset below.
                window.ApplyWindowState(out bool hasAnyPiPWindowIconDuplicated, out bool hasChanged);
                if (hasAnyPiPWindowIconDuplicated && !pipDuplicateIconFound)
                {
                    pipDuplicateIconFound = true;
                }
                if (hasChanged && !hasChanges)
                {
                    hasChanges = true;
                }

                window.OnFocusChanged();
                BriroTix.ToolBar.ToolBarHoverController.OnCursorMoved(window);
                if (checkRenderers)
                {
                    window.HandleRendererCrash();
                }
            }

            if ((hasChanges || pipDuplicateIconFound) && anchorDragEntries.Any())
            {
                ResetPositions();
            }

            if (checkRenderers)
            {
                crashCheckTimer.Restart();
            }
        }

        /// <summary>
        /// Turns the toolbar off locally, optionally persists that, and tells the IPC peer. It then
        /// tears down whichever pipe end this process owns: the client when an IPC server exists,
        /// the server when an IPC client exists.
        /// </summary>
        public static void DisableToolbar(bool modifyConfigValue, bool showNotification = true)
        {
            isToolbarEnabled = false;
            if (modifyConfigValue)
            {
                BriroTix.Settings.Instance.ToolBar.Enabled = isToolbarEnabled;
            }
            if (showNotification)
            {
                AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Information, Tx.T("Toolbar disabled"),
                    Tx.T("The toolbar will no longer show when moving the mouse to the title bar of windows"));
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.DisableToolbar));

            if (AppCore.ShellApplication.HasIpcServer())
            {
                RemoveAdminHelperToolbar();
            }
            else if (AppCore.ShellApplication.HasIpcClient())
            {
                RemoveAdminHelperToolbarNonElevated();
            }
        }
        /// <summary>
        /// Counterpart of DisableToolbar: it sets the flag, optionally saves and notifies, informs
        /// the peer, and opens this process's end of the toolbar pipe.
        /// </summary>
        public static void EnableToolbar(bool modifyConfigValue, bool showNotification = true)
        {
            isToolbarEnabled = true;
            if (modifyConfigValue)
            {
                BriroTix.Settings.Instance.ToolBar.Enabled = isToolbarEnabled;
            }
            if (showNotification)
            {
                AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Information, Tx.T("Toolbar enabled"),
                    Tx.T("The toolbar will now show when moving the mouse to the title bar of windows"));
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.EnableToolbar));

            if (AppCore.ShellApplication.HasIpcServer())
            {
                AddAdminHelperToolbar();
            }
            else if (AppCore.ShellApplication.HasIpcClient())
            {
                AddAdminHelperToolbarNonElevated();
            }
        }
        /// <summary>
        /// Toggling never saves the setting and never shows a notification.
        /// </summary>
        public static void ToggleToolbar()
        {
            if (isToolbarEnabled)
            {
                DisableToolbar(false, false);
            }
            else
            {
                EnableToolbar(false, false);
            }
        }

        public static WindowManagement.ManagedWindow FindWindowItem(nint hwnd)
        {
            return Windows.Find(hwnd);
        }
        /// <summary>
        /// First tries the window under the cursor, via CursorTracker's computed ancestor. That
        /// item is returned directly only when it has a parent window, or always when
        /// requireLogicalRetrieval is set. Otherwise the item for GetForegroundWindow()'s handle is used.
        /// </summary>
        public static WindowManagement.ManagedWindow GetActiveWindowItem(bool requireLogicalRetrieval = false)
        {
            WindowManagement.ManagedWindow ai;
            var hwnd = CursorTracker.GetComputedAncestor();
            if (hwnd != IntPtr.Zero)
            {
                ai = FindWindowItem(hwnd);
                // With requireLogicalRetrieval set, a null lookup is returned as null, without
                // falling back to GetForegroundWindow.
                if (ai?.ParentWindow() != null || requireLogicalRetrieval)
                {
                    return ai;
                }
            }

            ai = FindWindowItem(Interop2.NativeMethods.GetForegroundWindow());

            if (ai == null)
            {
                return null;
            }

            // For a shrunk item whose session IsOriginalHidden() is true and has an GetShrinkBox() window, the item for
            // that window is returned instead. The result is null if that window is not tracked.
            if (ai.IsShrunk() && (ai.ShrinkSession()?.IsOriginalHidden() ?? false) && ai.ShrinkSession().GetShrinkBox() != null)
            {
                ai = FindWindowItem(ai.ShrinkSession().GetShrinkBox().GetWindowHandle());
            }
            return ai;
        }

        /// <summary>
        /// No fallback: a cursor ancestor that is not tracked gives null.
        /// </summary>
        public static WindowManagement.ManagedWindow GetForegroundWindowItem()
        {
            return Windows.Find(CursorTracker.GetComputedAncestor());
        }

        /// <summary>
        /// A handle is excluded when it has the tool-window extended style or belongs to this
        /// process; the local functions read both lazily.
        /// </summary>
        public static bool IsExcludedHandle(nint handle)
        {
            if ((GetExStyle() & WsExToolWindow) != 0)
            {
                return true;
            }
            if (GetOwnerProcessId() == AppCore.ShellApplication.GetProcessId())
            {
                return true;
            }
            return false;

            uint GetExStyle()
            {
                return Platform.WindowNative.GetWindowExStyle(handle);
            }

            int GetOwnerProcessId()
            {
                int processId = 0;
                Interop2.NativeMethods.GetWindowThreadProcessId(handle, ref processId);
                return processId;
            }
        }

        /// <summary>
        /// A white list empties every tracked item through ClearAllWindows. A black list queues
        /// removal of items whose AppKey matches an excluded key. The peer is told in both cases.
        /// </summary>
        public static void ApplyExclusionMode()
        {
            var mode = BriroTix.Settings.Instance.Exclusions.ExclusionMode;
            if (mode == BriroTix.Settings.ExclusionsType.ExclusionModeType.WhiteList)
            {
                ClearAllWindows();
            }
            else if (mode == BriroTix.Settings.ExclusionsType.ExclusionModeType.BlackList)
            {
                ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
                {
                    foreach (string key in BriroTix.Settings.Instance.Exclusions.Items)
                    {
                        // A fresh snapshot per key lets items be removed while iterating. Example:
                        // keys a and b with items a, c and b remove a in the first pass and b in
                        // the second.
                        foreach (var window in Windows.GetList().ToList())
                        {
                            if (key == window.AppKey())
                            {
                                window.Dispose(true, false);
                                Windows.Remove(window);
                                ProcessRemovedWindow(window, true);
                            }
                        }
                    }
                }, "FN7JZ", false);
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.ExclusionModeUpdated));
        }

        /// <summary>
        /// Reads the global HighLight setting for every item, refreshing the topmost overlay when
        /// it is on and closing it when it is off.
        /// </summary>
        public static void ApplyHighlightOption()
        {
            var windows = Windows.GetItems();
            if (windows == null)
            {
                Logger.ErrorAndNotify("OnHighLightOptionUpdated: windows returned null", false);
                return;
            }
            foreach (var window in windows)
            {
                if (BriroTix.Settings.Instance.Features.SetTop.HighLight)
                {
                    window.RefreshTopmostOverlay();
                }
                else
                {
                    window.CloseOverlay();
                }
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.HighlightOptionUpdated));
        }

        public static void ApplyDisableWhenMaximized()
        {
            // Only items without saved per-window settings follow the global value; the others
            // keep their own.
            foreach (var window in Windows.GetItems().Where(w => !w.HasSavedSettings()))
            {
                window.SetDisabledWhenMaximized(BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized);
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.DisableWhenMaximizedUpdated));
        }

        /// <summary>
        /// Pushes the global opacity level into every stored opacity state; the Count check only
        /// skips the loop when the map is empty.
        /// </summary>
        public static void ApplyOpacityLevel()
        {
            if (GetOpacityStates().Count > 0)
            {
                foreach (var pair in GetOpacityStates())
                {
                    GetOpacityStates()[pair.Key].SetLevel(BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel);
                }
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.OpacityLevelUpdated));
        }

        /// <summary>
        /// Walks the list in order. When an item's stored Z-order index differs from its position,
        /// the index is updated and RefreshZOrder runs. Each item is then placed in its anchor
        /// group, and the drag-entry callbacks are passed along. sameIndex is accumulated by ref
        /// across all items and later drives dynamic opacity.
        /// </summary>
        public static void RefreshAnchors()
        {
            int sameIndex = 0;
            for (int i = 0; i < Windows.GetList().Count; i++)
            {
                var window = Windows.GetList()[i];
                if (window.ZOrderIndex() != i)
                {
                    window.SetZOrderIndex(i);
                    window.RefreshZOrder(Windows.GetList());
                }
                window.ArrangeInAnchorGroup(Windows.GetList(), ref sameIndex,
                    PiP_OnAddedToList,
                    PiP_OnRemovedFromList);
            }

            if (BriroTix.Settings.Instance.Features.Anchor.DynamicOpacity && sameIndex > 0)
            {
                UpdateOpacity(Windows.GetList(), sameIndex);
            }
        }
        /// <summary>
        /// Keyed by WpfHandle, so a second entry for the same handle replaces the first.
        /// </summary>
        private static void PiP_OnAddedToList(BriroTix.AnchorItem PiP)
        {
            anchorDragEntries[PiP.WpfHandle] = PiP;
        }
        private static void PiP_OnRemovedFromList(BriroTix.AnchorItem PiP)
        {
            if (anchorDragEntries.ContainsKey(PiP.WpfHandle))
            {
                anchorDragEntries.Remove(PiP.WpfHandle);
            }
        }

        /// <summary>
        /// A drag is assumed when CursorTracker's current handle equals its cached handle and the
        /// resolved handle has a drag entry. ActivateTargetWindow then runs on the UI thread.
        /// </summary>
        private static void ManuallyProcessAnchorsDragEvents()
        {
            if (CursorTracker.GetWindowHandle() == CursorTracker.GetCachedHandle() && anchorDragEntries.TryGetValue(CursorTracker.GetResolvedHandle(), out BriroTix.AnchorItem PiP))
            {
                Logger.Info("ManuallyProcessAnchorsDragEvents - Drag event detected");
                ActionQueue.QueueManager.EnsureRunInUiThread(PiP.ActivateTargetWindow, "T0DI0", true, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// One tick of the periodic driver. Each block keeps its own rate: overlays every second,
        /// list refresh every two seconds, game mode every five seconds when enabled, cursor and
        /// window state every tick, and anchor drag checks when KcPa() allows and anchors exist.
        /// </summary>
        public static void OnTimerTick()
        {
            if (overlayRefreshTimer.Elapsed.TotalSeconds >= 1)
            {
                foreach (var item in Windows.GetList())
                {
                    // In the per-second block only items with elevated access are refreshed, or
                    // all items when this process has an IPC client.
                    if (item.HasElevatedAccess() || AppCore.ShellApplication.HasIpcClient())
                    {
                        item.ReapplyOpacity();
                        item.RefreshOverlay();

                        item.TryRecoverShrink();
                    }
                }

                PictureInPicture.PipSession.RefreshTrackedShrinkBoxes();

                overlayRefreshTimer.Restart();
            }

            // A process with an IPC client refreshes the list only while the handle map is
            // non-empty; RefreshWindowsAndAnchors applies the same guard and restarts the
            // stopwatch.
            if (!AppCore.ShellApplication.HasIpcClient() || GetHandleMap().Any())
            {
                if (windowListRefreshTimer.Elapsed.TotalSeconds >= 2)
                {
                    RefreshWindowsAndAnchors();
                }
            }

            if (BriroTix.Settings.Instance.Exclusions.DisableOnGameMode)
            {
                if (gameModeTimer.Elapsed.TotalSeconds >= 5)
                {
                    UpdateGameModeCheck();
                    gameModeTimer.Restart();
                }
            }

            // The cursor state is refreshed before HandlePiPs, because the per-item cursor and
            // focus handling there read it.
            CursorTracker.Refresh();

            HandlePiPs();

            if (AppCore.ShellApplication.GetAppManager().IsAdministrator() && HasAnchoredWindows())
            {
                ManuallyProcessAnchorsDragEvents();
            }
        }
        /// <summary>
        /// Full refresh pass: it rebuilds the list, resets the anchor engine when IsRunning() reports
        /// true, rearranges anchors, and updates the foreground callback. It finally restarts the
        /// two-second stopwatch, so a queued refresh also delays the next timed one.
        /// </summary>
        private static void RefreshWindowsAndAnchors()
        {
            if (AppCore.ShellApplication.HasIpcClient() && !GetHandleMap().Any())
            {
                return;
            }

            RefreshWindowItems(true);

            if (GetAnchorEngine()?.IsRunning() ?? false)
            {
                GetAnchorEngine().Reset();
            }

            if (HasAnchoredWindows())
            {
                RefreshAnchors();
            }

            RefreshPinnedStateCheckState();

            windowListRefreshTimer.Restart();
        }
        /// <summary>
        /// Reads IsUserSessionActive and acts only on a change. Entering the mode suspends timers
        /// and input hooks; leaving it resumes them. While it is on, EnumerateWindows returns
        /// without enumerating.
        /// </summary>
        private static void UpdateGameModeCheck()
        {
            var enabled = Platform.WindowNative.IsUserSessionActive();
            if (enabled == IsGameMode())
            {
                return;
            }
            Logger.Info($"Game mode changed to: {enabled}");
            SetGameMode(enabled);
            if (IsGameMode())
            {
                AppCore.ShellApplication.SuspendTimers();
                AppCore.ShellApplication.DisableInputHooks();
            }
            else
            {
                AppCore.ShellApplication.ResumeTimers();
                AppCore.ShellApplication.EnableInputHooks(false);
            }
        }
        /// <summary>
        /// Fades overlay-visible windows in list order, from full opacity toward MinimumOpacity.
        /// Example with index 4 and MinimumOpacity 0.2: the first four visible windows get 1.0,
        /// 0.8, 0.6 and 0.4, and the fifth gets 0.2. Values above 1 are capped at 1.
        /// </summary>
        private static void UpdateOpacity(List<WindowManagement.ManagedWindow> windows, int dynamicOpacityIndex)
        {
            int c = 0;
            foreach (var w in windows)
            {
                if (!w.IsOverlayVisible())
                {
                    continue;
                }
                c++;
                double op = ((double)dynamicOpacityIndex - c + 1) / (double)dynamicOpacityIndex * (1 - BriroTix.Settings.Instance.Features.Anchor.MinimumOpacity) + BriroTix.Settings.Instance.Features.Anchor.MinimumOpacity;
                if (op > 1) op = 1;
                w.MainWindow().QuicklyChangeOpacityInMiddle(op);
            }
        }

        /// <summary>
        /// Queues a monitor and layout refresh for every item, so positions follow the new display
        /// arrangement.
        /// </summary>
        public static void OnMonitorsChanged()
        {
            Logger.Info("HandleMonitorsChangedEvent()");

            ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
            {
                foreach (var window in Windows.GetItems())
                {
                    window.RefreshMonitorAndLayout();
                }
            }, "5FAW2", false, null);
        }
        /// <summary>
        /// Only items that already have an overlay refresh their overlay flags. The peer then
        /// receives RecoverPiPsPosition.
        /// </summary>
        public static void RefreshHighlights()
        {
            foreach (var window in Windows.GetItems())
            {
                if (window.HasOverlay())
                {
                    window.RefreshOverlayFlags();
                }
            }

            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.RecoverPiPsPosition));
        }
        /// <summary>
        /// Runs disable, then enable without tips, on the queue. Both calls queue their own work
        /// again, so that work runs after this action.
        /// </summary>
        public static void ResetAnchors()
        {
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                DisableAnchors();
                EnableAnchors(true);
            }, "K5XRP", false);
        }

        /// <summary>
        /// Turns anchoring off for live and parked items, clears the feature flag, stops cursor
        /// tracking and empties GroupedWindows. Anchoring is then disabled on all items a second
        /// time, and anchorHandles is emptied so HasAnchoredWindows is false afterwards.
        /// </summary>
        public static void DisableAnchors()
        {
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                foreach (var window in Windows.GetItems())
                {
                    window.SetAnchorEnabled(false, false);
                    if (window.MainWindow() != null)
                    {
                        window.RemoveOverlay();
                    }
                }
                foreach (var window in unlistedWindows.Values)
                {
                    window.SetAnchorEnabled(false, false);
                }
                SetAnchorEnabled(false);
                UpdatePinnedStateCheckState();
                GroupedWindows.Clear();
                foreach (var window in Windows.GetItems())
                {
                    window.SetAnchorEnabled(false, false);
                }
                foreach (var window in unlistedWindows.Values)
                {
                    window.SetAnchorEnabled(false, false);
                }
                anchorHandles.Clear();
            }, "NG6EI", false);
        }

        /// <summary>
        /// Schedules a list refresh only while anchored windows exist.
        /// </summary>
        public static void ReregisterWindowSubscription()
        {
            if (!HasAnchoredWindows())
            {
                return;
            }
            ScheduleFocusedWindowPinnedStateCheck();
        }

        /// <summary>
        /// Only when anchored windows exist and the anchor host tracks some. On the UI thread it
        /// unhides each tracked window whose MainWindow reports IsVisibleExact.
        /// </summary>
        public static void ApplyPanelChange()
        {
            if (!HasAnchoredWindows())
            {
                return;
            }
            if (!GetAnchorHost().HasTrackedWindows())
            {
                return;
            }
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                foreach (var window in GetAnchorHost().TrackedWindows().Where(x => x.MainWindow()?.IsVisibleExact ?? false))
                {
                    GetAnchorHost().UnhideWindow(window);
                }
            }, "H4L9E", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Anchors are disabled around the swap when they were active, so no window keeps using the
        /// disposed engine. The engine field is nulled so InitializeAnchorEngine builds a new one.
        /// Anchors are then re-enabled without tips.
        /// </summary>
        public static void RebuildAnchorEngine()
        {
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                bool wasAnchored = HasAnchoredWindows();
                if (wasAnchored)
                {
                    DisableAnchors();
                }
                GetAnchorEngine()?.Dispose();
                SetAnchorEngine(null);
                InitializeAnchorEngine();
                if (wasAnchored)
                {
                    EnableAnchors(false);
                }
            }, "RIKL1", false);
        }

        /// <summary>
        /// Clears suspension, enables anchoring on live and parked items, sets the feature flag and
        /// updates cursor tracking. Handles are registered later, through InitializeWindowItem or
        /// RegisterAnchorHandle.
        /// </summary>
        public static void EnableAnchors(bool showTips = true)
        {
            if (showTips)
            {
                TipsWindows.TipsWindow.ShowIfEnabled();
            }
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                SetSuspended(false);
                foreach (var window in Windows.GetItems())
                {
                    window.SetAnchorEnabled(true, false);
                }
                foreach (var window in unlistedWindows.Values)
                {
                    window.SetAnchorEnabled(true, false);
                }
                SetAnchorEnabled(true);
                UpdatePinnedStateCheckState();
            }, "2AN37", false);
        }

        /// <summary>
        /// Restores full opacity on every item that has a MainWindow, undoing UpdateOpacity.
        /// </summary>
        public static void ResetOpacity()
        {
            foreach (var window in Windows.GetItems())
            {
                window.MainWindow()?.QuicklyChangeOpacityInMiddle(1);
            }
        }

        /// <summary>
        /// With ShowTitleForDuplicateIcons on, every item recomputes its duplicate-icon state.
        /// Otherwise, and only when ShowOnlyWindowIcon is set, the label of each grouped
        /// window is collapsed first; the grouping is then dropped.
        /// </summary>
        public static void ApplyIconTitles()
        {
            if (BriroTix.Settings.Instance.Features.Anchor.ShowTitleForDuplicateIcons)
            {
                foreach (var window in Windows.GetItems())
                {
                    window.RefreshDuplicateIconState();
                }
            }
            else
            {
                if (BriroTix.Settings.Instance.Features.Anchor.ShowOnlyWindowIcon)
                {
                    foreach (var group in GroupedWindows)
                    {
                        foreach (var window in group.Value)
                        {
                            window?.MainWindow().MainControl.Collapse(false);
                        }
                    }
                }
                GroupedWindows.Clear();
            }
        }

        /// <summary>
        /// Shrunk items follow the AutoPosition setting: EnableAutoPosition() when it is on, DisableAutoPosition() when it is off.
        /// </summary>
        public static void ApplyShrinkPosition()
        {
            foreach (var window in Windows.GetItems())
            {
                if (window.ShrinkSession() != null)
                {
                    if (BriroTix.Settings.Instance.Features.Shrink.AutoPosition)
                    {
                        window.ShrinkSession().EnableAutoPosition();
                    }
                    else
                    {
                        window.ShrinkSession().DisableAutoPosition();
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the anchor settings on every item's MainWindow, skipping items without one.
        /// </summary>
        public static void ReapplyAnchorStyles()
        {
            foreach (var window in Windows.GetItems())
            {
                window.MainWindow()?.MainControl.ApplySettings();
            }
        }

        /// <summary>
        /// Centres the overlay of every item that has a MainWindow.
        /// </summary>
        public static void UpdateAnchorIcons()
        {
            foreach (var window in Windows.GetItems())
            {
                if (window.MainWindow() != null)
                {
                    window.CenterOverlay();
                }
            }
        }

        /// <summary>
        /// Repositions the overlay of every item that has a MainWindow.
        /// </summary>
        public static void ResetAnchorIcons()
        {
            foreach (var window in Windows.GetItems())
            {
                if (window.MainWindow() != null)
                {
                    window.RepositionOverlay();
                }
            }
        }

        /// <summary>
        /// Pushes the global DisableWhenMouseAbove value to every item, then informs the peer.
        /// </summary>
        public static void ApplyMouseAboveOpacity()
        {
            foreach (var window in Windows.GetItems())
            {
                window.SetDisableOpacityWhenMouseAbove(BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove);
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.MouseAboveOpacityUpdated));
        }

        /// <summary>
        /// Syncs the size of every item whose window is not minimized, then informs the peer of the
        /// top-most state change.
        /// </summary>
        public static void ApplyTopMostState()
        {
            foreach (var window in Windows.GetItems())
            {
                window.SyncSizeIfNotMinimized();
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.TopMostStateUpdated));
        }

        /// <summary>
        /// Refreshes activation through zcPm(); when ycPq() is then false, a dialog is shown and
        /// nothing changes. Otherwise the call toggles: active anchors are suspended and disabled,
        /// and inactive ones are resumed and enabled. Both paths rearrange anchors on the queue.
        /// </summary>
        public static void ToggleAnchorMode()
        {
            AppCore.ShellApplication.GetActivationManager().RefreshActivation();
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }
            if (HasAnchoredWindows())
            {
                ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
                {
                    SetSuspended(true);
                    SetAnchorEnabled(false);
                    UpdatePinnedStateCheckState();
                    RefreshAnchors();
                }, "4KDST", false);
                return;
            }
            if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
                {
                    SetSuspended(false);
                    SetAnchorEnabled(true);
                    UpdatePinnedStateCheckState();
                    RefreshAnchors();
                }, "IOXZD", false);
            }
        }

        /// <summary>
        /// Calls SetModeIcon() on items whose MainWindow reports IsVisibleExact. For set-top items with a shrunk
        /// parent, SyncWithOriginal() is called on the parent's shrink session.
        /// </summary>
        public static void RefreshShrinkStates()
        {
            foreach (var window in Windows.GetList())
            {
                if (window.MainWindow()?.IsVisibleExact ?? false)
                {
                    window.MainWindow().SetModeIcon();
                }
                if ((window.ParentWindow()?.IsShrunk() ?? false) && window.IsSetTop())
                {
                    window.ParentWindow().ShrinkSession()?.SyncWithOriginal();
                }
            }
        }

        /// <summary>
        /// Renumbers every item's Z-order index by its list position and reapplies Z-order; nothing
        /// is done while IsActive is false.
        /// </summary>
        private static void ResetPositions()
        {
            if (!IsActive())
            {
                return;
            }
            for (int i = 0; i < Windows.GetList().Count; i++)
            {
                var window = Windows.GetList()[i];
                window.SetZOrderIndex(i);
                window.RefreshZOrder(Windows.GetList());
            }
        }

        /// <summary>
        /// Turns on click-through for items with opacity enabled that are not yet click-through,
        /// and reports how many changed.
        /// </summary>
        public static void EnableClickThroughAll()
        {
            int counter = 0;
            foreach (var window in Windows.GetItems())
            {
                if (window.IsOpacityEnabled() && !window.IsClickThroughEnabled())
                {
                    window.SetClickThroughOpacity(true, null, null);
                    counter++;
                }
            }
            AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Click Through mode enabled for X windows"), counter));
        }

        /// <summary>
        /// Turns off click-through on every item where IsClickThroughEnabled() is true and reports the count.
        /// </summary>
        public static void DisableClickThroughAll()
        {
            int counter = 0;
            foreach (var window in Windows.GetItems())
            {
                if (window.IsClickThroughEnabled())
                {
                    window.SetClickThroughOpacity(false, null, null);
                    counter++;
                }
            }
            AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Click Through mode disabled for X windows"), counter));
        }

        /// <summary>
        /// Shrinks only top-level items, meaning those without a parent, that are neither minimized
        /// nor already shrunk, and reports the count.
        /// </summary>
        public static void EnableShrinkAll()
        {
            int counter = 0;
            foreach (var window in Windows.GetItems())
            {
                if (window.ParentWindow() == null && !window.IsMinimized() && !window.IsShrunk())
                {
                    window.ShrinkWindow2(null, null, true, false);
                    counter++;
                }
            }
            AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Enabled Shrink for X windows"), counter));
        }

        public static void ToggleActiveBriroTix()
        {
            GetActiveWindowItem(false)?.ToggleOnTop();
        }

        /// <summary>
        /// Activation is refreshed and checked before toggling; an inactive state shows the dialog
        /// instead.
        /// </summary>
        public static void ToggleActiveWindowAnchor()
        {
            AppCore.ShellApplication.GetActivationManager().RefreshActivation();
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }
            GetActiveWindowItem(false)?.ToggleAnchor();
        }

        /// <summary>
        /// Picks the first item that contains the cursor and is click-through or lacks elevated
        /// access. The edges count as inside: with X 100 and Width 200, cursor X from 100 to 300
        /// matches. When no item matches, the active item is used.
        /// </summary>
        public static void ApplyToActiveWindow()
        {
            WindowManagement.ManagedWindow target = null;
            foreach (var window in Windows.GetItems())
            {
                if (window.IsClickThroughEnabled() || !window.HasElevatedAccess())
                {
                    if (CursorTracker.GetPoint().X >= window.X && CursorTracker.GetPoint().X <= window.X + window.Width()
                        && CursorTracker.GetPoint().Y >= window.Top() && CursorTracker.GetPoint().Y <= window.Top() + window.Height())
                    {
                        target = window;
                        break;
                    }
                }
            }
            if (target == null)
            {
                target = GetActiveWindowItem(false);
            }
            target?.ToggleClickThrough();
        }

        public static void ToggleActiveWindowOpacity()
        {
            GetActiveWindowItem(false)?.ToggleGlassMode();
        }

        public static void ToggleActiveWindowShrink()
        {
            GetActiveWindowItem(false)?.ToggleOpacity();
        }

        /// <summary>
        /// Uses logical retrieval, so the item under the cursor is used even without a parent.
        /// Scrolling up adds ScrollSensitivity to the opacity and scrolling down subtracts it.
        /// Returns false when no item was found.
        /// </summary>
        public static bool ScrollActiveWindow(BriroTix.DataUnits.MouseHotKey eventManager, bool scrollUp)
        {
            var window = GetActiveWindowItem(true);
            if (window == null)
            {
                return false;
            }

            window.AdjustOpacity(scrollUp ? eventManager.ScrollSensitivity : -eventManager.ScrollSensitivity);
            return true;
        }

        public static void ToggleActiveWindowLock()
        {
            GetActiveWindowItem(false)?.ToggleDarkMode();
        }

        /// <summary>
        /// Shrink boxes redirect to their parent window, so the parent's shrink state is toggled.
        /// </summary>
        public static void DockActiveWindow()
        {
            var window = GetActiveWindowItem(false);
            if (window == null)
            {
                return;
            }
            if (window.ParentWindow() != null)
            {
                window = window.ParentWindow();
            }

            window.ToggleShrink();
        }

        /// <summary>
        /// Like DockActiveWindow, a child is redirected to its parent before the minimize call.
        /// </summary>
        public static void ShrinkActiveWindow()
        {
            var window = GetActiveWindowItem(false);
            if (window == null)
            {
                return;
            }
            if (window.ParentWindow() != null)
            {
                window = window.ParentWindow();
            }
            window.ShrinkMinimizeToTaskbar(true);
        }

        public static void ToggleForegroundTop()
        {
            GetForegroundWindowItem()?.ToggleShrinkMouseInteract();
        }

        public static void ToggleForegroundLock()
        {
            GetForegroundWindowItem()?.ToggleShrinkCropEditor();
        }

        /// <summary>
        /// Sends a command with an integer parameter to the IPC peer. When KcPa() is false and
        /// there is no IPC server, AddOnPiP is first sent for the given windows. Any exception is
        /// logged, shown to the user and turned into a result with a message and a null value.
        /// </summary>
        private static Results.MethodResult<IpcMessages.IpcMessage> ExecuteOnElevatedProcess(IEnumerable<WindowManagement.ManagedWindow> windows, IpcMessages.CommandType message, string traceMessage,
            int intParamValue = 0, bool waitOnBusyPipe = true)
        {
            try
            {
                Logger.Info($"Elevating windows request command {message}");

                var msg = new IpcMessages.CommandMessage()
                {
                    CommandId = (int)message,
                    Parameter = intParamValue,
                };
                if (!AppCore.ShellApplication.GetAppManager().IsAdministrator() && !AppCore.ShellApplication.HasIpcServer())
                {
                    HandleAllPiPEvents(windows);
                    return new Results.MethodResult<IpcMessages.IpcMessage>(AppCore.ShellApplication.GetIpcServer().SendCommand(msg, waitOnBusyPipe));
                }
                else
                {
                    return new Results.MethodResult<IpcMessages.IpcMessage>(AppCore.ShellApplication.GetIpcServer().SendCommand(msg, waitOnBusyPipe));
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorAndNotify("Failed to elevate privilege to " + traceMessage + ". Error: " + ex, false);
                var sd = "Failed to elevate privilege to " + traceMessage + ". Error: " + ex.Message;
                AppCore.ShellApplication.GetNotifier().ShowError(sd);
                return new Results.MethodResult<IpcMessages.IpcMessage>(sd, (IpcMessages.IpcMessage)null);
            }
        }

        /// <summary>
        /// Only shrunk items are minimized, and excludedWindow is matched by handle. The
        /// notification reports either nothing to minimize or the count.
        /// </summary>
        public static void MinimizeOtherWindows(WindowManagement.ManagedWindow excludedWindow = null)
        {
            int actions = 0;
            foreach (var window in Windows.GetItems())
            {
                if (!window.IsShrunk())
                {
                    continue;
                }
                if (excludedWindow != null)
                {
                    if (excludedWindow.Handle() == window.Handle())
                    {
                        continue;
                    }
                }

                window.MinimizeWindow(true);

                actions++;
            }
            if (actions == 0)
            {
                AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("Nothing to minimize"));
            }
            else
            {
                AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Success, "",
                    $"{Tx.T("Minimized")} {actions} {Tx.T("windows")}");
            }
        }

        /// <summary>
        /// Un-tops top-level set-top items with topmost enabled. Items without elevated access go
        /// to the peer in one batch when an IPC server exists. The peer's Status is added only when
        /// HasErrorAnyKind is false. Only a process without an IPC client shows a notification.
        /// </summary>
        public static int UntopAllWindows()
        {
            Logger.Info("Untop all windows event");
            int counter = 0;
            var windows = Windows.GetItems();
            Action action = () =>
            {
                var elevatedWindowsList = new List<WindowManagement.ManagedWindow>();
                foreach (var w in windows)
                {
                    if (AppCore.ShellApplication.HasIpcServer() && !w.HasElevatedAccess())
                    {
                        elevatedWindowsList.Add(w);
                        continue;
                    }

                    if (w.ParentWindow() == null && w.IsSetTop() && w.IsTopmostEnabled())
                    {
                        w.SetOnTop(false, true, true);
                        counter++;
                    }
                }

                if (elevatedWindowsList.Count > 0)
                {
                    var actionResult = ExecuteOnElevatedProcess(elevatedWindowsList, IpcMessages.CommandType.SetTopFalse, "un-top all windows");
                    if (!actionResult.HasErrorAnyKind)
                    {
                        counter += actionResult.Value.Status;
                    }
                }

                if (!AppCore.ShellApplication.HasIpcClient())
                {
                    if (counter > 0)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Successfully disabled SET-TOP mode for X windows"), counter));
                    }
                    else
                    {
                        AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("Nothing to change_ no window was set on top before"));
                    }
                }
            };

            // The returned count is the local variable captured by the action, so it holds the
            // total only once the action has run.
            ActionQueue.QueueManager.EnsureRunInUiThread(action, "WRHW0", true, DispatcherPriority.ApplicationIdle);

            return counter;
        }

        /// <summary>
        /// Unshrinks local shrunk items directly, without queuing. In a process with an IPC server,
        /// items without elevated access are skipped and the peer is asked to unshrink its own,
        /// waiting for its Status.
        /// </summary>
        public static int UnshrinkAllWindows()
        {
            Logger.Info("Unshrink all windows event");

            int counter = 0;

            foreach (var window in Windows.GetItems())
            {
                if (AppCore.ShellApplication.HasIpcServer() && !window.HasElevatedAccess())
                {
                    continue;
                }

                if (!window.IsShrunk())
                {
                    continue;
                }

                window.UnshrinkWindow(null, true, true);

                counter++;
            }

            if (AppCore.ShellApplication.HasIpcServer())
            {
                var item = AppCore.ShellApplication.GetIpcServer().SendCommand(new IpcMessages.CommandMessage((int)IpcMessages.CommandType.AdminUnshrinkAllShrunkWindows), true);
                if (item != null)
                {
                    counter += item.Status;
                }
            }

            if (!AppCore.ShellApplication.HasIpcClient())
            {
                if (counter > 0)
                {
                    AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Successfully disabled Shrink mode for X windows"), counter));
                }
                else
                {
                    AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("Nothing to change_ no window was shrank before"));
                }
            }

            return counter;
        }

        /// <summary>
        /// Minimizes top-level items that are neither shrunk nor minimized. Items without elevated
        /// access go to the peer when an IPC server exists, and its Status is added to the count.
        /// </summary>
        public static int MinimizeAllWindows()
        {
            Logger.Info("Minimize all windows event");
            int counter = 0;
            var windows = Windows.GetItems();
            var elevatedWindowsList = new List<WindowManagement.ManagedWindow>();
            foreach (var window in windows)
            {
                if (AppCore.ShellApplication.HasIpcServer() && !window.HasElevatedAccess())
                {
                    elevatedWindowsList.Add(window);
                    continue;
                }

                if (window.IsShrunk() || window.ParentWindow() != null || window.IsMinimized())
                {
                    continue;
                }
                window.MinimizeWindow(true);
                counter++;
            }
            if (elevatedWindowsList.Count > 0)
            {
                var actionResult = ExecuteOnElevatedProcess(elevatedWindowsList, IpcMessages.CommandType.MinmiziseWindow, "minimize all elevated windows");
                if (!actionResult.HasErrorAnyKind)
                {
                    counter += actionResult.Value.Status;
                }
            }
            if (!AppCore.ShellApplication.HasIpcClient())
            {
                if (counter > 0)
                {
                    AppCore.ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("windows minimized"), counter));
                }
                else
                {
                    AppCore.ShellApplication.GetNotifier().ShowInformation(Tx.T("Nothing to change_ all windows are already minimized"));
                }
            }
            return counter;
        }
        /// <summary>
        /// Minimizes only shrunk items, delegating items without elevated access to the peer as a
        /// batch, and notifies with the combined count.
        /// </summary>
        public static int MinimizeAllShrunkWindows()
        {
            Logger.Info("Minimize all shrunk windows event");
            int counter = 0;
            var windows = Windows.GetItems();
            Action action = () =>
            {
                var elevatedWindowsList = new List<WindowManagement.ManagedWindow>();
                foreach (var window in windows)
                {
                    if (AppCore.ShellApplication.HasIpcServer() && !window.HasElevatedAccess())
                    {
                        elevatedWindowsList.Add(window);
                        continue;
                    }

                    if (!window.IsShrunk())
                    {
                        continue;
                    }
                    window.MinimizeWindow(true);
                    counter++;
                }

                if (elevatedWindowsList.Count > 0)
                {
                    var actionResult = ExecuteOnElevatedProcess(elevatedWindowsList, IpcMessages.CommandType.AdminMinimizeShrunkWindows, "minimize shrank windows");
                    if (!actionResult.HasErrorAnyKind)
                    {
                        counter += actionResult.Value.Status;
                    }
                }

                if (!AppCore.ShellApplication.HasIpcClient())
                {
                    if (counter > 0)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Success,
                            String.Format(Tx.T("windows minimized"), counter),
                            Tx.T("Minimized only windows that had shrink mode enabled"));
                    }
                    else
                    {
                        AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Information,
                            Tx.T("Nothing was changed"),
                            Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
                    }
                }
            };
            ActionQueue.QueueManager.EnsureRunInUiThread(action, "LH799", true, DispatcherPriority.ApplicationIdle);
            return counter;
        }

        /// <summary>
        /// A process with an IPC client skips the activation check. Elsewhere, an inactive state
        /// shows a dialog and returns 0. Shrunk items with a session are minimized through Minimize(),
        /// and the rest are delegated to the peer.
        /// </summary>
        public static int MinimizePipWindows()
        {
            int counter = 0;

            AppCore.ShellApplication.GetActivationManager().RefreshActivation();

            if (!AppCore.ShellApplication.HasIpcClient() && !AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return 0;
            }

            Logger.Info("Minimize all PiP windows to taskbar (keep PiP views) event");

            var windows = Windows.GetItems();
            Action action = () =>
            {
                var elevatedWindowsList = new List<WindowManagement.ManagedWindow>();
                foreach (var window in windows)
                {
                    if (AppCore.ShellApplication.HasIpcServer() && !window.HasElevatedAccess())
                    {
                        elevatedWindowsList.Add(window);
                        continue;
                    }

                    if (!window.IsShrunk())
                    {
                        continue;
                    }
                    if (window.ShrinkSession() == null)
                    {
                        continue;
                    }
                    window.ShrinkSession().Minimize();
                    counter++;
                }

                if (elevatedWindowsList.Count > 0)
                {
                    var actionResult = ExecuteOnElevatedProcess(elevatedWindowsList, IpcMessages.CommandType.AdminWindowPiPMinimize_TaskBar_ExludeFromCapture, "minimize PiP windows to taskbar (keep PiPs)");
                    if (!actionResult.HasErrorAnyKind)
                    {
                        counter += actionResult.Value.Status;
                    }
                }

                if (!AppCore.ShellApplication.HasIpcClient())
                {
                    if (counter > 0)
                    {
                        AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Success,
                            String.Format(Tx.T("windows minimized"), counter),
                            Tx.T("Minimized PiP windows to taskbar while keeping PiP views"));
                    }
                    else
                    {
                        AppCore.ShellApplication.GetNotifier().ShowNotification(Notifications.Wpf.NotificationType.Information,
                            Tx.T("Nothing was changed"),
                            Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
                    }
                }
            };

            ActionQueue.QueueManager.EnsureRunInUiThread(action, "KP3M2", true, DispatcherPriority.ApplicationIdle);

            return counter;
        }
        /// <summary>
        /// When ycPq() is true, anchors are re-enabled with tips if settings ask for it. When it is
        /// false, any remaining anchor state is torn down. Every item then applies the settings
        /// change on the queue, and the toolbar is dismissed.
        /// </summary>
        public static void ReleaseAllState()
        {
            if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                if (BriroTix.Settings.Instance.Features.Anchor.Enabled)
                {
                    EnableAnchors(true);
                }
            }
            else if (HasAnchoredWindows() || IsAnchorEnabled() || IsSuspended())
            {
                DisableAnchors();
            }
            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                foreach (var window in Windows.GetList())
                {
                    window.ApplySettingsChange();
                }
            }, "CAWFZ", false);

            BriroTix.ToolBar.ToolBarHoverController.DismissToolBar();
        }
        /// <summary>
        /// Applies SetMouseInteract to every item, then sends the peer
        /// SetCurrentSettingsCacheForWindows with qcBu 1 when forceSave is set and 0 otherwise.
        /// </summary>
        public static void SetCompactMode(bool forceSave = false)
        {
            foreach (var window in Windows.GetItems())
            {
                window.SetMouseInteract(forceSave);
            }
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage()
            {
                CommandId = (int)IpcMessages.CommandType.SetCurrentSettingsCacheForWindows,
                Parameter = forceSave ? 1 : 0,
            });
        }
    }
}
