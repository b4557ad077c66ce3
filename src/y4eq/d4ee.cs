using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Notifications.Wpf;
using Unclassified.TxLib;
using WindowItem = tuC.Bu8;
using AutoMoveAlgorithmType = BriroTix.Settings.plA.Qlz.AutoMoveAlgorithmType;
using ExclusionModeType = BriroTix.Settings.BTh.ExclusionModeType;
using WindowSettingsType = BriroTix.Settings.WindowSettingsType;

namespace y4eq
{
    /// <summary>
    /// Main app instance and methods
    /// </summary>
    public static class d4ee
    {
        /// <summary>
        /// The server (J49 side) and the client (x4s side) use this same pipe name, so changing it
        /// on one side alone breaks the toolbar link.
        /// </summary>
        private const string ToolbarPipeName = "WINTOP_ADMINHELPER_TB";
        /// <summary>
        /// Shrink windows are recognised by this exact title during enumeration, and they bypass
        /// the normal filters.
        /// </summary>
        private const string ShrinkWindowName = "BRIROTIX_SHRINK_GUI";
        private const int GWL_STYLE = -16;
        private const uint GW_HWNDNEXT = 2;
        private const uint WS_BORDER = 0x00800000;
        private const uint WS_CAPTION = 0x00C00000;
        private const uint WS_THICKFRAME = 0x00040000;
        private const uint WS_SYSMENU = 0x00080000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;
        private const uint WS_POPUP = 0x80000000;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const uint WS_EX_TRANSPARENT = 0x20;

        /// <summary>
        /// Created in P4el before UpdateMouseTracking and R4ei read it, so nothing may touch it
        /// before P4el has run.
        /// </summary>
        public static kvB.uvv O4lA;

        /// <summary>
        /// Windows grouped by a text key, used to decide which anchors show only their icon
        /// </summary>
        public static Dictionary<string, ICollection<WindowItem>> J4lR = new Dictionary<string, ICollection<WindowItem>>();
        /// <summary>
        /// Anchors by handle, used to detect anchor drag events
        /// </summary>
        public static Dictionary<nint, Nmy.Mmi> X4ln = new Dictionary<nint, Nmy.Mmi>();
        /// <summary>
        /// List of windows
        /// </summary>
        private static readonly BriroTix.DataUnits.Windows allWindows = new BriroTix.DataUnits.Windows();
        /// <summary>
        /// A dictionary containing the list of visible windows. Key: windows handle
        /// </summary>
        private static Dictionary<nint, WindowItem> windowsByHandle = new Dictionary<nint, WindowItem>();
        private static readonly g4x0.F4xx.g4xG windowsPolling = new g4x0.F4xx.g4xG();
        /// <summary>
        /// Keyed by a text key. K4eB pushes the global opacity level to every entry.
        /// </summary>
        private static readonly Dictionary<string, WindowItem.F4Xn> opacityControls = new Dictionary<string, WindowItem.F4Xn>();
        private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("3BXOQ");
        private static bool anchorsMoveDisabled;
        private static bool mouseTrackingEnabled;
        /// <summary>
        /// Tracks if we're in game mode
        /// </summary>
        private static bool gameModeActive;
        /// <summary>
        /// Auto-move anchors controller (any mode)
        /// </summary>
        private static u4ZW.q4ZN autoMoveController;

        /// <summary>
        /// Custom DPI awareness mode for child processes
        /// </summary>
        private static bool dpiV2Mode;

        /// <summary>
        /// Admin internal UI windows by the window they belong to
        /// </summary>
        private static Dictionary<nint, nint> adminUiWindows = new Dictionary<nint, nint>();

        /// <summary>
        /// Windows that were enumerated, but don't meet the required criteria.
        /// These windows are re-checked later so they can be listed again -- key is hwnd
        /// </summary>
        private static readonly Dictionary<nint, WindowItem> unlistedWindows = new Dictionary<nint, WindowItem>();

        /// <summary>
        /// Admin Helper Toolbar pipe client
        /// </summary>
        private static M4DF.B4DJ<c4Ei.A4EI> toolbarPipeClient;
        /// <summary>
        /// Admin Helper Toolbar pipe server
        /// </summary>
        private static q4DS.Y4DW<c4Ei.A4EI> toolbarPipeServer;

        /// <summary>
        /// The stopwatch used to time every 2500ms and refresh title bar related data of windows
        /// </summary>
        private static Stopwatch titleStopwatch;
        /// <summary>
        /// The handle to the invisible window used to trigger taskbar thumbnail updates
        /// </summary>
        private static nint thumbnailHwnd = IntPtr.Zero;
        /// <summary>
        /// Is toolbar enabled
        /// </summary>
        private static bool toolbarEnabled;
        /// <summary>
        /// If registering the window class of the thumbnail window failed
        /// </summary>
        private static bool thumbnailClassFailed;
        /// <summary>
        /// Holds the window procedure delegate for as long as the hidden thumbnail window can
        /// exist. Native code only keeps the function pointer taken from it, so the delegate must
        /// not be left for the garbage collector.
        /// </summary>
        private static B4WF.a4WH.N47X thumbnailWndProc;
        /// <summary>
        /// Handles of windows with active anchors
        /// </summary>
        private static readonly HashSet<nint> anchorHandles = new HashSet<nint>();
        /// <summary>
        /// Delegate to run when a window is added to list
        /// </summary>
        private static Action<WindowItem> onWindowAdded;
        /// <summary>
        /// Stopwatch to keep track of timings for privilege state refresh
        /// </summary>
        private static Stopwatch privilegeStopwatch;
        /// <summary>
        /// Stopwatch to keep track of timings for windows enumeration
        /// </summary>
        private static Stopwatch enumerationStopwatch;
        /// <summary>
        /// Gets chosen auto-move anchors algorithm
        /// </summary>
        private static AutoMoveAlgorithmType? autoMoveAlgorithm = null;
        /// <summary>
        /// Gets default minimum height for unknown windows
        /// </summary>
        private static double? minimumWindowHeight = null;
        /// <summary>
        /// Gets the caption bar height
        /// </summary>
        private static int? captionBarHeight = null;
        /// <summary>
        /// Stopwatch for the periodic game mode check
        /// </summary>
        private static Stopwatch gameModeStopwatch = new Stopwatch();
        public static BriroTix.DataUnits.Windows Windows
        {
            get
            {
                return allWindows;
            }
        }
        public static Dictionary<nint, WindowItem> D4qL()
        {
            return windowsByHandle;
        }
        /// <summary>
        /// Replaces the whole dictionary reference. Callers holding the one returned earlier by
        /// D4qL keep the old instance.
        /// </summary>
        public static void V4qJ(Dictionary<nint, WindowItem> a)
        {
            windowsByHandle = a;
        }
        public static g4x0.F4xx.g4xG c4qF()
        {
            return windowsPolling;
        }
        public static bool E4qf()
        {
            return anchorsMoveDisabled;
        }
        public static void D4qI(bool a)
        {
            anchorsMoveDisabled = a;
        }
        /// <summary>
        /// Is auto-move anchors "mouse tracking" thread enabled (any mode)
        /// </summary>
        /// <returns></returns>
        public static bool v4qy()
        {
            return mouseTrackingEnabled;
        }
        public static void i4qd(bool a)
        {
            mouseTrackingEnabled = a;
        }
        /// <summary>
        /// Is auto-move anchors active
        /// </summary>
        /// <returns></returns>
        public static bool v4qC()
        {
            // Auto-move counts as active only when mouse tracking is enabled and at least one
            // window has registered an anchor handle. Turning tracking on while no anchor exists
            // still reports false.
            return v4qy() && anchorHandles.Any();
        }
        public static bool m4qB()
        {
            return gameModeActive;
        }
        private static void SetGameModeActive(bool a)
        {
            gameModeActive = a;
        }
        /// <summary>
        /// Tries to get auto-move anchors controller
        /// </summary>
        public static u4ZW.q4ZN y4qQ()
        {
            return autoMoveController;
        }
        private static void SetAutoMoveController(u4ZW.q4ZN a)
        {
            autoMoveController = a;
        }
        public static bool O4qh()
        {
            return dpiV2Mode;
        }
        private static void SetDpiV2Mode(bool a)
        {
            dpiV2Mode = a;
        }
        public static AutoMoveAlgorithmType U4qz()
        {
            return GetDefaultAutoMoveAlgorithm();
        }
        public static Dictionary<string, WindowItem.F4Xn> n4l4()
        {
            return opacityControls;
        }
        /// <summary>
        /// Gets minimum height for unknown windows
        /// </summary>
        public static double L4le()
        {
            return GetMinimumWindowHeight();
        }
        /// <summary>
        /// Gets the caption bar height in pixels
        /// </summary>
        public static double s4ll()
        {
            return GetCaptionBarHeight();
        }
        public static M4DF.B4DJ<c4Ei.A4EI> R4lY()
        {
            return toolbarPipeClient;
        }
        private static void SetToolbarPipeClient(M4DF.B4DJ<c4Ei.A4EI> a)
        {
            toolbarPipeClient = a;
        }
        public static q4DS.Y4DW<c4Ei.A4EI> j4lO()
        {
            return toolbarPipeServer;
        }
        private static void SetToolbarPipeServer(q4DS.Y4DW<c4Ei.A4EI> a)
        {
            toolbarPipeServer = a;
        }
        /// <summary>
        /// Order matters here. O4lA must exist before UpdateMouseTracking, and the stopwatches are
        /// started last, so the first c4ew call waits a full interval before re-enumerating.
        /// </summary>
        public static void P4el()
        {
            Log.Info("Init()");

            //
            // Initialize static structures
            //
            U8r.R8B.z8u();
            O4lA = new kvB.uvv();

            // Window title processing stopwatch
            titleStopwatch = Stopwatch.StartNew();

            // Initialize whether we should run in DPI V2 mode
            SetDpiV2Mode(b4N0.c4Nx.l4NE());

            // If we're not running in elevated context, we need to manually get all windows
            if (!S3.YA.x4s())
            {
                BriroTix.DataUnits.Windows windowList = Windows;
                B4eo(ref windowList, out _, out _, true, true, false, onWindowAdded);
                Windows.l4Ea();
            }

            toolbarEnabled = BriroTix.Settings.mqb().ToolBar.Enabled;
            // At start-up only the x4s side connects as a client. The server side is started
            // separately through P4eR.
            if (toolbarEnabled && S3.YA.x4s())
            {
                ConnectToolbarPipe();
            }

            // Anchor tracking is switched on from settings only on the non-x4s side, when h49K
            // holds and tracking is not already on.
            if (S3.YA.v4G().h49K() && !S3.YA.x4s() && !v4qy())
            {
                i4qd(BriroTix.Settings.mqb().Features.Anchor.Enabled);
                if (v4qy())
                {
                    uNq.LNe.kNY();
                }
            }
            // Recomputed unconditionally so the tracking state in O4lA matches the flags set
            // above.
            UpdateMouseTracking();

            privilegeStopwatch = Stopwatch.StartNew();
            enumerationStopwatch = Stopwatch.StartNew();

            // Game mode monitoring
            if (BriroTix.Settings.mqb().Exclusions.DisableOnGameMode)
            {
                e4e5();
            }
        }
        /// <summary>
        /// Computed once and cached for the life of the process. A later DPI change is not
        /// reflected until restart.
        /// </summary>
        private static double GetMinimumWindowHeight()
        {
            if (!minimumWindowHeight.HasValue)
            {
                minimumWindowHeight = B4WF.a4WH.S4Sd(30, (uint)n4W3.W4WA.DpiX) * 1.26;
            }
            return minimumWindowHeight.Value;
        }
        /// <summary>
        /// Cached on first use like the minimum height, but this one is scaled with Dpi rather than
        /// DpiX.
        /// </summary>
        private static int GetCaptionBarHeight()
        {
            if (!captionBarHeight.HasValue)
            {
                captionBarHeight = B4WF.a4WH.S4Sd(4, (uint)n4W3.W4WA.Dpi);
            }
            return captionBarHeight.Value;
        }

