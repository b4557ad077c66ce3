using B4WF;
using dbs;
using DU4;
using e4O5;
using hbA;
using HJ5;
using j4Zm;
using L47R;
using L4O7;
using LJR;
using n4W3;
using OBS;
using Qs9;
using S3;
using syp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using TCU;
using tuC;
using Unclassified.TxLib;
using Logging;
using y4eq;

namespace osv
{
    /// <summary>
    /// Handle enabling, disabling and managing Picture-in-Picture mode
    /// </summary>
    public class CsC
    {
        private const uint WS_MAXIMIZE = 0x01000000;
        private const uint WS_MINIMIZE = 0x20000000;

        private static readonly AppLogger log = new AppLogger("YAJIE");
        /// <summary>
        /// Every active PiP view. Used for staggering in CenterOnOriginalWindow and for the lookup
        /// in h1f.
        /// </summary>
        private static readonly List<rUX> shrinkBoxes = new List<rUX>();
        /// <summary>
        /// Only views whose item reports OjD(). B9q does nothing while this list is empty.
        /// </summary>
        private static readonly List<rUX> trackedShrinkBoxes = new List<rUX>();
        /// <summary>
        /// Shared by all instances and set by P1i. See X9e for how they are used.
        /// </summary>
        private static int hiddenLeft;
        private static int hiddenBottom;

        private readonly Bu8 windowItem;
        private bool isRestoring;
        private rUX shrinkBoxItem;
        private mbE cropWindow;
        private bool showOriginalWindow;
        private bool isOriginalHidden;
        private bool keepResizeRatio;
        private bool isLivePreview;
        private bool restoreOpacity;
        private int originalLeft;
        private int originalTop;
        private int originalWidth;
        private int originalHeight;
        public L4ZF TM4;
        private bool isMouseInteract;
        private int cropLeft;
        private int cropTop;
        private int cropRight;
        private int cropBottom;
        private bool isCropEnabled;
        private bool isInteractReadMode;
        private bool isOriginalTransparent;
        private bool autoPosition;
        private bool showTitlebar;
        private bool alwaysShowTitleBar;
        private bool smartDrag;
        private bool isHookInstalled;
        private bool wasMaximized;
        private bool hasPipPosition;
        private bool settingsLoaded;
        private double pipWidth;
        private double pipHeight;
        private double pipLeft;
        private double pipTop;
        private double minWidth;
        private double minHeight;
        private IntPtr lastMonitorHandle;
        private wCM cropMonitor;
        private double minimumSize;
        private a4WH.c4pO originalRect;
        private a4WH.N45T sourceMonitorInfo;
        private a4WH.N45T pipMonitorInfo;
        private a4WH.c4pO lastOriginalRect;
        private uint windowThreadId;
        private bool pipMoved;
        private int lastPipLeft;
        private int lastPipTop;
        private vs1 helper;
        private double savedLeft;
        private double savedTop;
        private double savedWidth;
        private double savedHeight;
        private double savedMinWidth;
        private double savedMinHeight;
        private bool topmost = true; // Initialize to be topmost when created
        private bool isFirstLayout = true;
        /// <summary>
        /// MinValue makes the first RefreshCropProps call always read from the window.
        /// </summary>
        private DateTime lastCropRefresh = DateTime.MinValue;

        public Bu8 R9R()
        {
            return windowItem;
        }

        public bool c9A()
        {
            return isRestoring;
        }

        private void SetRestoring(bool value)
        {
            isRestoring = value;
        }

        public rUX K9W()
        {
            return shrinkBoxItem;
        }

        private void SetShrinkBoxItem(rUX value)
        {
            shrinkBoxItem = value;
        }

        public mbE D95()
        {
            return cropWindow;
        }

        private void SetCropWindow(mbE value)
        {
            cropWindow = value;
        }

        public bool e9P()
        {
            return showOriginalWindow;
        }

        public void F9x(bool value)
        {
            showOriginalWindow = value;
        }

        public bool u9G()
        {
            return isOriginalHidden;
        }

        private void SetOriginalHidden(bool value)
        {
            isOriginalHidden = value;
        }

        public bool O9b()
        {
            return keepResizeRatio;
        }

        /// <summary>
        /// sets keepRatio
        /// </summary>
        private void SetKeepResizeRatio(bool value)
        {
            keepResizeRatio = value;
        }

        public bool r9s()
        {
            return isLivePreview;
        }

        private void SetLivePreview(bool value)
        {
            isLivePreview = value;
        }

        public bool B96()
        {
            return topmost;
        }

        public void p9M(bool value)
        {
            topmost = value;
        }

        public bool g9L()
        {
            return restoreOpacity;
        }

        public void b9J(bool value)
        {
            restoreOpacity = value;
        }

        public int a9F()
        {
            return originalLeft;
        }

        private void SetOriginalLeft(int value)
        {
            originalLeft = value;
        }

        public int L9I()
        {
            return originalTop;
        }

        private void SetOriginalTop(int value)
        {
            originalTop = value;
        }

        public int l9d()
        {
            return originalWidth;
        }

        private void SetOriginalWidth(int value)
        {
            originalWidth = value;
        }

        public int m9v()
        {
            return originalHeight;
        }

        private void SetOriginalHeight(int value)
        {
            originalHeight = value;
        }

        public bool I9u()
        {
            return isMouseInteract;
        }

        private void SetMouseInteract(bool value)
        {
            isMouseInteract = value;
        }

        public int x9w()
        {
            return R9R().AkP();
        }

        public int o9j()
        {
            return R9R().GkG();
        }

        public double r9z()
        {
            return pipLeft;
        }

        public double g64()
        {
            return pipTop;
        }

        public double g6e()
        {
            return pipWidth;
        }

        public double L6l()
        {
            return pipHeight;
        }

        /// <summary>
        /// The crop getters refresh from the stored window values first. T6A below uses the cached
        /// values as they are.
        /// </summary>
        public int x6Y()
        {
            RefreshCropProps();
            return cropLeft;
        }

        public int B6Z()
        {
            RefreshCropProps();
            return cropTop;
        }

        public int b6c()
        {
            RefreshCropProps();
            return cropRight;
        }

        public int E6R()
        {
            RefreshCropProps();
            return cropBottom;
        }

        public bool T6A()
        {
            return cropLeft + cropTop + cropRight + cropBottom > 0;
        }

        public bool K6N()
        {
            RefreshCropProps();
            return isCropEnabled;
        }

        /// <summary>
        /// Turning the crop off also clears restoreOpacity.
        /// </summary>
        private void SetCropEnabled(bool value)
        {
            if (!value)
            {
                b9J(false);
            }
            isCropEnabled = value;
        }

        public bool y6S()
        {
            return K6N();
        }

        public bool Y6p()
        {
            return D95() != null;
        }

        public bool P6P()
        {
            return isInteractReadMode;
        }

        public void B6x(bool value)
        {
            isInteractReadMode = value;
        }

        public bool P6G()
        {
            return isOriginalTransparent;
        }

        private void SetOriginalTransparent(bool value)
        {
            isOriginalTransparent = value;
        }

        public bool o6b()
        {
            return autoPosition;
        }

        private void SetAutoPosition(bool value)
        {
            autoPosition = value;
        }

        public bool k6s()
        {
            return showTitlebar;
        }

        public void W61(bool value)
        {
            showTitlebar = value;
        }

        public bool R66()
        {
            return alwaysShowTitleBar;
        }

        private void SetAlwaysShowTitleBar(bool value)
        {
            alwaysShowTitleBar = value;
        }

        public bool A6L()
        {
            return smartDrag;
        }

        public void S6J(bool value)
        {
            smartDrag = value;
        }

        public bool z6F()
        {
            return isHookInstalled;
        }

        private void SetHookInstalled(bool value)
        {
            isHookInstalled = value;
        }

        public bool Q6I()
        {
            return isFirstLayout;
        }

        private void SetFirstLayout(bool value)
        {
            isFirstLayout = value;
        }

        /// <summary>
        /// Settings are read once here. restore makes T1q rebuild from the values stored on the
        /// window instead of its current placement.
        /// </summary>
        public CsC(Bu8 windowItem, bool restore = false)
        {
            this.windowItem = windowItem;
            LoadSettings();
            settingsLoaded = true;
            SetRestoring(restore);
        }

        /// <summary>
        /// Returns the key that is used to store the settings of a window settings profile
        /// </summary>
        public static string RsB(Bu8 windowItem)
        {
            // The key depends only on Hwe(), so all windows with the same Hwe() share one settings
            // profile.
            return "PIP_" + windowItem.Hwe();
        }

        private string GetSettingsKey()
        {
            return RsB(R9R());
        }

        public static bool tsu(IntPtr handle)
        {
            return a4WH.g4Sq(handle, "PROP_BRIROTIX_SHRINK_ENABLED") != IntPtr.Zero;
        }