        /// <summary>
        /// Start admin helper pipe server
        /// </summary>
        private static void StartToolbarPipeServer()
        {
            // Idempotent: a second call keeps the running server instead of opening another one on
            // the same pipe name.
            if (j4lO() != null)
            {
                return;
            }

            SetToolbarPipeServer(new q4DS.Y4DW<c4Ei.A4EI>(
                ToolbarPipeName,
                OnToolbarCommand,
                null));
            j4lO().p4D5();
            j4lO().s4D7();
        }

        /// <summary>
        /// Connect to admin helper toolbar pipe
        /// </summary>
        private static void ConnectToolbarPipe()
        {
            // Idempotent. The client is created and connected only once, until
            // DisconnectToolbarPipe clears it.
            if (R4lY() != null)
            {
                return;
            }

            SetToolbarPipeClient(new M4DF.B4DJ<c4Ei.A4EI>(ToolbarPipeName, null));
            R4lY().R4Dm();
        }

        /// <summary>
        /// Terminate admin helper pipe server
        /// </summary>
        private static void StopToolbarPipeServer()
        {
            if (j4lO() == null)
            {
                return;
            }

            // The reference is cleared after stopping, so a later StartToolbarPipeServer call can
            // create a fresh server.
            j4lO().y4Dp();
            SetToolbarPipeServer(null);
        }

        /// <summary>
        /// Terminate admin helper toolbar pipe
        /// </summary>
        private static void DisconnectToolbarPipe()
        {
            if (R4lY() == null)
            {
                return;
            }

            R4lY().W4Df();
            SetToolbarPipeClient(null);
        }

        /// <summary>
        /// Event for admin helper pipe server
        /// </summary>
        private static void OnToolbarCommand(c4Ei.A4EI a)
        {
            // A toolbar-view request carries no window settings. It only opens the view, deferred
            // to idle priority on the UI dispatcher, and returns.
            if (a.V4Ey)
            {
                OBS.cBa.xBP(() => S3.YA.J4W().lF(uaT.gal.ToolBarView), @"OH3UK", false, DispatcherPriority.ApplicationIdle);
                return;
            }

            // Commands for handles not in the list are logged and dropped without any user
            // notification.
            WindowItem windowItem = Windows.q4Ep(a.h4Ed);
            if (windowItem == null)
            {
                Log.r43X("PipeEvent_OnToolbarCommand: No window returned", false);
                return;
            }

            if (a.W4E8)
            {
                // Delete configuration
                BriroTix.Settings.mqb().jqW(windowItem.Hwe());
                S3.YA.K45().jWD(string.Format(Tx.T("Configuration deleted for window X"), windowItem.Euu()), @"BriroTix");
            }
            else
            {
                // Save configuration
                WindowSettingsType ws = BriroTix.Settings.mqb().Tq3(windowItem.Hwe());
                // A window with no stored entry gets a new one, registered before its fields are
                // filled in below.
                if (ws == null)
                {
                    // This window wasn't included in the settings list previously
                    ws = new WindowSettingsType(windowItem.Hwe());
                    BriroTix.Settings.mqb().WqN(ws);
                }

                // Features.SetTop
                ws.FeaturesSettings.SetTop.Enable = a.R4EC;

                // Features.DarkMode
                ws.FeaturesSettings.DarkMode.Enable = a.Q4Ev;
                ws.FeaturesSettings.DarkMode.AutoDisable = a.u4EB;
                ws.FeaturesSettings.DarkMode.FilterImagesV2 = a.H4Er;
                ws.FeaturesSettings.DarkMode.FixColors = a.E4Eu;

                // Features.GlassMode
                ws.FeaturesSettings.GlassMode.Enable = a.c4EQ;
                ws.FeaturesSettings.GlassMode.BackgroundLevel = a.l4EV;
                ws.FeaturesSettings.GlassMode.BlurLevel = a.H4Ew;
                ws.FeaturesSettings.GlassMode.BrightnessLevel = a.R4Eh;
                ws.FeaturesSettings.GlassMode.DarkBackground = a.n4Ej;
                ws.FeaturesSettings.GlassMode.ImagesLevel = a.v4Ek;
                ws.FeaturesSettings.GlassMode.TextsLevel = a.a4Ez;
                ws.FeaturesSettings.GlassMode.FilterImages = a.b4sX;

                // Features.ShrinkMode
                ws.FeaturesSettings.ShrinkMode.KeepResizeRatio = a.E4sK;
                ws.FeaturesSettings.ShrinkMode.EnableLivePreview = a.K4se;

                // Features.Opacity
                ws.FeaturesSettings.Opacity.Enable = a.E4sq;
                ws.FeaturesSettings.Opacity.OpacityLevel = a.j4sl;
                ws.FeaturesSettings.Opacity.EnableClickThrough = a.K4sT;
                ws.FeaturesSettings.Opacity.DisableWhenMouseAbove = a.k4sY;

                S3.YA.K45().jWD(string.Format(Tx.T("Configuration saved for window X"), windowItem.Euu()), @"BriroTix");
            }
        }

        /// <summary>
        /// Starts the toolbar pipe server if the toolbar is enabled
        /// </summary>
        public static void P4eR()
        {
            // Does nothing when the toolbar is off. g4em starts the server later if the toolbar is
            // enabled at run time.
            if (toolbarEnabled)
            {
                StartToolbarPipeServer();
            }
        }

        /// <summary>
        /// Sets the callback first, so that windows enumerated from now on are reported
        /// individually. It then reports every window already listed, skipping those where BVh
        /// holds.
        /// </summary>
        public static void f4en()
        {
            onWindowAdded = OnWindowEnumerated;

            NotifyWindowsAdded(Windows.P4E7()
                .Where(windowItem => !windowItem.BVh()));
        }

        private static void NotifyWindowsAdded(IEnumerable<WindowItem> a)
        {
            foreach (WindowItem windowItem in a)
            {
                // A4sU 0 announces a window. M4sJ carries 1 when the window is shrunk and 0
                // otherwise.
                S3.YA.n4m().I4Di(new d4sM.N4s6
                {
                    A4sU = 0,
                    K4sL = windowItem.XVV(),
                    M4sJ = windowItem.mhF() ? 1 : 0
                }, false);
            }
        }

        /// <summary>
        /// Enumeration callbacks
        /// </summary>
        private static void OnWindowEnumerated(WindowItem a)
        {
            // A new window was enumerated, tell the admin runtime (if any)
            S3.YA.n4m().I4Di(new d4sM.N4s6
            {
                K4sL = a.XVV(),
                A4sU = 0
            }, false);
        }
        /// <summary>
        /// A4sU 1 is the counterpart of the A4sU 0 announcement in OnWindowEnumerated.
        /// </summary>
        private static void NotifyWindowDestroyed(WindowItem a)
        {
            S3.YA.n4m().I4Di(new d4sM.N4s6
            {
                K4sL = a.XVV(),
                A4sU = 1
            }, false);
        }

        /// <summary>
        /// Determines auto-move anchors "mouse tracking" status
        /// </summary>
        private static void UpdateMouseTracking()
        {
            // Must be re-run after any change to the move-disabled flag, the tracking flag or the
            // anchor handle set. The pushed value is not recomputed anywhere else.
            O4lA.Uvz(S3.YA.i4P().P499() && !E4qf() && v4qC());
        }

        /// <summary>
        /// Gets chosen auto-move anchors algorithm
        /// </summary>
        private static AutoMoveAlgorithmType GetDefaultAutoMoveAlgorithm()
        {
            // Chosen once and cached. The result of Y4TQ.S4YZ() at first use decides between
            // CaptureBased and IUIABased for the rest of the run.
            if (!autoMoveAlgorithm.HasValue)
            {
                // Default algorithm
                if (b4TV.Y4TQ.S4YZ())
                {
                    autoMoveAlgorithm = AutoMoveAlgorithmType.CaptureBased;
                }
                else
                {
                    autoMoveAlgorithm = AutoMoveAlgorithmType.IUIABased;
                }
            }

            return autoMoveAlgorithm.Value;
        }

        /// <summary>
        /// Tries to get the correct auto-move controller, controlled by settings
        /// </summary>
        public static void h4eS()
        {
            // No controller is created on the x4s side. An existing controller is kept as is, so
            // Y4qK disposes and clears it before calling this to switch algorithms.
            if (S3.YA.x4s())
            {
                return;
            }

            if (y4qQ() != null)
            {
                return;
            }

            AutoMoveAlgorithmType algorithm = BriroTix.Settings.mqb().Features.Anchor.AutoMoveAlgorithm;
            // Auto resolves through U4qz, whose choice is cached after first use.
            if (algorithm == AutoMoveAlgorithmType.Auto)
            {
                algorithm = U4qz();
            }

            switch (algorithm)
            {
                case AutoMoveAlgorithmType.IUIABased:
                {
                    SetAutoMoveController(new W4T3.g4TA());
                    break;
                }

                // Any value other than IUIABased, including ones added to the enum later, falls
                // back to the capture-based controller.
                case AutoMoveAlgorithmType.CaptureBased:
                default:
                {
                    SetAutoMoveController(new b4TV.Y4TQ());
                    break;
                }
            }
        }

        /// <summary>
        /// Process game mode check when it is enabled from settings
        /// </summary>
        public static void e4e5()
        {
            Log.Info("OnGameModeCheckEnabled()");

            // Restarts the 5-second game mode timer that c4ew polls. The immediate DetectGameMode
            // call avoids waiting for the first tick.
            gameModeStopwatch = Stopwatch.StartNew();

            // Re-assess game mode
            DetectGameMode();

            // Tell the admin runtime that game mode detection is on
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(39));
        }