        /// <summary>
        /// Stores the hidden state on the window handle under the PROP_BRIROTIX_SHRINK_* names, so
        /// a later session can restore it. Skipped while restoring or while the original is shown.
        /// </summary>
        public void asQ()
        {
            if (c9A())
            {
                return;
            }
            if (!u9G())
            {
                return;
            }
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_ENABLED", new IntPtr(1));
            // Boolean flags are written only when true. A missing property reads back as zero,
            // which LoadWindowProps treats as false.
            if (R9R().njz())
            {
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON", new IntPtr(1));
            }
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW", new IntPtr(1));
            if (wasMaximized)
            {
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED", new IntPtr(1));
            }
            if (K9W() != null)
            {
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_POS", new IntPtr(K9W().hLT()));
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS", new IntPtr(K9W().LLZ()));
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE", new IntPtr((int)W4WA.J4WS(K9W().QLg())));
                a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE", new IntPtr((int)W4WA.B4WP(K9W().sLA())));
            }
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_POS", new IntPtr(a9F()));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS", new IntPtr(L9I()));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE", new IntPtr(l9d()));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE", new IntPtr(m9v()));
            SaveCropProps();
        }

        /// <summary>
        /// Reads back what asQ stored. Missing values read as zero, and a zero or negative width or
        /// height falls back to 400. For example, 100,50 with 800x600 gives originalRect
        /// (100,50,900,650).
        /// </summary>
        private void LoadWindowProps()
        {
            SetLivePreview(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW") != IntPtr.Zero);
            R9R().lkX(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON") != IntPtr.Zero);
            SetOriginalLeft(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_POS").ToInt32());
            SetOriginalTop(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS").ToInt32());
            SetOriginalWidth(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE").ToInt32());
            if (l9d() <= 0)
            {
                SetOriginalWidth(400);
            }
            SetOriginalHeight(a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE").ToInt32());
            if (m9v() <= 0)
            {
                SetOriginalHeight(400);
            }
            originalRect = new a4WH.c4pO(a9F(), L9I(), a9F() + l9d(), L9I() + m9v());
            wasMaximized = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED") != IntPtr.Zero;
            pipLeft = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_POS").ToInt32();
            pipTop = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS").ToInt32();
            pipWidth = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE").ToInt32();
            if (pipWidth <= 0d)
            {
                pipWidth = 0d;
            }
            pipHeight = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE").ToInt32();
            if (pipWidth <= 0d)
            {
                pipHeight = 0d;
            }
            LoadCropProps();
        }

        private void RemoveWindowProps()
        {
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_ENABLED");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_OLD_EX_STYLE");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_POS");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_POS");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE");
            RemoveCropProps();
        }

        private void RemoveCropProps()
        {
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_LEFT");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_TOP");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT");
            a4WH.d4Sl(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM");
        }

        private void LoadCropProps()
        {
            isCropEnabled = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED") != IntPtr.Zero;
            cropLeft = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_LEFT").ToInt32();
            cropTop = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_TOP").ToInt32();
            cropRight = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT").ToInt32();
            cropBottom = a4WH.g4Sq(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM").ToInt32();
        }

        /// <summary>
        /// Crop values are stored on the window only while the original is hidden, matching asQ.
        /// </summary>
        private void SaveCropProps()
        {
            if (!u9G())
            {
                return;
            }
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED", new IntPtr(isCropEnabled ? 1 : 0));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_LEFT", new IntPtr(cropLeft));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_TOP", new IntPtr(cropTop));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT", new IntPtr(cropRight));
            a4WH.y4Se(R9R().XVV(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM", new IntPtr(cropBottom));
        }

        private void RefreshCropProps()
        {
            if (!YA.J49() || R9R().BVh())
            {
                return;
            }
            // Reads from the window at most once every 500 ms. The timestamp is updated only after
            // a real read.
            if ((DateTime.Now - lastCropRefresh).TotalMilliseconds < 500d)
            {
                return;
            }
            LoadCropProps();
            lastCropRefresh = DateTime.Now;
        }

        /// <summary>
        /// Per-window profile values win when a profile exists for this key. Otherwise the global
        /// Shrink settings are used. A profile also marks its saved PiP position as usable.
        /// </summary>
        private void LoadSettings()
        {
            F9x(BriroTix.Settings.mqb().Features.Shrink.ShowOriginalWindow);
            // The default PiP starts square until a profile or stored values override it.
            pipWidth = pipHeight = BriroTix.Settings.mqb().Features.Shrink.ShrinkDefaultSize;
            if (YA.v4G().h49K())
            {
                string key = GetSettingsKey();
                BriroTix.Settings.WindowSettingsType windowSettings = BriroTix.Settings.mqb().Tq3(key);
                if (windowSettings != null)
                {
                    SetKeepResizeRatio(windowSettings.FeaturesSettings.ShrinkMode.KeepResizeRatio);
                    SetLivePreview(windowSettings.FeaturesSettings.ShrinkMode.EnableLivePreview);
                    SetMouseInteract(windowSettings.FeaturesSettings.ShrinkMode.EnableMouseInteract);
                    S6J(windowSettings.FeaturesSettings.ShrinkMode.EnableSmartDrag);
                    B6x(windowSettings.FeaturesSettings.ShrinkMode.EnableInteractReadMode);
                    pipLeft = windowSettings.FeaturesSettings.ShrinkMode.PipLeft;
                    pipTop = windowSettings.FeaturesSettings.ShrinkMode.PipTop;
                    hasPipPosition = true;
                    pipWidth = windowSettings.FeaturesSettings.ShrinkMode.PipWidth;
                    pipHeight = windowSettings.FeaturesSettings.ShrinkMode.PipHeight;
                    // Crop values from the profile are used only when the profile has crop
                    // enabled.
                    if (windowSettings.FeaturesSettings.ShrinkMode.IsCropEnabled)
                    {
                        SetCropEnabled(true);
                        cropLeft = windowSettings.FeaturesSettings.ShrinkMode.CropLeft;
                        cropTop = windowSettings.FeaturesSettings.ShrinkMode.CropTop;
                        cropRight = windowSettings.FeaturesSettings.ShrinkMode.CropRight;
                        cropBottom = windowSettings.FeaturesSettings.ShrinkMode.CropBottom;
                    }
                }
                else
                {
                    SetLivePreview(BriroTix.Settings.mqb().Features.Shrink.EnableLivePreview);
                    SetKeepResizeRatio(BriroTix.Settings.mqb().Features.Shrink.KeepResizeRatio);
                    S6J(BriroTix.Settings.mqb().Features.Shrink.EnableSmartDrag);
                    B6x(BriroTix.Settings.mqb().Features.Shrink.EnableInteractReadMode);
                    if (BriroTix.Settings.mqb().Features.Shrink.EnableMouseInteract)
                    {
                        // With the app restriction on, interaction is enabled only when this app's
                        // Hwe() is in the list. The match ignores case and uses current-culture
                        // rules.
                        SetMouseInteract(!BriroTix.Settings.mqb().Features.Shrink.EnableInteractForSpecificApps || BriroTix.Settings.mqb().Features.Shrink.MouseInteractApps.Any(IsCurrentApp));
                    }
                    else
                    {
                        SetMouseInteract(false);
                    }
                }
                // These three always follow the global settings, even when a profile exists.
                SetAutoPosition(BriroTix.Settings.mqb().Features.Shrink.AutoPosition);
                W61(BriroTix.Settings.mqb().Features.Shrink.ShowTitlebar);
                SetAlwaysShowTitleBar(BriroTix.Settings.mqb().Features.Shrink.AlwaysShowTitleBar);
            }
        }

        public vs1 n14()
        {
            if (helper != null)
            {
                return helper;
            }
            helper = new vs1(R9R());
            return helper;
        }

        /// <summary>
        /// Brings the ratio and live-preview state in line with the global settings. While h49K()
        /// holds, an open PiP only has features turned on. Otherwise features are turned off.
        /// </summary>
        public void y1K()
        {
            if (YA.v4G().h49K())
            {
                if (K9W() != null)
                {
                    if (!r9s() && BriroTix.Settings.mqb().Features.Shrink.EnableLivePreview)
                    {
                        u1J();
                    }
                    if (!O9b() && BriroTix.Settings.mqb().Features.Shrink.KeepResizeRatio)
                    {
                        N1F();
                    }
                }
                else
                {
                    SetLivePreview(BriroTix.Settings.mqb().Features.Shrink.EnableLivePreview);
                    SetKeepResizeRatio(BriroTix.Settings.mqb().Features.Shrink.KeepResizeRatio);
                }
            }
            else if (K9W() != null)
            {
                if (r9s())
                {
                    Q1H();
                }
                if (O9b())
                {
                    D1m();
                }
            }
            else
            {
                SetKeepResizeRatio(false);
                SetLivePreview(false);
            }
        }

        public void t1e()
        {
            settingsLoaded = false;
        }

        /// <summary>
        /// Turns the window into a PiP view. Callers run it again to rebuild the view after a
        /// teardown. It returns quietly when a view already exists. If SU7 fails it reports through
        /// onError without throwing. Any exception undoes the work, calls onError and is rethrown.
        /// </summary>
        public void T1q(Action onSuccess = null, Action<string> onError = null, bool placeAtDefault = true, bool placeOverCrop = false)
        {
            try
            {
                log.Info("Start shrinking WindowItem");
                // Taken before anything moves, so the code below and w1G can compare the source
                // monitor with the monitor the PiP lands on.
                sourceMonitorInfo = R9R().fkY().Info.Y45Y();
                string error;
                // On restore the placement comes from the values stored on the window
                // (LoadWindowProps), not from the window's current placement.
                if (!c9A())
                {
                    a4WH.H4pP placement = default(a4WH.H4pP);
                    a4WH.y4ah(R9R().XVV(), ref placement);
                    originalRect = placement.i4pE;
                }
                // The constructor loads settings once. After t1e clears the flag they are read
                // again here.
                if (!settingsLoaded)
                {
                    LoadSettings();
                }
                if (K9W() != null)
                {
                    return;
                }
                SetShrinkBoxItem(new rUX(this) { Topmost = B96() });
                // A minimumSize of 0 means no view has been built yet, so the default size seeds
                // the square minimum. Later rebuilds reuse the last pipWidth.
                if (minimumSize == 0d)
                {
                    K9W().Width = K9W().Height = BriroTix.Settings.mqb().Features.Shrink.ShrinkDefaultSize;
                    minimumSize = K9W().Width;
                    minWidth = minHeight = K9W().Width;
                }
                else
                {
                    K9W().Width = K9W().Height = pipWidth;
                }
                pipMonitorInfo = R9R().fkY().Info.Y45Y();
                // The stored PiP position only holds for the monitor it was saved on. A different
                // monitor handle drops it, so the view is centred again.
                if (lastMonitorHandle != IntPtr.Zero && lastMonitorHandle != R9R().bkq())
                {
                    hasPipPosition = false;
                    SetOriginalTop(0);
                    SetOriginalLeft(0);
                    lastMonitorHandle = R9R().bkq();
                }
                // A crop saved at another monitor scale no longer matches the content, so the crop
                // is dropped and the PiP is resized to the window's ratio. For example, pipWidth
                // 400 with VwC 900 and vwy 1600 gives pipHeight 225.
                if (cropMonitor != null && !Cdm.PdF.wdi(cropMonitor.yCv(), R9R().fkY().yCv()))
                {
                    SetCropEnabled(false);
                    if (pipWidth > pipHeight)
                    {
                        pipHeight = (int)(pipWidth * ((double)R9R().VwC() / R9R().vwy()));
                    }
                    else
                    {
                        pipWidth = (int)(pipHeight * ((double)R9R().vwy() / R9R().VwC()));
                    }
                    cropLeft = cropRight = cropTop = cropBottom = 0;
                    SaveCropProps();
                }
                if (c9A())
                {
                    LoadWindowProps();
                    P1i();
                    R9R().NQM();
                    ResetInvalidCrop();
                    SetOriginalHidden(true);
                }
                else if (placeOverCrop)
                {
                    // Puts the PiP exactly over the cropped area on screen. Crop values are scaled
                    // by the monitor's yCv() and offset from Bwo()/iwE().
                    pipWidth = W4WA.J4WS((cropRight - cropLeft) * R9R().fkY().yCv());
                    pipHeight = W4WA.B4WP((cropBottom - cropTop) * R9R().fkY().yCv());
                    pipLeft = W4WA.J4WS(R9R().Bwo() + cropLeft * R9R().fkY().yCv());
                    pipTop = W4WA.B4WP(R9R().iwE() + cropTop * R9R().fkY().yCv());
                    SetOriginalLeft(R9R().GwN());
                    SetOriginalTop(R9R().SwS());
                    SetOriginalWidth(R9R().ow7());
                    SetOriginalHeight(R9R().zw0());
                    hasPipPosition = true;
                }
                else if (placeAtDefault)
                {
                    FitInitialSize();
                    ResetInvalidCrop();
                    // A saved position is kept only if its rectangle still lies on a monitor. The
                    // MONITOR_DEFAULTTONULL lookup returns zero when it does not.
                    bool recenter = !hasPipPosition;
                    if (!recenter)
                    {
                        a4WH.c4pO pipRect = new a4WH.c4pO((int)W4WA.p4Wp(pipLeft), (int)W4WA.a4Wx(pipTop), (int)W4WA.p4Wp(pipLeft + pipWidth), (int)W4WA.a4Wx(pipTop + pipHeight));
                        if (a4WH.W4Wj(ref pipRect, a4WH.p455.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
                        {
                            recenter = true;
                        }
                    }
                    if (recenter)
                    {
                        CenterOnOriginalWindow();
                        hasPipPosition = true;
                    }
                    SetOriginalLeft(R9R().GwN());
                    SetOriginalTop(R9R().SwS());
                    SetOriginalWidth(R9R().ow7());
                    SetOriginalHeight(R9R().zw0());
                }
                UpdateMinimumSize();
                // When the two monitor origins differ, the PiP is shifted by their difference and
                // then clamped inside the source monitor. For example, source at 0, PiP monitor at
                // 1920, pipLeft 2500 gives 580.
                if (pipMonitorInfo.X45Z.Left != sourceMonitorInfo.X45Z.Left || pipMonitorInfo.X45Z.Top != sourceMonitorInfo.X45Z.Top)
                {
                    a4WH.c4pO sourceBounds = W4WA.s4W5(sourceMonitorInfo.X45Z);
                    a4WH.c4pO pipBounds = W4WA.s4W5(pipMonitorInfo.X45Z);
                    pipLeft += sourceBounds.Left - pipBounds.Left;
                    pipTop += sourceBounds.Top - pipBounds.Top;
                    if (pipLeft < sourceBounds.Left)
                    {
                        pipLeft = sourceBounds.Left;
                    }
                    if (pipTop < sourceBounds.Top)
                    {
                        pipTop = sourceBounds.Top;
                    }
                    if (pipLeft + pipWidth > sourceBounds.Right)
                    {
                        pipLeft = sourceBounds.Right - pipWidth;
                    }
                    if (pipTop + pipHeight > sourceBounds.Bottom)
                    {
                        pipTop = sourceBounds.Bottom - pipHeight;
                    }
                }
                if (!K9W().SU7(pipLeft, pipTop, pipWidth, pipHeight, out error))
                {
                    // Clearing the box leaves K9W() null, so a later T1q call can build it again.
                    K9W().Close();
                    SetShrinkBoxItem(null);
                    if (onError != null)
                    {
                        onError(error);
                    }
                    return;
                }
                lastPipLeft = (int)K9W().Left;
                lastPipTop = (int)K9W().Top;
                if (!e9P())
                {
                    bool livePreview = r9s();
                    // A restored window was already hidden in an earlier session. A live hide can
                    // fail (transparency not applied), and then it falls back to the minimized
                    // hide.
                    if (!c9A())
                    {
                        if (livePreview)
                        {
                            livePreview = HideOriginalWindowLive(false);
                            SetLivePreview(livePreview);
                        }
                        if (!livePreview)
                        {
                            HideOriginalWindowMinimized();
                        }
                    }
                }
                else
                {
                    // With the original left visible, only its maximized state is recorded, for
                    // later restores.
                    wasMaximized = (R9R().WindowStyle & WS_MAXIMIZE) != 0u;
                }
                if (o6b())
                {
                    w1O();
                }
                if (k6s())
                {
                    H1T();
                    if (R66())
                    {
                        u12();
                    }
                }
                if (r9s() && I9u())
                {
                    J1y(null, null);
                }
                // The box is registered only after every step succeeded, so shrinkBoxes never
                // holds a view that failed to build.
                shrinkBoxes.Add(K9W());
                if (R9R().OjD())
                {
                    trackedShrinkBoxes.Add(K9W());
                }
                SetRestoring(false);
                // From here on FitToSourceRatio keeps the PiP's own longer side instead of the
                // source's.
                SetFirstLayout(false);
                if (onSuccess != null)
                {
                    onSuccess();
                }
            }
            catch (Exception ex)
            {
                log.ErrorAndNotify(string.Format("Got error while trying to enable shrink mode. Reverting. Exception: {0}", ex), false);
                // The original is shown before the teardown so it is not left hidden or
                // transparent.
                w1G();
                O1a(false, false, true);
                if (onError != null)
                {
                    onError(ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Applies each global setting that differs from this view's current state. Every step
        /// except the last needs an open PiP.
        /// </summary>
        public void H1l()
        {
            if (k6s() != BriroTix.Settings.mqb().Features.Shrink.ShowTitlebar)
            {
                if (BriroTix.Settings.mqb().Features.Shrink.ShowTitlebar)
                {
                    H1T();
                }
                else
                {
                    F1Y();
                }
            }
            if (R66() != BriroTix.Settings.mqb().Features.Shrink.AlwaysShowTitleBar)
            {
                if (BriroTix.Settings.mqb().Features.Shrink.AlwaysShowTitleBar)
                {
                    u12();
                }
                else
                {
                    o1Z();
                }
            }
            if (A6L() != BriroTix.Settings.mqb().Features.Shrink.EnableSmartDrag)
            {
                if (BriroTix.Settings.mqb().Features.Shrink.EnableSmartDrag)
                {
                    r1C();
                }
                else
                {
                    u1v();
                }
            }
            if (r9s() != BriroTix.Settings.mqb().Features.Shrink.EnableLivePreview)
            {
                if (BriroTix.Settings.mqb().Features.Shrink.EnableLivePreview)
                {
                    u1J();
                }
                else
                {
                    Q1H();
                }
            }
            if (e9P() != BriroTix.Settings.mqb().Features.Shrink.ShowOriginalWindow)
            {
                if (BriroTix.Settings.mqb().Features.Shrink.ShowOriginalWindow)
                {
                    w1G();
                }
                else
                {
                    j10();
                }
            }
            B6x(BriroTix.Settings.mqb().Features.Shrink.EnableInteractReadMode);
        }

        public void H1T()
        {
            W61(true);
            K9W().dUY();
        }

        public void F1Y()
        {
            W61(false);
            K9W().xU2();
        }

        public void u12()
        {
            SetAlwaysShowTitleBar(true);
            K9W().PUZ();
        }

        public void o1Z()
        {
            SetAlwaysShowTitleBar(false);
            K9W().qUO();
        }

        /// <summary>
        /// The queued action waits two seconds before attaching. It then checks h49K() and the PiP
        /// again.
        /// </summary>
        public void w1O()
        {
            d4ee.h4eS();
            cBa.LBG(new Action(AttachAutoPosition), "UHBLB", true, null);
        }

        public void N1c()
        {
            cBa.LBG(new Action(DetachAutoPosition), "BJ42N", true, null);
        }

        public void X1g()
        {
            if (!u9G())
            {
                return;
            }
            w1G();
            F9x(true);
        }

        public void E1R()
        {
            if (u9G())
            {
                return;
            }
            j10();
            F9x(false);
        }

        /// <summary>
        /// pipMoved tells the crop layout code to keep the position the user dragged to instead of
        /// the saved one.
        /// </summary>
        public void B1n()
        {
            if (K6N())
            {
                R9R().aQc();
                SaveCropLayout();
            }
            if (K9W() != null)
            {
                if (lastPipLeft != (int)K9W().Left || lastPipTop != (int)K9W().Top)
                {
                    lastPipLeft = (int)K9W().Left;
                    lastPipTop = (int)K9W().Top;
                    pipMoved = true;
                }
            }
        }

        public void M1A()
        {
            if (TM4 == null)
            {
                return;
            }
            a4WH.c4pO rect = default(a4WH.c4pO);
            a4WH.y4aY(K9W().yLe(), ref rect);
            TM4.S4Zd(rect.Left);
            TM4.m4Zv(rect.Top);
            TM4.C418(rect.Left);
            TM4.V41v(rect.Top);
            TM4.u41r(rect.Right - rect.Left);
            TM4.g41Q(rect.Bottom - rect.Top);
        }

        /// <summary>
        /// An empty state is returned when the monitor scale has changed by more than 0.01, or when
        /// an active crop extends beyond the current source size.
        /// </summary>
        public FJS p13()
        {
            if (cropMonitor != null && Math.Abs(R9R().fkY().yCv() - cropMonitor.yCv()) > 0.01)
            {
                return new FJS(null);
            }
            if (isCropEnabled)
            {
                if (cropRight > R9R().vwy() || cropBottom > R9R().VwC())
                {
                    return new FJS(null);
                }
            }
            FJS cropState = new FJS(null);
            cropState.gJ7(isCropEnabled);
            cropState.bJ0(cropLeft);
            cropState.MJo(cropTop);
            cropState.TJE(cropRight);
            cropState.NJ9(cropBottom);
            return cropState;
        }

        /// <summary>
        /// Size and minimums are saved only while no crop window is open, so U1k can return to the
        /// size from before editing.
        /// </summary>
        private void SaveCropLayout()
        {
            if (K6N() && K9W() != null)
            {
                savedLeft = K9W().Left;
                savedTop = K9W().Top;
                if (!Y6p())
                {
                    savedWidth = pipWidth;
                    savedHeight = pipHeight;
                    savedMinWidth = minWidth;
                    savedMinHeight = minHeight;
                }
            }
        }

        /// <summary>
        /// A hidden PiP has no meaningful geometry, so the cached values are left untouched.
        /// </summary>
        public void E1W()
        {
            if (!K9W().IsVisible)
            {
                return;
            }
            pipLeft = K9W().Left;
            pipTop = K9W().Top;
            pipWidth = K9W().Width;
            pipHeight = K9W().Height;
        }

        /// <summary>
        /// Tears down the PiP and brings back the original. The PiP's geometry, monitor and opacity
        /// are read before Close, because K9W() is null afterwards.
        /// </summary>
        public void O1a(bool minimizeOriginal = false, bool closeWindowItem = false, bool restoreOriginal = true)
        {
            byte? opacity = null;
            if (K9W() != null)
            {
                if (d4ee.y4qQ() != null)
                {
                    d4ee.y4qQ().z41f(K9W());
                }
                TM4 = null;
                E1W();
                pipMonitorInfo = K9W().CurrentMonitorInfoEx.Y45Y();
                lastMonitorHandle = K9W().CurrentMonitorHandle;
                shrinkBoxes.Remove(K9W());
                if (R9R().OjD())
                {
                    trackedShrinkBoxes.Remove(K9W());
                }
                if (g9L())
                {
                    // The PiP's current opacity is carried over to the original only when
                    // restoreOpacity is set.
                    opacity = K47g.p47W(K9W().yLe());
                }
                K9W().Close();
                SetShrinkBoxItem(null);
            }
            // The hook is removed even when no PiP window exists, so a failed build does not leave
            // it installed.
            if (z6F())
            {
                Nbn.gbN(windowThreadId);
                SetHookInstalled(false);
            }
            // Nothing is done to the original or its stored properties unless BVh() is true.
            if (R9R().BVh())
            {
                // A hidden original has to be un-hidden. Otherwise only the opacity and the window
                // state are applied.
                if (u9G())
                {
                    if (minimizeOriginal)
                    {
                        RestoreOriginalWindow();
                    }
                    else
                    {
                        w1G();
                    }
                    if (opacity.HasValue)
                    {
                        R9R().QV3(opacity.Value, null, null);
                    }
                }
                else
                {
                    if (opacity.HasValue)
                    {
                        R9R().QV3(opacity.Value, null, null);
                    }
                    if (minimizeOriginal)
                    {
                        a4WH.W4a0(R9R().XVV(), 6);
                    }
                    else if (restoreOriginal)
                    {
                        R9R().lQa();
                    }
                }
                // The stored values are removed only once the original is restored, so a session
                // that ends early can still be recovered from them.
                RemoveWindowProps();
            }
            if (closeWindowItem)
            {
                R9R().YQQ(false, false);
            }
        }

        /// <summary>
        /// With the ratio locked, the PiP's minimum size follows the crop or the source ratio. For
        /// example, a crop of 800x200 with minWidth 150 gives MinHeight 37.5. Unlocked, the minimum
        /// is a square of minimumSize.
        /// </summary>
        private void UpdateMinimumSize(bool? useCrop = null)
        {
            if (O9b())
            {
                if (useCrop ?? K6N())
                {
                    int xSize = cropRight - cropLeft;
                    int ySize = cropBottom - cropTop;
                    // An empty or inverted crop is logged, and the minimum size from before stays
                    // in place.
                    if (xSize <= 0 || ySize <= 0)
                    {
                        log.WarnMessage(string.Format("Invalid xSize and/or ySize: {0},{1}. cropRight,cropLeft,cropBottom,cropTop: {2},{3},{4},{5}", xSize, ySize, cropRight, cropLeft, cropBottom, cropTop));
                        return;
                    }
                    if (xSize >= ySize)
                    {
                        K9W().MinHeight = (double)ySize / xSize * minWidth;
                        K9W().MinWidth = minWidth;
                        return;
                    }
                    K9W().MinWidth = (double)xSize / ySize * minHeight;
                    K9W().MinHeight = minHeight;
                    return;
                }
                R9R().NQM();
                UpdateMinimumSizeFromReference(R9R().vwy(), R9R().VwC());
                return;
            }
            K9W().MinHeight = K9W().MinWidth = minimumSize;
        }

        /// <summary>
        /// The shorter reference side gets minimumSize and the longer one grows. For example,
        /// 1600x900 with minimumSize 150 gives 266.7x150. The resulting minimums are cached in
        /// minWidth/minHeight for the crop math.
        /// </summary>
        private void UpdateMinimumSizeFromReference(double referenceXSize, double referenceYSize)
        {
            if (referenceXSize <= 0d || referenceYSize <= 0d)
            {
                log.WarnMessage(string.Format("Invalid referenceXSize and/or referenceYSize: {0},{1}", referenceXSize, referenceYSize));
                return;
            }
            if (O9b())
            {
                double newMinimumYSize, newMinimumXSize;
                if (referenceXSize >= referenceYSize)
                {
                    newMinimumYSize = minimumSize;
                    newMinimumXSize = referenceXSize / referenceYSize * minimumSize;
                }
                else
                {
                    newMinimumXSize = minimumSize;
                    newMinimumYSize = referenceYSize / referenceXSize * minimumSize;
                }
                SetMinimumSize(newMinimumXSize, newMinimumYSize);
            }
            else
            {
                K9W().MinHeight = K9W().MinWidth = minimumSize;
            }
            minHeight = K9W().MinHeight;
            minWidth = K9W().MinWidth;
        }

        /// <summary>
        /// Scales both sides up so the smaller one reaches minimumSize. For example, 100x50 with
        /// minimum 150 uses scale 3 and gives 300x150.
        /// </summary>
        private void SetMinimumSize(double newMinimumXSize, double newMinimumYSize)
        {
            if (newMinimumXSize <= 0d || newMinimumYSize <= 0d)
            {
                log.WarnMessage(string.Format("Invalid newMinimumXSize and/or newMinimumYSize: {0},{1}", newMinimumXSize, newMinimumYSize));
                return;
            }
            if (newMinimumXSize < minimumSize || newMinimumYSize < minimumSize)
            {
                double scale = minimumSize / (newMinimumXSize < newMinimumYSize ? newMinimumXSize : newMinimumYSize);
                newMinimumXSize *= scale;
                newMinimumYSize *= scale;
            }
            K9W().MinHeight = newMinimumYSize;
            K9W().MinWidth = newMinimumXSize;
        }

        /// <summary>
        /// Nothing is fitted when the ratio is not locked and a size is already known.
        /// </summary>
        private void FitInitialSize()
        {
            if (!O9b() && l9d() != 0 && m9v() != 0)
            {
                return;
            }
            if (K6N())
            {
                ApplyCropLayout(true, true);
                SaveCropLayout();
                return;
            }
            FitToSourceRatio();
        }

        /// <summary>
        /// Ignored while nhA() is true. Otherwise the stored size follows the source, and the PiP
        /// is refitted or its crop rechecked.
        /// </summary>
        public void I1P()
        {
            log.Info(string.Format("Handling HandleSourceWindowSizeChanged. IsMinimizedStyle: {0}, KeepResizeRatio: {1}, IsCropEnabled: {2}, XS+YS: {3},{4}", R9R().nhA(), O9b(), K6N(), R9R().ow7(), R9R().zw0()));
            if (R9R().nhA())
            {
                return;
            }
            SetOriginalWidth(R9R().ow7());
            SetOriginalHeight(R9R().zw0());
            if (O9b())
            {
                if (K6N())
                {
                    ApplyCropLayout(true, true);
                    SaveCropLayout();
                }
                else
                {
                    FitToSourceRatio();
                }
            }
            else
            {
                R9R().NQM();
                ResetInvalidCrop();
            }
            K9W()?.fU0(false, false);
        }

        /// <summary>
        /// Centres the PiP on the original window. If another PiP has the same whole-number
        /// position, both axes move by 20. The scan restarts after each move, because the new spot
        /// may hit a box that was already checked.
        /// </summary>
        private void CenterOnOriginalWindow()
        {
            pipLeft = W4WA.J4WS(R9R().GwN() + R9R().ow7() / 2) - pipWidth / 2d;
            pipTop = W4WA.J4WS(R9R().SwS() + R9R().zw0() / 2) - pipHeight / 2d;
            bool moved;
            do
            {
                moved = false;
                foreach (rUX other in shrinkBoxes)
                {
                    if (other != K9W() && (int)pipLeft == (int)other.Left && (int)pipTop == (int)other.Top)
                    {
                        pipLeft += 20d;
                        pipTop += 20d;
                        moved = true;
                        break;
                    }
                }
            } while (moved);
        }

        public void j10()
        {
            if (r9s())
            {
                HideOriginalWindowLive(true);
                return;
            }
            HideOriginalWindowMinimized();
        }

        /// <summary>
        /// Shows the hidden original again. If the PiP sits on another monitor than the source, the
        /// original is moved to the PiP's monitor first.
        /// </summary>
        public void w1G()
        {
            bool monitorChanged = false;
            if (sourceMonitorInfo.X45Z.Left != pipMonitorInfo.X45Z.Left || sourceMonitorInfo.X45Z.Top != pipMonitorInfo.X45Z.Top)
            {
                // K47g.Y478 places the original's rectangle on the PiP's monitor. The width and
                // height are kept and only the origin changes.
                a4WH.Y45p position = K47g.Y478(new a4WH.c4pO(pipMonitorInfo.X45Z.Left, pipMonitorInfo.X45Z.Top, pipMonitorInfo.X45Z.Right, pipMonitorInfo.X45Z.Bottom), originalRect);
                originalRect = new a4WH.c4pO(position.C457, position.M45P, position.C457 + (originalRect.Right - originalRect.Left), position.M45P + (originalRect.Bottom - originalRect.Top));
                if (wasMaximized)
                {
                    // For a maximized window only the origin moves, by the offset between the two
                    // monitors.
                    SetOriginalLeft(a9F() + (pipMonitorInfo.X45Z.Left - sourceMonitorInfo.X45Z.Left));
                    SetOriginalTop(L9I() + (pipMonitorInfo.X45Z.Top - sourceMonitorInfo.X45Z.Top));
                }
                else
                {
                    SetOriginalLeft(position.C457);
                    SetOriginalTop(position.M45P);
                    // Clamped to the U45O bounds of the PiP's monitor. An overflow on the right or
                    // bottom shrinks the size instead of moving the window.
                    if (a9F() < pipMonitorInfo.U45O.Left)
                    {
                        SetOriginalLeft(pipMonitorInfo.U45O.Left);
                    }
                    if (L9I() < pipMonitorInfo.U45O.Top)
                    {
                        SetOriginalTop(pipMonitorInfo.U45O.Top);
                    }
                    if (a9F() + l9d() > pipMonitorInfo.U45O.Right)
                    {
                        SetOriginalWidth(pipMonitorInfo.U45O.Right - a9F());
                    }
                    if (L9I() + m9v() > pipMonitorInfo.U45O.Bottom)
                    {
                        SetOriginalHeight(pipMonitorInfo.U45O.Bottom - L9I());
                    }
                }
                monitorChanged = true;
            }
            // The live-hidden original was never minimized, so it only needs to be moved back and
            // made opaque again.
            if (r9s())
            {
                K47g.T479(R9R().XVV(), a9F(), L9I());
                K47g.Q470(R9R().XVV(), 4u, true);
                if (wasMaximized)
                {
                    a4WH.z4aT(R9R().XVV(), IntPtr.Zero, originalRect.Left, originalRect.Top, originalRect.Right - originalRect.Left, originalRect.Bottom - originalRect.Top, 0);
                    a4WH.W4a0(R9R().XVV(), 3);
                }
                else if ((K47g.B47E(R9R().XVV()) & WS_MINIMIZE) != 0u)
                {
                    K47g.T479(R9R().XVV(), a9F(), L9I());
                }
                // Uses full opacity unless the item has its own opacity (Uhk()), in which case
                // Fj4() is used.
                byte opacity = (byte)(!R9R().Uhk() ? 255 : R9R().Fj4());
                K47g.f47x(R9R().XVV(), opacity);
                SetOriginalTransparent(false);
                if (R9R().njz())
                {
                    K47g.e47r(R9R().XVV(), true);
                }
                a4WH.q4av(R9R().XVV());
            }
            else
            {
                // A minimized original is moved by rewriting its placement. In the maximized case
                // the m4pt origin comes from the stored left/top.
                if (monitorChanged)
                {
                    a4WH.H4pP placement = default(a4WH.H4pP);
                    a4WH.y4ah(R9R().XVV(), ref placement);
                    placement.i4pE = originalRect;
                    if (wasMaximized)
                    {
                        placement.m4pt.C457 = a9F();
                        placement.m4pt.M45P = L9I();
                    }
                    else
                    {
                        placement.m4pt.C457 += pipMonitorInfo.X45Z.Left - sourceMonitorInfo.X45Z.Left;
                        placement.m4pt.M45P += pipMonitorInfo.X45Z.Top - sourceMonitorInfo.X45Z.Top;
                    }
                    a4WH.T4aj(R9R().XVV(), ref placement);
                }
                if (!K47g.Q470(R9R().XVV(), 5u, false))
                {
                    a4WH.W4a0(R9R().XVV(), 5);
                }
                if (wasMaximized)
                {
                    if (!K47g.Q470(R9R().XVV(), 3u, false))
                    {
                        a4WH.W4a0(R9R().XVV(), 3);
                    }
                }
                else if (!K47g.Q470(R9R().XVV(), 9u, false))
                {
                    a4WH.W4a0(R9R().XVV(), 9);
                }
                if (R9R().njz())
                {
                    K47g.e47r(R9R().XVV(), true);
                }
                byte opacity = (byte)(!R9R().Uhk() ? 255 : R9R().Fj4());
                K47g.f47x(R9R().XVV(), opacity);
                a4WH.q4av(R9R().XVV());
            }
            // Runs on every path, including a failed restore step.
            SetOriginalHidden(false);
        }

        /// <summary>
        /// False when the original's opacity is 2 or less, when it should have a taskbar button but
        /// W47B() says no, or when S1I holds.
        /// </summary>
        public bool e1D()
        {
            if (K47g.p47W(R9R().XVV()) <= 2)
            {
                return false;
            }
            if (R9R().njz() && !K47g.W47B(R9R().XVV()))
            {
                return false;
            }
            if (S1I(R9R()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both values used here are at or under the threshold of 2 in e1D. Skipped when the
        /// original is shown or already in the asked state.
        /// </summary>
        public void o1o(bool transparent)
        {
            if (!u9G())
            {
                return;
            }
            if (transparent == P6G())
            {
                return;
            }
            K47g.f47x(R9R().XVV(), (byte)(transparent ? 0 : 1));
            SetOriginalTransparent(transparent);
        }

        /// <summary>
        /// Does nothing when the original already sits at (0, 0).
        /// </summary>
        public void C1b()
        {
            a4WH.c4pO rect = default(a4WH.c4pO);
            a4WH.y4aY(R9R().XVV(), ref rect);
            if (rect.Left == 0 && rect.Top == 0)
            {
                return;
            }
            log.Info(string.Format("Moving the original window to non-offscreen position on the monitor where the shrink is: {0}, {1}", pipMonitorInfo.U45O.Left, pipMonitorInfo.U45O.Top));
            a4WH.z4aT(R9R().XVV(), IntPtr.Zero, 0, 0, 0, 0, 1045);
        }

        public void Q1t()
        {
            K9W()?.DU8();
        }

        /// <summary>
        /// Only with live preview and mouse interaction. A window that moved is reported to the PiP
        /// at idle priority and left where it is for this round. One that stayed put is pushed back
        /// to the hidden spot.
        /// </summary>
        private void SyncOriginalPosition()
        {
            if (!u9G())
            {
                return;
            }
            a4WH.c4pO rect = default(a4WH.c4pO);
            if (!a4WH.y4aY(R9R().XVV(), ref rect))
            {
                return;
            }
            if (r9s() && I9u())
            {
                if (rect.Left != lastOriginalRect.Left || rect.Top != lastOriginalRect.Top || rect.Right != lastOriginalRect.Right || rect.Bottom != lastOriginalRect.Bottom)
                {
                    lastOriginalRect.Left = rect.Left;
                    lastOriginalRect.Top = rect.Top;
                    lastOriginalRect.Right = rect.Right;
                    lastOriginalRect.Bottom = rect.Bottom;
                    cBa.xBP(new Action(() => K9W()?.lUS(rect)), "8O5LF", false, DispatcherPriority.ApplicationIdle);
                    return;
                }
                X9e(rect);
            }
        }

        public void e1s()
        {
            SyncOriginalPosition();
            if (K9W() != null)
            {
                cBa.xBP(new Action(RefreshShrinkBox), "Z7OKX", false, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Hides the original by making it fully transparent and parking it near the hidden spot,
        /// so a live thumbnail can still be drawn. Returns false only when the opacity call fails,
        /// so the caller can fall back to minimizing.
        /// </summary>
        private bool HideOriginalWindowLive(bool fromHidden = false)
        {
            // A failure to remove the taskbar button is only logged. The hide still goes ahead.
            if (!K47g.e47r(R9R().XVV(), false))
            {
                log.WarnMessage("Failed to remove taskbar button from the window");
            }
            if (!K47g.f47x(R9R().XVV(), 0))
            {
                log.ErrorAndNotify("Win32Wrapper.SetWindowOpacity failed", false);
                return false;
            }
            SetOriginalTransparent(true);
            // When coming from an already hidden state, the stored wasMaximized and originalRect
            // from the first hide are kept.
            if (!fromHidden)
            {
                wasMaximized = (R9R().WindowStyle & WS_MAXIMIZE) != 0u;
                if (wasMaximized)
                {
                    a4WH.W4a0(R9R().XVV(), 9);
                }
                a4WH.y4aY(R9R().XVV(), ref originalRect);
            }
            else
            {
                a4WH.W4a0(R9R().XVV(), 4);
            }
            IntPtr monitor = a4WH.W4Wj(ref originalRect, a4WH.p455.MONITOR_DEFAULTTONEAREST);
            a4WH.N45T monitorInfo = new a4WH.N45T();
            a4WH.d4Ww(monitor, monitorInfo);
            // A maximized window is sized to the U45O bounds of its nearest monitor, so the live
            // view matches its maximized layout.
            if (wasMaximized)
            {
                lastOriginalRect = monitorInfo.U45O.P4pc();
                a4WH.z4aT(R9R().XVV(), IntPtr.Zero, lastOriginalRect.Left, lastOriginalRect.Top, lastOriginalRect.Right - lastOriginalRect.Left, lastOriginalRect.Bottom - lastOriginalRect.Top, 0);
            }
            else
            {
                lastOriginalRect = originalRect.P4pc();
            }
            SetLivePreview(true);
            // Must be set before asQ, which stores nothing while the original is not marked
            // hidden.
            SetOriginalHidden(true);
            // Computes the hidden spot from this window's monitor, then r9K moves the original
            // there.
            P1i();
            r9K();
            asQ();
            return true;
        }

        private void HideOriginalWindowMinimized()
        {
            // wasMaximized is read again only when mhF() is false.
            if (!R9R().mhF())
            {
                wasMaximized = (R9R().WindowStyle & WS_MAXIMIZE) != 0u;
            }
            // The K47g call is tried first. The direct call is used only when it reports failure.
            if (!K47g.Q470(R9R().XVV(), 6u, false))
            {
                a4WH.W4a0(R9R().XVV(), 6);
            }
            a4WH.W4a0(R9R().XVV(), 0);
            SetLivePreview(false);
            SetOriginalHidden(true);
            asQ();
        }

        private void RestoreOriginalPlacement()
        {
            if (r9s())
            {
                if (wasMaximized)
                {
                    a4WH.z4aT(R9R().XVV(), IntPtr.Zero, originalRect.Left, originalRect.Top, originalRect.Right - originalRect.Left, originalRect.Bottom - originalRect.Top, 0);
                    a4WH.W4a0(R9R().XVV(), 3);
                    return;
                }
                a4WH.z4aT(R9R().XVV(), IntPtr.Zero, a9F(), L9I(), l9d(), m9v(), 0);
                a4WH.W4a0(R9R().XVV(), 6);
                return;
            }
            K47g.T479(R9R().XVV(), a9F(), L9I());
            a4WH.W4a0(R9R().XVV(), wasMaximized ? 3 : 6);
        }

        /// <summary>
        /// Puts the original back, sends it message 16 and waits one second on a helper thread. The
        /// caller is blocked for that time by Join. If the window still exists, it is moved back to
        /// where it was and the user is told it refused.
        /// </summary>
        public void p1M()
        {
            log.Info("Close window event");
            a4WH.c4pO originalPosition = default(a4WH.c4pO);
            // Only a live-hidden original has a meaningful spot to return to. Otherwise
            // originalPosition stays at zero.
            if (r9s())
            {
                a4WH.y4aY(R9R().XVV(), ref originalPosition);
            }
            RestoreOriginalPlacement();
            a4WH.K4aB(R9R().XVV(), 16, IntPtr.Zero, IntPtr.Zero);
            Thread thread = new Thread(() =>
            {
                Thread.Sleep(1000);
                if (K47g.T476(R9R().XVV()))
                {
                    if (r9s())
                    {
                        K47g.T479(R9R().XVV(), originalPosition.Left, originalPosition.Top);
                    }
                    log.Info(string.Format("Window {0} refused to close", R9R()));
                    YA.K45().TWG(Tx.Text("Window refused to close"), null, null, null);
                }
            }) { Name = string.Format("Close window thread for {0}", R9R()) };
            thread.Start();
            thread.Join();
        }

        private void RestoreOriginalWindow()
        {
            RestoreOriginalPlacement();
            if (R9R().njz())
            {
                K47g.e47r(R9R().XVV(), true);
            }
            if ((K47g.B47E(R9R().XVV()) & WS_MAXIMIZE) == 0u)
            {
                K47g.Q470(R9R().XVV(), 9u, true);
            }
            K47g.Q470(R9R().XVV(), 6u, true);
            K47g.f47x(R9R().XVV(), R9R().Uhk() ? R9R().Fj4() : (byte)255);
            SetOriginalTransparent(false);
        }

        public void v1L()
        {
            log.Info("Minimize other windows event");
            d4ee.B4qo(R9R());
        }

        /// <summary>
        /// Rebuilds the PiP in live mode. placeAtDefault is false so T1q keeps the geometry
        /// captured during teardown.
        /// </summary>
        public void u1J()
        {
            log.Info("Enable live preview event");
            O1a(false, false, true);
            R9R().YQQ(false, true);
            SetLivePreview(true);
            T1q(new Action(OnReshrinkSucceeded), new Action<string>(OnReshrinkFailed), false, false);
        }

        /// <summary>
        /// Needs an open PiP, since K9W() is used without a null check.
        /// </summary>
        public void Q1H()
        {
            log.Info("Disable live preview event");
            if (A6L())
            {
                u1v();
            }
            if (I9u())
            {
                u1v();
            }
            RestoreOriginalWindow();
            a4WH.W4a0(R9R().XVV(), 0);
            SetLivePreview(false);
            K9W().sUa();
        }

        public void N1F()
        {
            SetKeepResizeRatio(true);
            if (K6N())
            {
                ApplyCropLayout(true, true);
                SaveCropLayout();
            }
            else
            {
                FitToSourceRatio();
            }
            K9W()?.fU0(false, false);
        }

        public void D1m()
        {
            SetKeepResizeRatio(false);
            UpdateMinimumSize();
        }

        public static bool h1f(string processName)
        {
            return shrinkBoxes.Any(shrinkBoxItem => processName == shrinkBoxItem.SUh().R9R().Hwe());
        }

        /// <summary>
        /// A window at 0.15 or less counts for this check.
        /// </summary>
        public static bool S1I(Bu8 windowItem)
        {
            return K47g.C47V(windowItem.XVV()) <= 0.15;
        }

        public void P1i()
        {
            // These fields are static, so the last window to call P1i decides the hidden spot for
            // every instance.
            hiddenLeft = R9R().fkY().Info.X45Z.Left - 1;
            hiddenBottom = R9R().fkY().Info.X45Z.Bottom - 1;
        }

        /// <summary>
        /// Runs at idle priority. Without h49K() only Ry5.Byb() is called. The hook is installed
        /// once per window thread, and a failure leaves z6F() false.
        /// </summary>
        public void J1y(Action onDone = null, Action onFailed = null)
        {
            cBa.xBP(new Action(() =>
            {
                if (!YA.v4G().h49K())
                {
                    Ry5.Byb();
                    return;
                }
                SetMouseInteract(true);
                if (A6L() && BriroTix.Settings.mqb().Features.Shrink.ShowMouseInteractTipDialog)
                {
                    pJg.gJn();
                }
                K9W()?.GUW();
                if (!z6F())
                {
                    int processId = R9R().uwT();
                    windowThreadId = a4WH.o4a1(R9R().XVV(), ref processId);
                    SetHookInstalled(Nbn.Mb3(windowThreadId));
                    if (!z6F())
                    {
                        log.WarnMessage(string.Format("Failed InstallHookIfNeeded(windowThreadId). for window thread id {0}", windowThreadId));
                    }
                }
                onDone?.Invoke();
            }), "LSOYM", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Does nothing until both a window thread id and a nonzero Nbn.bbW() exist.
        /// </summary>
        public void i1d()
        {
            if (windowThreadId == 0u)
            {
                return;
            }
            if (Nbn.bbW() == 0u)
            {
                return;
            }
            a4WH.u4S0(windowThreadId, Nbn.bbW(), UIntPtr.Zero, R9R().XVV());
        }

        public void Q18()
        {
            if (windowThreadId == 0u)
            {
                return;
            }
            if (Nbn.bbW() == 0u)
            {
                return;
            }
            a4WH.u4S0(windowThreadId, Nbn.bbW(), UIntPtr.Zero, IntPtr.Zero);
        }

        public void r1C()
        {
            log.Info("Enable smart drag event");
            S6J(true);
            if (I9u() && BriroTix.Settings.mqb().Features.Shrink.ShowMouseInteractTipDialog)
            {
                pJg.gJn();
            }
        }

        public void u1v()
        {
            log.Info("Disable smart drag event");
            S6J(false);
        }

        /// <summary>
        /// The hook is removed at once, while the PiP update is queued for idle time.
        /// </summary>
        public void e1B(Action onDone = null)
        {
            if (z6F())
            {
                Nbn.gbN(windowThreadId);
                SetHookInstalled(false);
            }
            cBa.xBP(new Action(() =>
            {
                SetMouseInteract(false);
                K9W()?.sUa();
                onDone?.Invoke();
            }), "TG95M", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Opens at most one crop window, and only while a PiP exists. With applyLayout the crop is
        /// turned off first so the whole source is shown while selecting.
        /// </summary>
        public void f1r(bool applyLayout = true, bool freshSelection = false, FJS cropState = null, bool useCurrentCrop = true)
        {
            if (!YA.v4G().h49K())
            {
                Ry5.Byb();
                return;
            }
            if (D95() != null)
            {
                return;
            }
            if (K9W() == null)
            {
                return;
            }
            R9R().aQc();
            SaveCropLayout();
            // The non-short-circuit & works the same here, since both operands are plain bools.
            if (cropState == null & useCurrentCrop)
            {
                cropState = p13();
            }
            SetCropWindow(new mbE(this, cropState, freshSelection) { Owner = K9W() });
            D95().Closing += OnCropWindowClosing;
            if (applyLayout)
            {
                c1V(K6N(), false);
            }
            D95().Show();
        }

        public void f1u(mbE window)
        {
            SetCropWindow(window);
            D95().Owner = K9W();
            D95().Closing += OnAttachedCropWindowClosing;
            K47g.c47L(window.jtB(), true, 0);
        }

        public void b1Q(bool apply)
        {
            if (D95() == null)
            {
                return;
            }
            D95().YE2(apply);
            D95().Close();
        }

        /// <summary>
        /// On a thumbnail failure the PiP is turned off through gQ8. SaveCropProps runs last so the
        /// stored values match the final state.
        /// </summary>
        public void c1V(bool fitToSource = false, bool resetCrop = false)
        {
            SetCropEnabled(false);
            if (K9W() != null)
            {
                if (fitToSource)
                {
                    FitToSourceRatio();
                }
                int errorCode = 0;
                if (K9W()?.OUG(out errorCode, true, false) != true)
                {
                    log.ErrorAndNotify(string.Format("DisableCropZoom: ShrinkBoxItem.DwmResizeThumbnail failed ({0}, {1}). Aborting", K9W() == null, errorCode), false);
                    YA.K45().TWG(string.Format("There was un unexpected error while updating the PiP thumbnail view ({0}, {1}). PiP was disabled", K9W() == null, errorCode), null, null, null);
                    R9R().gQ8(null, true, true);
                }
            }
            if (resetCrop)
            {
                cropLeft = cropRight = cropTop = cropBottom = 0;
            }
            SaveCropProps();
        }

        public void F1w()
        {
            if (!YA.v4G().h49K())
            {
                Ry5.Byb();
                return;
            }
            J1h(cropLeft, cropRight, cropTop, cropBottom, O9b(), true, true);
        }

        /// <summary>
        /// Stores a crop and turns cropping on. Left and top are clamped to at least 0, and right
        /// and bottom to at most vwy()/VwC(). For example, right 2000 with vwy 1920 becomes 1920.
        /// </summary>
        public void J1h(int left, int right, int top, int bottom, bool applyLayout = false, bool keepPipSize = true, bool refresh = false)
        {
            // The saved position is brought back only when the crop goes from off to on, so
            // re-applying an active crop does not snap the PiP back.
            bool wasDisabled = !isCropEnabled;
            isCropEnabled = true;
            cropLeft = left >= 0 ? left : 0;
            cropRight = right <= R9R().vwy() ? right : R9R().vwy();
            cropTop = top >= 0 ? top : 0;
            cropBottom = bottom <= R9R().VwC() ? bottom : R9R().VwC();
            // Records the monitor, so T1q and p13 can drop the crop once the scale changes.
            cropMonitor = R9R().fkY();
            if (applyLayout)
            {
                ApplyCropLayout(keepPipSize, wasDisabled);
            }
            if (refresh)
            {
                R9R().aQc();
            }
            if (K9W()?.fU0(false, false) == false)
            {
                log.ErrorAndNotify("SetCropState: ShrinkBoxItem?.DwmResizeThumbnail() failed", false);
            }
            SaveCropProps();
        }

        public void K1j()
        {
            if (K9W() == null)
            {
                return;
            }
            FitToSourceRatio();
            E1W();
            c1V(false, false);
        }

        /// <summary>
        /// An unusable state resets the PiP to the full window. Otherwise the minimums and size
        /// from before editing come back, at the current spot if the PiP was moved.
        /// </summary>
        public void U1k(FJS cropState)
        {
            if (!cropState.uJp())
            {
                K1j();
                return;
            }
            if (K9W() != null)
            {
                K9W().MinWidth = minWidth = savedMinWidth;
                K9W().MinHeight = minHeight = savedMinHeight;
                double left, top;
                if (pipMoved)
                {
                    left = K9W().Left;
                    top = K9W().Top;
                }
                else
                {
                    left = savedLeft;
                    top = savedTop;
                }
                K9W().lUb(left, top, savedWidth, savedHeight);
                E1W();
                if (K6N())
                {
                    R9R().aQc();
                }
            }
            J1h(cropState.qJx(), cropState.YJt(), cropState.uJD(), cropState.BJ1(), true, true, false);
            K9W()?.VU5();
        }

        /// <summary>
        /// Resizes the PiP to the source's ratio. On the first layout the shorter PiP side is kept
        /// and the longer one grows. Later the PiP's own longer side is kept.
        /// </summary>
        private void FitToSourceRatio()
        {
            if (K9W() == null)
            {
                return;
            }
            E1W();
            if (K6N())
            {
                R9R().aQc();
            }
            else
            {
                R9R().NQM();
            }
            if (R9R().vwy() <= 0 || R9R().VwC() <= 0)
            {
                log.WarnMessage(string.Format("Invalid WindowItem.DwmXSize and/or WindowItem.DwmYSiz: {0},{1}", R9R().vwy(), R9R().VwC()));
                return;
            }
            UpdateMinimumSizeFromReference(R9R().vwy(), R9R().VwC());
            double width = pipWidth;
            double height = pipHeight;
            // Q6I() is true only until the first successful T1q.
            bool fitByPip = !Q6I();
            // First layout: 300x300 with vwy 1600 and VwC 900 gives width 533.3, height 300.
            // Later: 400x300 gives height 225.
            if (Q6I() ? R9R().vwy() >= R9R().VwC() : pipWidth >= pipHeight)
            {
                if (fitByPip)
                {
                    height = pipWidth * R9R().VwC() / R9R().vwy();
                }
                else
                {
                    width = pipHeight * R9R().vwy() / R9R().VwC();
                }
            }
            else if (fitByPip)
            {
                width = pipHeight * R9R().vwy() / R9R().VwC();
            }
            else
            {
                height = pipWidth * R9R().VwC() / R9R().vwy();
            }
            K9W().XUo(width, height);
            pipWidth = width;
            pipHeight = height;
            K9W().pUp(width, height);
            // The new size is the PiP's own choice, so a later crop layout falls back to
            // savedLeft/savedTop instead of the current spot.
            pipMoved = false;
        }

        /// <summary>
        /// Only a crop that starts beyond the source size counts as invalid. It is then turned off
        /// and zeroed, and the PiP is refitted.
        /// </summary>
        private bool ResetInvalidCrop()
        {
            if (cropLeft > R9R().vwy() || cropTop > R9R().VwC())
            {
                log.Info("Invalid crop state");
                c1V(true, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With keepPipSize the PiP's width is kept and the height follows the crop ratio when the
        /// crop is wider than tall. Otherwise the height is kept. For example, crop 800x200 with
        /// pipWidth 400 gives height 100. Without keepPipSize the PiP covers the crop area on
        /// screen.
        /// </summary>
        private void ApplyCropLayout(bool keepPipSize, bool restoreSavedPosition = true)
        {
            if (K9W() == null)
            {
                return;
            }
            E1W();
            if (K6N())
            {
                R9R().aQc();
                // A crop that starts beyond the source size has already been reset to the full
                // window by ResetInvalidCrop, so no layout is applied.
                if (ResetInvalidCrop())
                {
                    return;
                }
            }
            UpdateMinimumSize();
            double width, height, left, top;
            if (keepPipSize)
            {
                width = pipWidth;
                height = pipHeight;
                left = K9W().Left;
                top = K9W().Top;
                // The PiP's position before editing is restored only if the user has not moved it
                // and a saved size exists.
                if (!pipMoved)
                {
                    if (restoreSavedPosition && savedWidth > 0d && savedHeight > 0d)
                    {
                        left = savedLeft;
                        top = savedTop;
                    }
                }
                int xSize = cropRight - cropLeft;
                int ySize = cropBottom - cropTop;
                if (xSize >= ySize)
                {
                    height = pipWidth * ((double)ySize / xSize);
                }
                else
                {
                    width = pipHeight * ((double)xSize / ySize);
                }
            }
            else
            {
                left = W4WA.J4WS(R9R().Bwo() + cropLeft * R9R().fkY().yCv());
                top = W4WA.B4WP(R9R().iwE() + cropTop * R9R().fkY().yCv());
                width = W4WA.J4WS((cropRight - cropLeft) * R9R().fkY().yCv());
                height = W4WA.B4WP((cropBottom - cropTop) * R9R().fkY().yCv());
            }
            K9W().lUb(left, top, width, height);
            K9W().VU5();
        }

        public void r9K()
        {
            if (!u9G())
            {
                return;
            }
            a4WH.c4pO rect = default(a4WH.c4pO);
            a4WH.y4aY(R9R().XVV(), ref rect);
            X9e(rect);
        }

        /// <summary>
        /// Parks the original one pixel inside the left and bottom edge recorded by P1i. For
        /// example, a monitor edge of 0 and a bottom of 1080 give hiddenLeft -1 and hiddenBottom
        /// 1079, so the window goes to (0, 1078).
        /// </summary>
        public void X9e(a4WH.c4pO rect)
        {
            if (!u9G())
            {
                return;
            }
            // Nothing is moved while the PiP's MLS() is true.
            if (K9W()?.MLS() ?? false)
            {
                return;
            }
            // Already parked, so the window is not moved again.
            if (rect.Left == hiddenLeft + 1 && rect.Top == hiddenBottom - 1)
            {
                return;
            }
            log.Info(string.Format("Moving original window to near hidden position: ({0},{1}) (previous position: ({2},{3})", hiddenLeft, hiddenBottom, rect.Left, rect.Top));
            a4WH.z4aT(R9R().XVV(), IntPtr.Zero, hiddenLeft + 1, hiddenBottom - 1, 0, 0, 1045);
        }

        public static void B9q()
        {
            if (trackedShrinkBoxes.Count == 0)
            {
                return;
            }
            d4ee.X4eJ();
        }

        private bool IsCurrentApp(string appName)
        {
            return string.Equals(appName, R9R().Hwe(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Waits two seconds, then attaches only if h49K() holds, a PiP exists and nothing is
        /// attached yet.
        /// </summary>
        private void AttachAutoPosition()
        {
            Thread.Sleep(2000);
            if (!YA.v4G().h49K())
            {
                return;
            }
            SetAutoPosition(true);
            if (K9W() == null)
            {
                return;
            }
            if (TM4 != null)
            {
                return;
            }
            TM4 = d4ee.y4qQ()?.l41M((B4Op)K9W(), (h4OS)null, K9W().yLe(), (int)W4WA.p4Wp(pipLeft), (int)W4WA.a4Wx(pipTop));
        }

        private void DetachAutoPosition()
        {
            Thread.Sleep(2000);
            SetAutoPosition(false);
            if (TM4 == null)
            {
                return;
            }
            if (K9W() == null)
            {
                return;
            }
            if (d4ee.y4qQ() != null)
            {
                d4ee.y4qQ().z41f(K9W());
            }
            TM4 = null;
        }

        private void RefreshShrinkBox()
        {
            K9W()?.HUd();
        }

        private void OnReshrinkSucceeded()
        {
            R9R().YQQ(true, true);
        }

        /// <summary>
        /// A failed rebuild leaves the item in its non-shrunk state.
        /// </summary>
        private void OnReshrinkFailed(string error)
        {
            YA.K45().vW0("Failed to re-shrink window due to error: " + error, null, null, null, false);
            R9R().YQQ(false, false);
        }

        private void OnCropWindowClosing(object sender, CancelEventArgs e)
        {
            SetCropWindow(null);
        }

        private void OnAttachedCropWindowClosing(object sender, CancelEventArgs e)
        {
            SetCropWindow(null);
        }
    }
}