        /// <summary>
        /// Process game mode check when it is disabled from settings
        /// </summary>
        public static void l4ep()
        {
            Log.Info("OnGameModeCheckDisabled()");

            // Stop game mode check
            gameModeStopwatch.Stop();

            // Reset game mode variable
            SetGameModeActive(false);
            // Show toolbar (if any)
            S3.YA.jP();
            // Process auto-move anchors
            S3.YA.cd(true);

            // Tell the admin runtime that game mode detection is off
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(40));
        }

        /// <summary>
        /// Stop monitoring all windows
        /// </summary>
        public static void F4e7()
        {
            // Runs through the dispatcher helper. Every item is torn down with full disposal
            // before the list is cleared.
            OBS.cBa.kB0(() =>
            {
                foreach (WindowItem windowItem in Windows.y4Ex())
                {
                    windowItem.tQE(true, false);
                    ReleaseWindow(windowItem, true);
                }
                Windows.M4ES();
            }, @"FO9KD", true);
        }

        /// <summary>
        /// Only windows that are not shrunk, or whose shrink window reports u9G false, are checked.
        /// A shrunk window with no kjs gives null, and null == false is false, so it returns false.
        /// </summary>
        public static bool R4eP(WindowItem a)
        {
            if (!a.mhF() || a.kjs()?.u9G() == false)
            {
                return g4ex(a.XVV());
            }
            return false;
        }
        public static bool g4ex(nint a)
        {
            // All three must hold: g4a4 true, m47j false and the polling object's D4xD true.
            return B4WF.a4WH.g4a4(a) && !L47R.K47g.m47j(a) && c4qF().D4xD(a);
        }

        /// <summary>
        /// Manually enumerate windows
        /// </summary>
        /// <param name="a">Also unlist windows that no longer meet criteria</param>
        public static void E4e0(bool a = true)
        {
            // Unlisting runs before enumeration. Windows moved to unlistedWindows can then be
            // picked back up by r4e1 in the same pass if they meet the criteria again.
            if (a)
            {
                B4eG();
            }

            BriroTix.DataUnits.Windows windowList = Windows;
            B4eo(ref windowList, out bool changed, out bool reordered, true, true, false, onWindowAdded);

            // Did anything change after finding all windows
            if (changed | reordered)
            {
                Windows.l4Ea();
                ReorderWindows();
                a4qR();
            }
        }

        /// <summary>
        /// Removes windows that no longer exist from the Windows list or windows that no longer meet criteria
        /// </summary>
        public static void B4eG()
        {
            // Whether we need to tell the admin runtime or not
            bool notifyAdminRuntime = false;

            // Iterates a snapshot because Windows.Remove is called inside the loop.
            foreach (WindowItem windowItem in Windows.S4EG().ToList())
            {
                bool disposeAll;
                // When T476 holds, the item survives in unlistedWindows and is released without
                // full disposal. Otherwise it is fully disposed and also dropped from
                // unlistedWindows.
                if (L47R.K47g.T476(windowItem.XVV()))
                {
                    disposeAll = false;
                    // In game mode, g4ex is not consulted. Every listed window that is not shrunk
                    // is unlisted.
                    if (m4qB())
                    {
                        // In game mode only shrunk windows are kept
                        if (windowItem.mhF())
                        {
                            continue;
                        }
                    }
                    else if (windowItem.mhF() || g4ex(windowItem.XVV()))
                    {
                        // Keep the window that still meets the criteria
                        continue;
                    }

                    Log.Info($"Unlisting: {windowItem}");

                    // Move into "unlisted" collection (these will be checked again later)
                    if (!unlistedWindows.ContainsKey(windowItem.XVV()))
                    {
                        unlistedWindows.Add(windowItem.XVV(), windowItem);
                    }

                    if (S3.YA.J49() && !windowItem.BVh())
                    {
                        notifyAdminRuntime = true;
                    }
                }
                else
                {
                    disposeAll = true;

                    // Remove window from all element collections
                    Log.Info($"Removing: {windowItem}");

                    if (unlistedWindows.ContainsKey(windowItem.XVV()))
                    {
                        unlistedWindows.Remove(windowItem.XVV());
                    }

                    if (S3.YA.J49() && !windowItem.BVh())
                    {
                        notifyAdminRuntime = true;
                    }
                }

                windowItem.tQE(disposeAll, false);
                Windows.Remove(windowItem);
                ReleaseWindow(windowItem, disposeAll);
            }

            // Tell admin runtime, if any, that some windows were removed
            if (notifyAdminRuntime)
            {
                // One batched message with code 1 covers all removals in this pass, instead of one
                // message per window.
                S3.YA.n4m().I4Di(new d4sM.N4s6(1), false);
            }
        }

        /// <summary>
        /// Clears all windows from all data sets
        /// </summary>
        public static void W4eD()
        {
            foreach (WindowItem windowItem in Windows.y4Ex())
            {
                windowItem.tQE(true, true);
                ReleaseWindow(windowItem, true);
            }
            Windows.M4ES();
            unlistedWindows.Clear();
        }

        /// <summary>
        /// Enumerate all windows from current desktop
        /// </summary>
        public static void B4eo(ref BriroTix.DataUnits.Windows a, out bool b, out bool c, bool d = true, bool e = true, bool g = false, Action<WindowItem> o = null)
        {
            // Both outputs are assigned before the early return. In game mode the caller always
            // sees no change and no reorder.
            b = c = false;
            if (m4qB())
            {
                // Game mode detected, do nothing
                return;
            }

            // Counts only windows that end up listed, starting at 1 for the first one met while
            // walking down the z-order with GW_HWNDNEXT. Skipped windows do not consume a
            // position.
            int position = 0; // current z-order position

            for (nint hwnd = B4WF.a4WH.m4Wz(IntPtr.Zero); hwnd != IntPtr.Zero; hwnd = B4WF.a4WH.k4aX(hwnd, GW_HWNDNEXT))
            {
                // Filter out own windows
                if (hwnd == U8r.R8B.TC2().lAK() || hwnd == U8r.R8B.KCl().W38())
                {
                    continue;
                }

                string title = L47R.K47g.g47M(hwnd);
                bool isShrinkCompatible = osv.CsC.tsu(hwnd);
                string className = null;
                WindowItem windowItem;

                // A window titled as a shrink window skips every filter below. When g is true, it
                // is skipped entirely instead.
                if (title != ShrinkWindowName)
                {
                    // Shrink-compatible windows stay in even when g4ex rejects them.
                    if (!isShrinkCompatible && !g4ex(hwnd))
                    {
                        // Skip from enumerating
                        continue;
                    }

                    className = L47R.K47g.d47U(hwnd);
                    switch (title)
                    {
                        // Untitled windows are dropped unless their class starts with
                        // Chrome_WidgetWin_.
                        case "":
                            {
                                if (IsNonChromiumClass(className))
                                {
                                    // Skip untitled windows other than Chromium widgets
                                    continue;
                                }
                                break;
                            }

                        case "Program Manager":
                        case "_BRIROTIX_INTERNAL_UI_":
                            {
                                // Skip from enumerating
                                continue;
                            }
                    }

                    // className is null only if d47U returned null. In that case the class
                    // blacklist below is not applied.
                    if (className != null)
                    {
                        switch (className)
                        {
                            case "Button":
                            case "ComboBoxEx32":
                            case "ComboBox":
                            case "Edit":
                            case "SysLink":
                            case "Static":
                            case "SysIPAddress32":
                            case "SysHeader32":
                            case "SysListView32":
                            case "ListBox":
                            case "#32768":
                            case "msctls_progress32":
                            case "RichEdit":
                            case "RichEdit20A":
                            case "RichEdit20W":
                            case "RichEdit50W":
                            case "ScrollBar":
                            case "msctls_trackbar32":
                            case "msctls_updown32":
                            case "msctls_statusbar32":
                            case "SysTabControl32":
                            case "ToolbarWindow32":
                            case "tooltips_class32":
                            case "#32774":
                            case "ReBarWindow32":
                            case "SysTreeView32":
                            case "SysDragImage":
                            case "Windows.UI.Core.CoreWindow":
                            {
                                // Skip from enumerating
                                continue;
                            }
                        }
                    }

                    // WS_CAPTION covers two bits including WS_BORDER, so its mask test is zero
                    // only when both are clear. A window is kept if any one of the tested frame
                    // bits is set.
                    uint style = B4WF.a4WH.G4ax(hwnd, GWL_STYLE);

                    if ((style & WS_BORDER) == 0
                        && (style & WS_CAPTION) == 0
                        && (style & WS_THICKFRAME) == 0
                        && (style & WS_SYSMENU) == 0
                        && (style & WS_MAXIMIZEBOX) == 0)
                    {
                        // Skip windows without any frame
                        continue;
                    }
                }
                else if (g)
                {
                    // Skip shrink windows
                    continue;
                }

                // A known window keeps its instance. Only its position is checked, and a change
                // raises both the changed and reordered flags.
                windowItem = a.Find(hwnd);
                if (windowItem != null)
                {
                    position++;
                    if (position != windowItem.ohT())
                    {
                        // Z-order changed
                        windowItem.ghY(position);
                        b = true;
                        c = true;
                    }
                }
                else
                {
                    // Get a new window item instance
                    r4e1(ref a, out windowItem, out bool fromUnlisted, hwnd, title, className, d, g, isShrinkCompatible);
                    if (windowItem != null)
                    {
                        position++;
                        windowItem.ghY(position);
                        a.Add(windowItem, false);

                        // With e false, items are added without any post-processing. uQW is
                        // skipped for items restored from unlistedWindows.
                        if (e)
                        {
                            if (!fromUnlisted)
                            {
                                windowItem.uQW();
                            }

                            // Common data post-processing
                            u4eb(windowItem);
                        }

                        b = true;
                        // The callback fires only for new items where BVh is false. Reordered
                        // existing items never trigger it.
                        if (o != null && !windowItem.BVh())
                        {
                            o.Invoke(windowItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// iQ6 always runs. The anchor handle is registered only when h49K holds and fj3 is true
        /// for the item.
        /// </summary>
        public static void u4eb(WindowItem a)
        {
            a.iQ6(true);
            if (S3.YA.v4G().h49K() && a.fj3())
            {
                T4et(a);
            }
        }
        public static void T4et(WindowItem a)
        {
            // Only items where uh1 holds register an anchor handle. Adding an existing handle to
            // the set has no effect.
            if (!a.uh1())
            {
                return;
            }
            anchorHandles.Add(a.XVV());
        }
        public static void L4eE(WindowItem a)
        {
            anchorHandles.Remove(a.XVV());
        }

        /// <summary>
        /// Both full and partial releases only drop the anchor handle here.
        /// </summary>
        private static void ReleaseWindow(WindowItem a, bool b)
        {
            L4eE(a);
        }

        /// <summary>
        /// Gets a new window item instance from selected window handle
        /// </summary>
        public static void r4e1(ref BriroTix.DataUnits.Windows a, out WindowItem b, out bool c, nint d, string e = null, string g = null, bool o = true, bool p = false, bool r = false)
        {
            b = null;
            c = false;
            // Title and class are looked up only when the caller did not pass them, which saves
            // calls during enumeration.
            if (e == null)
            {
                e = L47R.K47g.g47M(d);
            }

            if (g == null)
            {
                g = L47R.K47g.d47U(d);
            }

            // A previously unlisted item is returned as is, and c is set so the caller skips uQW.
            // It is left in unlistedWindows, and b is null, while its shrink window is still
            // active.
            if (o && unlistedWindows.TryGetValue(d, out b))
            {
                // Ignore this item while its shrink window is still active
                if (b.mhF())
                {
                    // A missing shrink window counts as inactive, so the item is taken back.
                    if (b.kjs()?.u9G() ?? false)
                    {
                        b = null;
                        return;
                    }
                }

                unlistedWindows.Remove(d);
                c = true;
                Log.Info("Returning window item instance from unlisted: " + b.buv(e));
                return;
            }

            Mv5.uvS processInfo = vBR.HBg.KBA(d);
            if (processInfo == null)
            {
                return;
            }

            // With p set, windows owned by this process (W4M) are never listed.
            if (p && S3.YA.W4M() == processInfo.pvG())
            {
                return;
            }

            // With p set, shrink windows are rejected here as well, matching the g flag in B4eo.
            if (e == ShrinkWindowName)
            {
                // A shrink window already open by this instance or by another one
                if (p)
                {
                    return;
                }

                WindowItem parentWindow = null;
                // When sv6 holds, the parent is the item whose shrink window's K9W().yLe() equals
                // this handle. unlistedWindows is searched first, then the list.
                if (processInfo.sv6())
                {
                    // Get parent window (source)
                    parentWindow = unlistedWindows.Values.FirstOrDefault(item => item.kjs()?.K9W()?.yLe() == d)
                        ?? a.y4Ex().FirstOrDefault(item => item.kjs()?.K9W()?.yLe() == d);
                    if (parentWindow == null)
                    {
                        Log.r43X("Can't find the parent window of this shrink box", false);
                        return;
                    }
                }
                else
                {
                    // Get parent window from its hwnd
                    nint parentHwnd = DU4.rUX.BUT(d);
                    if (parentHwnd == IntPtr.Zero)
                    {
                        Log.r43X("Unable to get the parent window hwnd for this admin shrink box", false);
                        return;
                    }

                    // unlistedWindows is searched before the current list, matching the order of
                    // the sv6 branch.
                    parentWindow = unlistedWindows.Values.FirstOrDefault(item => item.XVV() == parentHwnd) ?? a.Find(parentHwnd);
                    if (parentWindow == null)
                    {
                        Log.r43X($"Unable to find window item with hwnd {parentHwnd} for this admin shrink box", false);
                        return;
                    }

                    // Attach to parent window
                    parentWindow.QQy();
                }

                try
                {
                    // Shrink windows are created with level -1 and r false, and are not checked
                    // against exclusions.
                    b = new WindowItem(d, processInfo, g, e, parentWindow, -1, false);
                }
                catch (Exception ex)
                {
                    Log.r43X($"Failed to create WindowItem instance, exception: {ex}", false);
                    return;
                }
            }
            else
            {
                // Unless r is set, a level of 0 or the WS_EX_TRANSPARENT extended style rejects
                // the window.
                byte level = L47R.K47g.p47W(d);
                if (!r)
                {
                    if (level == 0)
                    {
                        return;
                    }

                    // Skip windows that ignore mouse events
                    if ((L47R.K47g.e47a(d) & WS_EX_TRANSPARENT) != 0)
                    {
                        return;
                    }
                }

                // A window left disabled, for example after this program exited during an
                // operation, is re-enabled before it is listed.
                if (L47R.K47g.N4PW(d))
                {
                    Log.Info($"The window {d} was temporary disabled and not enabled again (program possibly crashed), enabling again");
                    L47R.K47g.U4PN(d, true);
                }

                // Exclusions are checked by process name only when o is set. With o false,
                // excluded processes can still be wrapped.
                if (o && processInfo != null && BriroTix.Settings.mqb().Exclusions.hTj(processInfo.hvs()))
                {
                    return;
                }
                // A constructor failure is logged and b stays null, so the window is simply not
                // listed this pass and is retried on the next enumeration.
                try
                {
                    b = new WindowItem(d, processInfo, g, e, null, level, r);
                }
                catch (Exception ex)
                {
                    Log.r43X($"Failed to create WindowItem instance, exception: {ex}", false);
                    return;
                }
            }

            Log.Info("Creating window item instance: " + b.buv(e));
        }

        /// <summary>
        /// Null or any class not starting with Chrome_WidgetWin_ returns true.
        /// </summary>
        private static bool IsNonChromiumClass(string a)
        {
            if (a?.StartsWith("Chrome_WidgetWin_") == true)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add admin internal UI window for a window
        /// </summary>
        public static void B4e6(nint a, nint b)
        {
            // Keyed by the owning window, b, with the UI window, a, as value. The first
            // registration wins, and later ones for the same owner are ignored.
            if (adminUiWindows.ContainsKey(b))
            {
                return;
            }
            adminUiWindows.Add(b, a);
        }

        /// <summary>
        /// Removes admin internal UI window of a window
        /// </summary>
        public static void K4eM(nint a)
        {
            if (!adminUiWindows.ContainsKey(a))
            {
                return;
            }

            adminUiWindows.Remove(a);
        }

        /// <summary>
        /// Falls back to internal admin runtime UI window if present
        /// </summary>
        public static nint V4eU(nint a)
        {
            nint b;
            // Without a registered UI window, the handle passed in is returned unchanged.
            if (adminUiWindows.TryGetValue(a, out b))
            {
                return b;
            }

            return a;
        }

        /// <summary>
        /// Creates the hidden window used to trigger taskbar thumbnail updates
        /// </summary>
        private static void EnsureThumbnailWindow()
        {
            // After one failed class registration no further attempt is made for the rest of the
            // run, and X4eJ becomes a no-op.
            if (thumbnailClassFailed)
            {
                return;
            }

            if (thumbnailHwnd == IntPtr.Zero)
            {
                // Stored in the static field first, so the delegate outlives this method while the
                // window exists.
                thumbnailWndProc = new B4WF.a4WH.N47X(B4WF.a4WH.a4SN);

                B4WF.a4WH.B4p8 wndClass = default(B4WF.a4WH.B4p8);
                // The struct size must be set before registration. It is taken from the marshalled
                // layout, not the managed one.
                wndClass.J4pC = Marshal.SizeOf(typeof(B4WF.a4WH.B4p8));
                wndClass.g4pB = Marshal.GetFunctionPointerForDelegate<B4WF.a4WH.N47X>(thumbnailWndProc);
                wndClass.P4pQ = B4WF.a4WH.I4S5(IntPtr.Zero);
                wndClass.Q4pk = "TaskListThumbnailWnd";

                // A return of 0 is treated as registration failure.
                if (B4WF.a4WH.n4Sa(ref wndClass) == 0)
                {
                    Log.r43X("Failed to register class for fake TaskListThumbnailWnd", false);
                    thumbnailClassFailed = true;
                    return;
                }

                // Placed at -9999,-9999 with zero size and WS_EX_TOOLWINDOW, so it is off screen
                // and does not get a taskbar button.
                thumbnailHwnd = B4WF.a4WH.p4SW(
                    WS_EX_TOOLWINDOW,
                    "TaskListThumbnailWnd",
                    "TaskListThumbnailWnd_Fake",
                    WS_POPUP,
                    -9999, -9999, 0, 0,
                    IntPtr.Zero, IntPtr.Zero, wndClass.P4pQ, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Force taskbar thumbnails to be refreshed
        /// </summary>
        public static void X4eJ()
        {
            EnsureThumbnailWindow();
            // Creation can still leave the handle zero, and then nothing is sent.
            if (thumbnailHwnd == IntPtr.Zero)
            {
                return;
            }

            B4WF.a4WH.l4Sp(32770, thumbnailHwnd, 0, 0);
        }

        /// <summary>
        /// Refreshes window titles and related data of listed windows
        /// </summary>
        private static void RefreshWindows()
        {
            // With the check at the start and the restart at the end, titles refresh on the first
            // call at least 2500 ms after the previous refresh. The real interval depends on how
            // often c4ew runs.
            bool refreshTitleBars = titleStopwatch.Elapsed.TotalMilliseconds >= 2500;
            bool handleChanged = false, iconChanged = false;

            U8r.R8B.F8k();

            foreach (WindowItem windowItem in Windows.S4EG())
            {
                // The change flags are OR-ed across all windows. The loop never stops early,
                // because XQA and tC4 must run for every item.
                windowItem.FQ9(out bool windowHandleChanged, out bool windowIconChanged);
                if (windowHandleChanged && !handleChanged)
                {
                    handleChanged = true;
                }

                if (windowIconChanged && !iconChanged)
                {
                    iconChanged = true;
                }

                windowItem.XQA();

                U8r.R8B.tC4(windowItem);

                if (refreshTitleBars)
                {
                    // Every 2500 milliseconds
                    windowItem.nQY();
                }
            }

            // Reordering after a handle or icon change happens only when anchors are registered in
            // X4ln.
            if ((handleChanged | iconChanged) && X4ln.Any())
            {
                ReorderWindows();
            }

            if (refreshTitleBars)
            {
                // 2500ms passed, restart the stopwatch
                titleStopwatch.Restart();
            }
        }

        /// <summary>
        /// Disable toolbar
        /// </summary>
        public static void f4eF(bool a, bool b = true)
        {
            // a persists the new state to settings, and b shows a notification. Both are off when
            // X4ef toggles.
            toolbarEnabled = false;
            if (a)
            {
                BriroTix.Settings.mqb().ToolBar.Enabled = toolbarEnabled;
            }

            if (b)
            {
                S3.YA.K45().NWx(NotificationType.Information,
                    Tx.T("Toolbar disabled"),
                    Tx.T("The toolbar will no longer show when moving the mouse to the title bar of windows"));
            }
            // The admin runtime is told in both cases. Code 33 means disabled and 32 means
            // enabled, in g4em.
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(33));

            // The J49 side owns the pipe server and the x4s side owns the client. In any other
            // context only the flag and settings change.
            if (S3.YA.J49())
            {
                // For admin shrink
                StopToolbarPipeServer();
            }
            else if (S3.YA.x4s())
            {
                DisconnectToolbarPipe();
            }
        }
        /// <summary>
        /// Enable toolbar
        /// </summary>
        public static void g4em(bool a, bool b = true)
        {
            toolbarEnabled = true;
            if (a)
            {
                BriroTix.Settings.mqb().ToolBar.Enabled = toolbarEnabled;
            }

            if (b)
            {
                S3.YA.K45().NWx(NotificationType.Information,
                    Tx.T("Toolbar enabled"),
                        Tx.T("The toolbar will now show when moving the mouse to the title bar of windows"));
            }
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(32));

            if (S3.YA.J49())
            {
                // For admin shrink
                StartToolbarPipeServer();
            }
            else if (S3.YA.x4s())
            {
                ConnectToolbarPipe();
            }
        }

        /// <summary>
        /// Toggle toolbar on/off
        /// </summary>
        public static void X4ef()
        {
            if (toolbarEnabled)
            {
                f4eF(false, false);
            }
            else
            {
                g4em(false, false);
            }
        }
        public static WindowItem O4eI(nint a)
        {
            return Windows.q4Ep(a);
        }

        /// <summary>
        /// Gets the current foreground window item or null if it's not on the list (may return a child window if popup)
        /// </summary>
        public static WindowItem R4ei(bool a = false)
        {
            WindowItem windowItem;

            // The window under the cursor is preferred when it has an rjt parent, or always when a
            // is true, which may give null.
            nint hwnd = O4lA.lvw();
            if (hwnd != IntPtr.Zero)
            {
                windowItem = O4eI(hwnd);
                if (windowItem?.rjt() != null || a)
                {
                    return windowItem;
                }
            }

            // Get actual foreground window
            windowItem = O4eI(B4WF.a4WH.w4az());
            if (windowItem == null)
            {
                return null;
            }

            // A focused active shrink window is mapped to the window it stands for. The result is
            // null if that target is not listed.
            if (windowItem.mhF() && (windowItem.kjs()?.u9G() ?? false) && windowItem.kjs().K9W() != null)
            {
                // Shrink window in focus, get actual target hwnd
                windowItem = O4eI(windowItem.kjs().K9W().yLe());
            }

            return windowItem;
        }

        /// <summary>
        /// Gets the window item at the cursor or null if it's not on the list
        /// </summary>
        public static WindowItem B4ey()
        {
            return Windows.q4Ep(O4lA.lvw());
        }

        /// <summary>
        /// Gets a value showing whether the specified window is a tool window or belongs to this instance
        /// </summary>
        public static bool s4ed(nint a)
        {
            // True for tool windows or for any window owned by this process. Anything else returns
            // false.
            if ((GetExStyle() & WS_EX_TOOLWINDOW) != 0)
            {
                // Tool window
                return true;
            }

            if (GetProcessId() == S3.YA.W4M())
            {
                // Started by this instance
                return true;
            }

            return false;

            uint GetExStyle()
            {
                return L47R.K47g.e47a(a);
            }

            int GetProcessId()
            {
                int processId = 0;
                B4WF.a4WH.o4a1(a, ref processId);
                return processId;
            }
        }

        /// <summary>
        /// Update exclusion list
        /// </summary>
        public static void I4e8()
        {
            switch (BriroTix.Settings.mqb().Exclusions.ExclusionMode)
            {
                // In whitelist mode every window is released and the list is emptied. The next
                // enumeration refills it through r4e1's exclusion check.
                case ExclusionModeType.WhiteList:
                {
                    F4e7();
                    break;
                }

                case ExclusionModeType.BlackList:
                {
                    OBS.cBa.kB0(() =>
                    {
                        foreach (string str in BriroTix.Settings.mqb().Exclusions.Items)
                        {
                            // Windows that match this name
                            List<WindowItem> windows = Windows.S4EG().ToList();
                            foreach (WindowItem windowItem in windows)
                            {
                                if (str == windowItem.Hwe())
                                {
                                    // Match
                                    windowItem.tQE(true, false);
                                    Windows.Remove(windowItem);
                                    ReleaseWindow(windowItem, true);
                                }
                            }
                        }
                    }, @"FN7JZ", false);
                    break;
                }
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(38));
        }

        /// <summary>
        /// Toggle highlight on/off on runtime setting update
        /// </summary>
        public static void G4eC()
        {
            List<WindowItem> windowItems = Windows.P4E7();
            if (windowItems == null)
            {
                Log.r43X("OnHighLightOptionUpdated: windows returned null", false);
                return;
            }

            foreach (WindowItem windowItem in windowItems)
            {
                if (BriroTix.Settings.mqb().Features.SetTop.HighLight)
                {
                    windowItem.QVK();
                }
                else
                {
                    windowItem.oVe();
                }
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(26));
        }

        /// <summary>
        /// Enable/disable set-top on maximize
        /// </summary>
        public static void l4ev()
        {
            foreach (WindowItem windowItem in Windows.P4E7().Where(windowItem => !windowItem.NhL()))
            {
                windowItem.FVq(BriroTix.Settings.mqb().Features.SetTop.DisableWhenMaximized);
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(28));
        }

        /// <summary>
        /// Update window opacity on runtime setting update
        /// </summary>
        public static void K4eB()
        {
            if (n4l4().Count > 0)
            {
                foreach (KeyValuePair<string, WindowItem.F4Xn> data in n4l4())
                {
                    // Every opacity control gets the single global level, whatever its previous
                    // value.
                    n4l4()[data.Key].i4X3(BriroTix.Settings.mqb().Features.OpacityMode.OpacityLevel);
                }
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(30));
        }

        /// <summary>
        /// Updates the z-order of every window and refreshes their anchors
        /// </summary>
        public static void E4er()
        {
            int anchorCount = 0; // Counter used for dynamic opacity calculation

            // G4eu registers an anchor in X4ln under its cfP handle, and K4eQ removes it.
            // ProcessAnchorDrag looks drags up there.
            void G4eu(Nmy.Mmi a)
            {
                X4ln[a.cfP()] = a;
            }

            void K4eQ(Nmy.Mmi a)
            {
                if (X4ln.ContainsKey(a.cfP()))
                {
                    X4ln.Remove(a.cfP());
                }
            }

            // Count is re-read on each iteration, so the loop follows the list length as it is
            // now.
            for (int index = 0; index < Windows.S4EG().Count; index++)
            {
                WindowItem windowItem = Windows.S4EG()[index];

                // Update z-order
                if (windowItem.EhZ() != index)
                {
                    windowItem.JhO(index);
                    windowItem.pQ5(Windows.S4EG());
                }

                // anchorCount is accumulated by reference across all items and feeds the dynamic
                // opacity step below.
                windowItem.VQO(Windows.S4EG(), ref anchorCount, G4eu, K4eQ);
            }

            // Apply dynamic opacity (if any)
            if (BriroTix.Settings.mqb().Features.Anchor.DynamicOpacity && anchorCount > 0)
            {
                ApplyDynamicOpacity(Windows.S4EG(), anchorCount);
            }
        }

        private static void ProcessAnchorDrag()
        {
            // A drag counts only when aBe equals xBl and the handle from jvQ is a registered
            // anchor. The anchor handler runs later at idle priority.
            if (O4lA.aBe() == O4lA.xBl() && X4ln.TryGetValue(O4lA.jvQ(), out Nmy.Mmi anchor))
            {
                Log.Info("ManuallyProcessAnchorsDragEvents - Drag event detected");
                OBS.cBa.xBP(anchor.NfZ, @"T0DI0", true, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Periodic update of all windows
        /// </summary>
        public static void c4ew()
        {
            // About once per second. On the x4s side every item is refreshed, elsewhere only items
            // where BVh holds.
            if (privilegeStopwatch.Elapsed.TotalSeconds >= 1)
            {
                foreach (WindowItem windowItem in Windows.S4EG())
                {
                    if (windowItem.BVh() || S3.YA.x4s())
                    {
                        windowItem.cQm();
                        windowItem.gQ2();
                        windowItem.hQn();
                    }
                }
                osv.CsC.B9q();
                privilegeStopwatch.Restart();
            }

            // On the x4s side, enumeration runs only while windowsByHandle holds entries.
            if (!S3.YA.x4s() || D4qL().Any())
            {
                // Refresh the list of windows
                if (enumerationStopwatch.Elapsed.TotalSeconds >= 2)
                {
                    E4e0(true);
                    // Pending anchor moves are finished after the list refresh and before E4er
                    // recomputes anchors.
                    if (y4qQ()?.A41s() ?? false)
                    {
                        // Finish moving any pending anchors
                        y4qQ().A41J();
                    }

                    if (v4qC())
                    {
                        E4er();
                    }
                    enumerationStopwatch.Restart();
                }
            }

            if (BriroTix.Settings.mqb().Exclusions.DisableOnGameMode)
            {
                // Checked at most every 5 seconds, and only while the setting is on.
                if (gameModeStopwatch.Elapsed.TotalSeconds >= 5)
                {
                    DetectGameMode();
                    gameModeStopwatch.Restart();
                }
            }

            O4lA.cvr();

            RefreshWindows();

            if (S3.YA.i4P().P499() && v4qC())
            {
                ProcessAnchorDrag();
            }
        }

        /// <summary>
        /// Detect game mode
        /// </summary>
        private static void DetectGameMode()
        {
            // Only a change of state acts. Repeated checks with the same result do nothing.
            bool isGameMode = L47R.K47g.R4P2();
            if (isGameMode == m4qB())
            {
                return;
            }

            Log.Info($"Game mode changed to: {isGameMode}");
            SetGameModeActive(isGameMode);

            if (m4qB())
            {
                // Hide toolbar (if any)
                S3.YA.S7();
                // Disable auto-move anchors
                S3.YA.f8();
            }
            else
            {
                // Show toolbar (if any)
                S3.YA.jP();
                // Process auto-move anchors
                S3.YA.cd(false);
            }
        }

        /// <summary>
        /// Sets anchors opacity from fully opaque down to the minimum opacity by their order
        /// </summary>
        private static void ApplyDynamicOpacity(List<WindowItem> a, int b)
        {
            // Anchors are counted in list order, where CQP marks an anchor, so the first anchor in
            // the list is the most opaque.
            int anchorIndex = 0;
            foreach (WindowItem windowItem in a)
            {
                if (windowItem.CQP())
                {
                    // This is an anchor
                    ++anchorIndex;
                    // Linear from 1 down to just above the minimum. With b = 4 and minimum 0.2,
                    // the anchors get 1.0, 0.8, 0.6 and 0.4, so the last one never reaches the
                    // minimum itself.
                    double opacity = (b - anchorIndex + 1) / (double)b * (1 - BriroTix.Settings.mqb().Features.Anchor.MinimumOpacity) + BriroTix.Settings.mqb().Features.Anchor.MinimumOpacity;
                    // Only reachable when MinimumOpacity is above 1.
                    if (opacity > 1)
                    {
                        opacity = 1;
                    }

                    windowItem.fj6().cfe(opacity);
                }
            }
        }

        /// <summary>
        /// If a display is being added/removed, we need to reposition anchors
        /// </summary>
        public static void j4ek()
        {
            Log.Info("HandleMonitorsChangedEvent()");
            // Repositioning goes through the dispatcher helper rather than running on the calling
            // thread.
            OBS.cBa.LBG(() =>
            {
                foreach (WindowItem windowItem in Windows.P4E7())
                {
                    windowItem.OQt();
                }
            }, @"5FAW2");
        }

        /// <summary>
        /// Reposition all anchors
        /// </summary>
        public static void u4ez()
        {
            // Update positions
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.ojx())
                {
                    windowItem.VVl();
                }
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(27));
        }

        /// <summary>
        /// Force a check for new windows
        /// </summary>
        public static void h4qX()
        {
            BriroTix.DataUnits.Windows windowList = Windows;
            B4eo(ref windowList, out bool changed, out bool reordered, true, true, false, onWindowAdded);
            if (changed | reordered)
            {
                Windows.l4Ea();
            }
        }

        /// <summary>
        /// Stop monitoring windows and event handlers.
        /// It's necessary to clear everything so we can start up monitoring from a clean slate
        /// </summary>
        public static void w4q4()
        {
            OBS.cBa.kB0(() =>
            {
                foreach (WindowItem windowItem in Windows.y4Ex())
                {
                    windowItem.zVZ(false, false);
                    if (windowItem.fj6() != null)
                    {
                        windowItem.nQx();
                    }
                }

                // Unlisted windows (if any)
                foreach (WindowItem item in unlistedWindows.Values)
                {
                    item.zVZ(false, false);
                }

                // Tracking is cleared before UpdateMouseTracking so the pushed state is off. J4lR
                // and the anchor handle set are emptied so a later enable starts from nothing.
                i4qd(false);
                UpdateMouseTracking();

                J4lR.Clear();

                foreach (WindowItem windowItem in Windows.y4Ex())
                {
                    windowItem.zVZ(false, false);
                }

                // Unlisted windows (if any)
                foreach (WindowItem item in unlistedWindows.Values)
                {
                    item.zVZ(false, false);
                }

                anchorHandles.Clear();
            }, @"NG6EI", false);
        }

        /// <summary>
        /// Recreates the auto-move anchors controller and re-enables anchors if they were active
        /// </summary>
        public static void Y4qK()
        {
            OBS.cBa.gB7(() =>
            {
                // Capture whether anchoring is active
                bool anchoringWasEnabled = v4qC();

                if (anchoringWasEnabled)
                {
                    w4q4();
                }

                // The old controller must be disposed and cleared first, because h4eS keeps any
                // existing controller.
                y4qQ()?.Dispose();
                SetAutoMoveController(null);

                // Get new anchors move tracking algorithm
                h4eS();

                if (anchoringWasEnabled)
                {
                    // Enable anchors again
                    I4qe(false, true);
                }
            }, @"RIKL1", true);
        }

        /// <summary>
        /// Enable/disable Anchors feature
        /// </summary>
        public static void I4qe(bool a = true, bool b = true)
        {
            if (a)
            {
                uNq.LNe.kNY();
            }

            OBS.cBa.kB0(() =>
            {
                // Moving is re-enabled before tracking, so the UpdateMouseTracking below sees E4qf
                // false.
                D4qI(false);

                // Update windows list
                foreach (WindowItem windowItem in Windows.y4Ex())
                {
                    windowItem.zVZ(true, false);
                }
                foreach (WindowItem item in unlistedWindows.Values)
                {
                    item.zVZ(true, false);
                }

                i4qd(b);
                UpdateMouseTracking();
            }, @"2AN37", false);
        }

        /// <summary>
        /// Sets all anchors opacity to fully opaque
        /// </summary>
        public static void N4qq()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                windowItem.fj6()?.cfe(1);
            }
        }

        /// <summary>
        /// Updates anchors when the option for windows sharing the same icon changes
        /// </summary>
        public static void d4ql()
        {
            // When titles for duplicate icons are shown, every anchor text is rebound. Otherwise
            // icon-only mode is undone for grouped windows and the grouping is discarded.
            if (BriroTix.Settings.mqb().Features.Anchor.ShowTitleForDuplicateIcons)
            {
                foreach (WindowItem windowItem in Windows.P4E7())
                {
                    // Rebind all anchors text
                    windowItem.FQZ();
                }
            }
            else
            {
                if (BriroTix.Settings.mqb().Features.Anchor.ShowOnlyWindowIcon)
                {
                    foreach (KeyValuePair<string, ICollection<WindowItem>> kvp in J4lR)
                    {
                        foreach (WindowItem windowItem in kvp.Value)
                        {
                            windowItem?.fj6().Omh(false);
                        }
                    }
                }

                J4lR.Clear();
            }
        }

        /// <summary>
        /// Re-position all shrink windows
        /// </summary>
        public static void n4qT()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.kjs() != null)
                {
                    if (BriroTix.Settings.mqb().Features.Shrink.AutoPosition)
                    {
                        windowItem.kjs().w1O();
                    }
                    else
                    {
                        windowItem.kjs().N1c();
                    }
                }
            }
        }

        public static void m4qY()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                windowItem.fj6()?.Omj();
            }
        }

        public static void j4q2()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.fj6() != null)
                {
                    windowItem.VQD();
                }
            }
        }

        public static void C4qZ()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.fj6() != null)
                {
                    windowItem.MQG();
                }
            }
        }

        /// <summary>
        /// Enable/disable opacity while the mouse is above the window
        /// </summary>
        public static void I4qO()
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                windowItem.cj2(BriroTix.Settings.mqb().Features.OpacityMode.DisableWhenMouseAbove);
            }

            S3.YA.n4m()?.R4DC(new d4sM.N4s6(31));
        }

        public static void o4qc()
        {
            foreach (var item in Windows.P4E7())
            {
                item.EQo();
            }
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(35));
        }

        /// <summary>
        /// Toggles auto-move anchors
        /// </summary>
        public static void t4qg()
        {
            // Not available on the x4s side or while h49K is false.
            if (S3.YA.x4s())
            {
                return;
            }

            // Anchors are disabled
            if (!S3.YA.v4G().h49K())
            {
                return;
            }

            if (d4ee.v4qC())
            {
                // Disable anchors moving
                OBS.cBa.kB0(() =>
                {
                    // The disabled flag and tracking flag are set before UpdateMouseTracking,
                    // which reads both, and before E4er recomputes anchors.
                    d4ee.D4qI(true);
                    d4ee.i4qd(false);
                    d4ee.UpdateMouseTracking();
                    d4ee.E4er();
                }, @"4KDST", false);
            }
            else if (S3.YA.v4G().h49K())
            {
                // Enable anchors moving
                OBS.cBa.kB0(() =>
                {
                    d4ee.D4qI(false);
                    d4ee.i4qd(true);
                    d4ee.UpdateMouseTracking();
                    d4ee.E4er();
                }, @"IOXZD", false);
            }
        }

        /// <summary>
        /// Refresh anchors and shrink windows of child windows
        /// </summary>
        public static void a4qR()
        {
            foreach (WindowItem windowItem in Windows.S4EG())
            {
                if (windowItem.fj6()?.Kf0() ?? false)
                {
                    windowItem.fj6().ffc();
                }

                // Only windows whose rjt parent is shrunk and where cjR holds refresh the parent's
                // shrink window.
                if ((windowItem.rjt()?.mhF() ?? false) && windowItem.cjR())
                {
                    windowItem.rjt().kjs()?.Q1t();
                }
            }
        }

        /// <summary>
        /// Updates the z-order of every window from its position in the list
        /// </summary>
        private static void ReorderWindows()
        {
            // Unlike E4er, every item is reassigned, even if its index is unchanged.
            for (int index = 0; index < Windows.S4EG().Count; index++)
            {
                WindowItem windowItem = Windows.S4EG()[index];
                windowItem.JhO(index);
                windowItem.pQ5(Windows.S4EG());
            }
        }

        /// <summary>
        /// Enables click through for all windows
        /// </summary>
        public static void R4qA()
        {
            int count = 0;

            foreach (WindowItem windowItem in Windows.P4E7())
            {
                // Counts only windows that were switched on here. Windows already in click-through
                // mode are skipped.
                if (windowItem.Uhk() && !windowItem.jjq())
                {
                    windowItem.qVS(true, null, null);
                    ++count;
                }
            }

            S3.YA.K45().OWo(string.Format(Tx.T("Click Through mode enabled for X windows"), count), "BriroTix");
        }

        /// <summary>
        /// Disables click through for all windows
        /// </summary>
        public static void b4q3()
        {
            int count = 0;
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.jjq())
                {
                    windowItem.qVS(false, null, null);
                    ++count;
                }
            }

            S3.YA.K45().OWo(string.Format(Tx.T("Click Through mode disabled for X windows"), count), "BriroTix");
        }

        /// <summary>
        /// Shrink all windows helper
        /// </summary>
        public static void M4qN()
        {
            int count = 0;

            foreach (WindowItem windowItem in Windows.P4E7())
            {
                // Windows with an rjt parent, windows where nhA holds and windows already shrunk
                // are left alone.
                if (windowItem.rjt() == null && !windowItem.nhA() && !windowItem.mhF())
                {
                    windowItem.SQd(null, null, true, false);
                    ++count;
                }
            }

            S3.YA.K45().OWo(string.Format(Tx.T("Enabled Shrink for X windows"), count), "BriroTix");
        }

        public static void q4qW()
        {
            R4ei()?.YVX();
        }

        public static void g4qa()
        {
            R4ei()?.xVO();
        }

        public static void C4qS()
        {
            WindowItem targetWindow = null;

            foreach (WindowItem windowItem in Windows.P4E7())
            {
                // Items where jjq holds are tested even when BVh holds. Otherwise only items where
                // BVh is false are candidates.
                if (windowItem.jjq() || !windowItem.BVh())
                {
                    // Bounds are inclusive on both edges, and the first matching item in list
                    // order wins. Without a match, the current window is used.
                    if (O4lA.JB4().C457 >= windowItem.GwN() && O4lA.JB4().C457 <= windowItem.GwN() + windowItem.ow7()
                        && O4lA.JB4().M45P >= windowItem.SwS() && O4lA.JB4().M45P <= windowItem.SwS() + windowItem.zw0())
                    {
                        // Window under the cursor
                        targetWindow = windowItem;
                        break;
                    }
                }
            }

            if (targetWindow == null)
            {
                // Use the current window
                targetWindow = R4ei();
            }
            targetWindow?.MV5();
        }

        public static void q4q5()
        {
            R4ei()?.bVP();
        }

        public static void O4qp()
        {
            R4ei()?.SVn();
        }

        /// <summary>
        /// Opacity change using mouse gestures
        /// </summary>
        public static bool B4q7(BriroTix.DataUnits.MouseHotKey a, bool b)
        {
            // a true lets the item under the cursor be used even without an rjt parent.
            WindowItem windowItem = R4ei(true);
            if (windowItem == null)
            {
                return false;
            }

            // b picks the direction. The same sensitivity is added or subtracted.
            windowItem.FVA(b ? a.ScrollSensitivity : -a.ScrollSensitivity);

            return true;
        }

        public static void U4qP()
        {
            R4ei()?.qQh();
        }

        /// <summary>
        /// "Close window" helper
        /// </summary>
        public static void N4qx()
        {
            WindowItem windowItem = R4ei();
            if (windowItem == null)
            {
                return;
            }

            // A child window is resolved to its rjt parent, so the parent is the one closed.
            if (windowItem.rjt() != null)
            {
                windowItem = windowItem.rjt();
            }

            windowItem.KQC();
        }

        public static void t4q0()
        {
            B4ey()?.bQv();
        }

        public static void d4qG()
        {
            B4ey()?.fQB();
        }

        /// <summary>
        /// Minimize all shrunk windows except for the given window, if any
        /// </summary>
        public static void B4qo(WindowItem a = null)
        {
            int minimizedCount = 0;
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                if (windowItem.mhF())
                {
                    // The excluded window is matched by handle, not by instance.
                    if (a == null || a.XVV() != windowItem.XVV())
                    {
                        windowItem.sV1(true);
                        ++minimizedCount;
                    }
                }
            }

            // When nothing was minimized, an information notice replaces the success message.
            if (minimizedCount == 0)
            {
                S3.YA.K45().Show(NotificationType.Information, Tx.T("Nothing to minimize"));
                return;
            }

            S3.YA.K45().NWx(NotificationType.Success, "", $"{Tx.T("Minimized")} {minimizedCount} {Tx.T("windows")}");
        }

        /// <summary>
        /// Un-tops all windows and returns the number of windows that have their set top disabled.
        /// </summary>
        public static int s4qb()
        {
            Log.Info("Untop all windows event");
            int untoppedCount = 0;
            // Snapshot taken before dispatching, so the work uses the list as it was when called.
            List<WindowItem> windowItems = Windows.P4E7();

            OBS.cBa.xBP(() =>
            {
                List<WindowItem> windowItemsElevatedSubset = new List<WindowItem>();
                foreach (WindowItem windowItem in windowItems)
                {
                    // On the J49 side, items where BVh is false are never handled locally. They
                    // are collected for the elevated runtime.
                    if (S3.YA.J49() && !windowItem.BVh())
                    {
                        windowItemsElevatedSubset.Add(windowItem);
                    }
                    else if (windowItem.rjt() == null && windowItem.cjR() && windowItem.mjO())
                    {
                        windowItem.EQz(false, true, true);
                        untoppedCount++;
                    }
                }

                // Request admin helper (if any) to untop elevated windows as well
                if (windowItemsElevatedSubset.Count > 0)
                {
                    I4sO.b4s2<O4oq.D4oe> response = SendElevatedCommand(windowItemsElevatedSubset, x4Ef.c4Em.UntopWindow, "un-top all windows");
                    // The elevated count is added only when Y4st reports no error.
                    if (!response.Y4st())
                    {
                        untoppedCount += response.Value.l4ol;
                    }
                }

                // The x4s side shows no notifications. Its count reaches the caller through the
                // return value.
                if (!S3.YA.x4s())
                {
                    if (untoppedCount > 0)
                    {
                        S3.YA.K45().OWo(
                            string.Format(Tx.T("Successfully disabled SET-TOP mode for X windows"), untoppedCount), @"BriroTix");
                    }
                    else
                    {
                        S3.YA.K45().jWD(Tx.T("Nothing to change_ no window was set on top before"), @"BriroTix");
                    }
                }
            }, @"WRHW0", true, DispatcherPriority.ApplicationIdle);

            // Returns whatever the lambda had added to the captured counter by the time xBP
            // returned.
            return untoppedCount;
        }

        /// <summary>
        /// Unshrinks all windows if possible
        /// </summary>
        public static int v4qt()
        {
            Log.Info("Unshrink all windows event");

            int unshrunkCount = 0;
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                // Elevated windows are skipped here. Code 24 below asks the elevated runtime to
                // handle all of them at once.
                if (S3.YA.J49() && !windowItem.BVh())
                {
                    // This window is elevated, process it via elevated runtime
                    continue;
                }

                if (windowItem.mhF())
                {
                    windowItem.gQ8(null, true, true);
                    ++unshrunkCount;
                }
            }

            if (S3.YA.J49())
            {
                // Process elevated scope
                O4oq.D4oe response = S3.YA.n4m().I4Di(new d4sM.N4s6(24), true);
                if (response != null)
                {
                    unshrunkCount += response.l4ol;
                }
            }

            if (!S3.YA.x4s())
            {
                if (unshrunkCount > 0)
                {
                    S3.YA.K45().OWo(
                        string.Format(
                            Tx.T("Successfully disabled Shrink mode for X windows"), unshrunkCount), @"BriroTix");
                }
                else
                {
                    S3.YA.K45().jWD(Tx.T("Nothing to change_ no window was shrank before"), @"BriroTix");
                }
            }
            return unshrunkCount;
        }

        /// <summary>
        /// Minimizes all windows and returns the number of windows that had their minimize action requested.
        /// </summary>
        public static int y4qE()
        {
            Log.Info("Minimize all windows event");

            int minimizedCount = 0;
            List<WindowItem> windows = Windows.P4E7();

            List<WindowItem> windowItemsElevatedSubset = new List<WindowItem>();
            foreach (WindowItem windowItem in windows)
            {
                // Same split as s4qb. Only windows that are not shrunk, have no rjt parent and
                // where nhA is false are minimized locally.
                if (S3.YA.J49() && !windowItem.BVh())
                {
                    windowItemsElevatedSubset.Add(windowItem);
                }
                else if (!windowItem.mhF() && windowItem.rjt() == null && !windowItem.nhA())
                {
                    windowItem.sV1(true);
                    ++minimizedCount;
                }
            }

            if (windowItemsElevatedSubset.Count > 0)
            {
                // Try to minimize elevated windows as well, provided a helper is active
                I4sO.b4s2<O4oq.D4oe> response = SendElevatedCommand(windowItemsElevatedSubset, x4Ef.c4Em.MinimizeWindows, "minimize all elevated windows");
                if (!response.Y4st())
                {
                    minimizedCount += response.Value.l4ol;
                }
            }

            if (!S3.YA.x4s())
            {
                if (minimizedCount > 0)
                {
                    S3.YA.K45().OWo(string.Format(Tx.T("windows minimized"), minimizedCount), @"BriroTix");
                }
                else
                {
                    S3.YA.K45().jWD(Tx.T("Nothing to change_ all windows are already minimized"), @"BriroTix");
                }
            }

            return minimizedCount;
        }

        /// <summary>
        /// Sends a command for the given windows to the elevated runtime
        /// </summary>
        private static I4sO.b4s2<O4oq.D4oe> SendElevatedCommand(IEnumerable<WindowItem> a, x4Ef.c4Em b, string c, int d = 0, bool e = true)
        {
            try
            {
                Log.Info($"Elevating windows request command {b}");

                d4sM.N4s6 command = new d4sM.N4s6
                {
                    A4sU = (int)b,
                    M4sJ = d
                };
                // Both paths send the same command. When neither P499 nor J49 holds, the windows
                // are first announced with NotifyWindowsAdded.
                if (!S3.YA.i4P().P499() && !S3.YA.J49())
                {
                    NotifyWindowsAdded(a);
                    return new I4sO.b4s2<O4oq.D4oe>(S3.YA.n4m().I4Di(command, e));
                }

                return new I4sO.b4s2<O4oq.D4oe>(S3.YA.n4m().I4Di(command, e));
            }
            catch (Exception ex)
            {
                Log.r43X($"Failed to elevate privilege to {c}. Error: {ex}", false);

                string message = $"Failed to elevate privilege to {c}. Error: {ex.Message}";
                S3.YA.K45().vW0(message);
                return new I4sO.b4s2<O4oq.D4oe>(message, (O4oq.D4oe)null);
            }
        }

        /// <summary>
        /// Minimizes shrunk windows and returns the number of windows that had their minimize action requested.
        /// </summary>
        public static int A4qs()
        {
            Log.Info("Minimize all shrunk windows event");

            int minimizedCount = 0;

            OBS.cBa.xBP(() =>
            {
                List<WindowItem> windows = Windows.P4E7();

                List<WindowItem> windowItemsElevatedSubset = new List<WindowItem>();

                foreach (WindowItem windowItem in windows)
                {
                    // Elevated items are collected whether or not they are shrunk. The
                    // ShMinimizeWindows command leaves that filtering to the elevated side.
                    if (S3.YA.J49() && !windowItem.BVh())
                    {
                        windowItemsElevatedSubset.Add(windowItem);
                    }
                    else if (windowItem.mhF())
                    {
                        windowItem.sV1(true);
                        minimizedCount++;
                    }
                }

                if (windowItemsElevatedSubset.Count > 0)
                {
                    // Try to minimize elevated windows as well, provided a helper is active
                    I4sO.b4s2<O4oq.D4oe> response = SendElevatedCommand(windowItemsElevatedSubset, x4Ef.c4Em.ShMinimizeWindows, "minimize shrank windows");
                    if (!response.Y4st())
                    {
                        minimizedCount += response.Value.l4ol;
                    }
                }

                if (!S3.YA.x4s())
                {
                    if (minimizedCount > 0)
                    {
                        S3.YA.K45().NWx(NotificationType.Success, string.Format(Tx.T("windows minimized"), minimizedCount), Tx.T("Minimized only windows that had shrink mode enabled"));
                    }
                    else
                    {
                        S3.YA.K45().NWx(NotificationType.Information, Tx.T("Nothing was changed"), Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
                    }
                }
            }, @"LH799", true, DispatcherPriority.ApplicationIdle);

            return minimizedCount;
        }

        /// <summary>
        /// Called when the app shuts down so that windows are restored to a clean state
        /// </summary>
        public static void h4q1()
        {
            // Every window is restored before tracking is switched off and the final U8r teardown
            // runs.
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                windowItem.RQ3();
            }
            i4qd(false);
            U8r.R8B.D8h();
        }

        /// <summary>
        /// Toggle anchors click through for all windows
        /// </summary>
        public static void D4q9(bool a = false)
        {
            foreach (WindowItem windowItem in Windows.P4E7())
            {
                windowItem.CQN(a);
            }

            // Code 29, with M4sJ set to 1 when a is true and 0 otherwise.
            S3.YA.n4m()?.R4DC(new d4sM.N4s6
            {
                A4sU = 29,
                M4sJ = a ? 1 : 0
            });
        }
    }
}
