using Interop2;
using Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Unclassified.TxLib;
using Logging;

namespace PictureInPicture
{
    /// <summary>
    /// Handle enabling, disabling and managing Picture-in-Picture mode
    /// </summary>
    public class PipSession
    {
        private const uint WS_MAXIMIZE = 0x01000000;
        private const uint WS_MINIMIZE = 0x20000000;

        private static readonly AppLogger log = new AppLogger("YAJIE");
        /// <summary>
        /// Every active PiP view. Used for staggering in CenterOnOriginalWindow and for the lookup
        /// in h1f.
        /// </summary>
        private static readonly List<ShrinkBox.ShrinkBoxWindow> shrinkBoxes = new List<ShrinkBox.ShrinkBoxWindow>();
        /// <summary>
        /// Only views whose item reports IsBrowserWindow(). RefreshTrackedShrinkBoxes does nothing while this list is empty.
        /// </summary>
        private static readonly List<ShrinkBox.ShrinkBoxWindow> trackedShrinkBoxes = new List<ShrinkBox.ShrinkBoxWindow>();
        /// <summary>
        /// Shared by all instances and set by UpdateHiddenPosition. See MoveOriginalToHiddenPosition for how they are used.
        /// </summary>
        private static int hiddenLeft;
        private static int hiddenBottom;

        private readonly WindowManagement.ManagedWindow windowItem;
        private bool isRestoring;
        private ShrinkBox.ShrinkBoxWindow shrinkBoxItem;
        private BriroTix.Features.ShrinkBox.ShrinkCropBox cropWindow;
        private bool showOriginalWindow;
        private bool isOriginalHidden;
        private bool keepResizeRatio;
        private bool isLivePreview;
        private bool restoreOpacity;
        private int originalLeft;
        private int originalTop;
        private int originalWidth;
        private int originalHeight;
        public ScreenPositioning.WpfScreenElement AutoMover;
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
        private Monitoring.MonitorItem cropMonitor;
        private double minimumSize;
        private NativeMethods.NativeRect originalRect;
        private NativeMethods.MonitorInfo sourceMonitorInfo;
        private NativeMethods.MonitorInfo pipMonitorInfo;
        private NativeMethods.NativeRect lastOriginalRect;
        private uint windowThreadId;
        private bool pipMoved;
        private int lastPipLeft;
        private int lastPipTop;
        private ElementMapping.ElementMapper helper;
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

        public WindowManagement.ManagedWindow GetWindowItem()
        {
            return windowItem;
        }

        public bool IsRestoring()
        {
            return isRestoring;
        }

        private void SetRestoring(bool value)
        {
            isRestoring = value;
        }

        public ShrinkBox.ShrinkBoxWindow GetShrinkBox()
        {
            return shrinkBoxItem;
        }

        private void SetShrinkBoxItem(ShrinkBox.ShrinkBoxWindow value)
        {
            shrinkBoxItem = value;
        }

        public BriroTix.Features.ShrinkBox.ShrinkCropBox GetCropWindow()
        {
            return cropWindow;
        }

        private void SetCropWindow(BriroTix.Features.ShrinkBox.ShrinkCropBox value)
        {
            cropWindow = value;
        }

        public bool KeepsOriginalVisible()
        {
            return showOriginalWindow;
        }

        public void SetShowWindowWhileCropping(bool value)
        {
            showOriginalWindow = value;
        }

        public bool IsOriginalHidden()
        {
            return isOriginalHidden;
        }

        private void SetOriginalHidden(bool value)
        {
            isOriginalHidden = value;
        }

        public bool IsAspectRatioLocked()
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

        public bool IsLivePreview()
        {
            return isLivePreview;
        }

        private void SetLivePreview(bool value)
        {
            isLivePreview = value;
        }

        public bool IsTopmost()
        {
            return topmost;
        }

        public void SetTopmost(bool value)
        {
            topmost = value;
        }

        public bool IsOpacitySynced()
        {
            return restoreOpacity;
        }

        public void SetCropInProgress(bool value)
        {
            restoreOpacity = value;
        }

        public int GetOriginalLeft()
        {
            return originalLeft;
        }

        private void SetOriginalLeft(int value)
        {
            originalLeft = value;
        }

        public int GetOriginalTop()
        {
            return originalTop;
        }

        private void SetOriginalTop(int value)
        {
            originalTop = value;
        }

        public int GetOriginalWidth()
        {
            return originalWidth;
        }

        private void SetOriginalWidth(int value)
        {
            originalWidth = value;
        }

        public int GetOriginalHeight()
        {
            return originalHeight;
        }

        private void SetOriginalHeight(int value)
        {
            originalHeight = value;
        }

        public bool IsInteractive()
        {
            return isMouseInteract;
        }

        private void SetMouseInteract(bool value)
        {
            isMouseInteract = value;
        }

        public int GetDwmCropLeftOffsetFix()
        {
            return GetWindowItem().OffsetX();
        }

        public int GetDwmCropTopOffsetFix()
        {
            return GetWindowItem().OffsetY();
        }

        public double GetPipLeft()
        {
            return pipLeft;
        }

        public double GetPipTop()
        {
            return pipTop;
        }

        public double GetPipWidth()
        {
            return pipWidth;
        }

        public double GetPipHeight()
        {
            return pipHeight;
        }

        /// <summary>
        /// The crop getters refresh from the stored window values first. T6A below uses the cached
        /// values as they are.
        /// </summary>
        public int GetCropLeft()
        {
            RefreshCropProps();
            return cropLeft;
        }

        public int GetCropTop()
        {
            RefreshCropProps();
            return cropTop;
        }

        public int GetCropRight()
        {
            RefreshCropProps();
            return cropRight;
        }

        public int GetCropBottom()
        {
            RefreshCropProps();
            return cropBottom;
        }

        public bool HasCropState()
        {
            return cropLeft + cropTop + cropRight + cropBottom > 0;
        }

        public bool IsCropped()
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
                SetCropInProgress(false);
            }
            isCropEnabled = value;
        }

        public bool IsCropPreviewEnabled()
        {
            return IsCropped();
        }

        public bool IsCropWindowOpen()
        {
            return GetCropWindow() != null;
        }

        public bool IsInteractReadMode()
        {
            return isInteractReadMode;
        }

        public void SetInteractReadMode(bool value)
        {
            isInteractReadMode = value;
        }

        public bool IsOriginalTransparent()
        {
            return isOriginalTransparent;
        }

        private void SetOriginalTransparent(bool value)
        {
            isOriginalTransparent = value;
        }

        public bool IsAutoMoveEnabled()
        {
            return autoPosition;
        }

        private void SetAutoPosition(bool value)
        {
            autoPosition = value;
        }

        public bool IsTitleBarEnabled()
        {
            return showTitlebar;
        }

        public void SetTitleBarEnabled(bool value)
        {
            showTitlebar = value;
        }

        public bool IsTitleBarPinned()
        {
            return alwaysShowTitleBar;
        }

        private void SetAlwaysShowTitleBar(bool value)
        {
            alwaysShowTitleBar = value;
        }

        public bool IsDragOnNonTextEnabled()
        {
            return smartDrag;
        }

        public void SetDragOnNonTextEnabled(bool value)
        {
            smartDrag = value;
        }

        public bool HasHoverHandlers()
        {
            return isHookInstalled;
        }

        private void SetHookInstalled(bool value)
        {
            isHookInstalled = value;
        }

        public bool IsFirstLayout()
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
        public PipSession(WindowManagement.ManagedWindow windowItem, bool restore = false)
        {
            this.windowItem = windowItem;
            LoadSettings();
            settingsLoaded = true;
            SetRestoring(restore);
        }

        /// <summary>
        /// Returns the key that is used to store the settings of a window settings profile
        /// </summary>
        public static string GetAppKey(WindowManagement.ManagedWindow windowItem)
        {
            // The key depends only on Hwe(), so all windows with the same Hwe() share one settings
            // profile.
            return "PIP_" + windowItem.AppKey();
        }

        private string GetSettingsKey()
        {
            return GetAppKey(GetWindowItem());
        }

        public static bool IsShrinkBoxHandle(IntPtr handle)
        {
            return NativeMethods.GetProp(handle, "PROP_BRIROTIX_SHRINK_ENABLED") != IntPtr.Zero;
        }

        /// <summary>
        /// Stores the hidden state on the window handle under the PROP_BRIROTIX_SHRINK_* names, so
        /// a later session can restore it. Skipped while restoring or while the original is shown.
        /// </summary>
        public void OnAppActivated()
        {
            if (IsRestoring())
            {
                return;
            }
            if (!IsOriginalHidden())
            {
                return;
            }
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_ENABLED", new IntPtr(1));
            // Boolean flags other than live preview are written only when true. A missing property reads back as zero,
            // which LoadWindowProps treats as false.
            if (GetWindowItem().IsHiddenFromTaskbar())
            {
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON", new IntPtr(1));
            }
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW", new IntPtr(IsLivePreview() ? 1 : 0));
            if (wasMaximized)
            {
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED", new IntPtr(1));
            }
            if (GetShrinkBox() != null)
            {
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_POS", new IntPtr(GetShrinkBox().GetWindowLeft()));
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS", new IntPtr(GetShrinkBox().GetBriroTixPosition()));
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE", new IntPtr((int)Wpf.Helpers.WpfHelpers.ToDipX(GetShrinkBox().GetWindowWidth())));
                NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE", new IntPtr((int)Wpf.Helpers.WpfHelpers.ToDipY(GetShrinkBox().GetWindowHeight())));
            }
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_POS", new IntPtr(GetOriginalLeft()));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS", new IntPtr(GetOriginalTop()));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE", new IntPtr(GetOriginalWidth()));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE", new IntPtr(GetOriginalHeight()));
            SaveCropProps();
        }

        /// <summary>
        /// Reads back what asQ stored. Missing values read as zero, and a zero or negative width or
        /// height falls back to 400. For example, 100,50 with 800x600 gives originalRect
        /// (100,50,900,650).
        /// </summary>
        private void LoadWindowProps()
        {
            SetLivePreview(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW") != IntPtr.Zero);
            GetWindowItem().SetIsHiddenFromTaskbar(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON") != IntPtr.Zero);
            SetOriginalLeft(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_POS").ToInt32());
            SetOriginalTop(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS").ToInt32());
            SetOriginalWidth(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE").ToInt32());
            if (GetOriginalWidth() <= 0)
            {
                SetOriginalWidth(400);
            }
            SetOriginalHeight(NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE").ToInt32());
            if (GetOriginalHeight() <= 0)
            {
                SetOriginalHeight(400);
            }
            originalRect = new NativeMethods.NativeRect(GetOriginalLeft(), GetOriginalTop(), GetOriginalLeft() + GetOriginalWidth(), GetOriginalTop() + GetOriginalHeight());
            wasMaximized = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_MAXIMIZED") != IntPtr.Zero;
            pipLeft = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_POS").ToInt32();
            pipTop = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS").ToInt32();
            pipWidth = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE").ToInt32();
            if (pipWidth <= 0d)
            {
                pipWidth = 0d;
            }
            pipHeight = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE").ToInt32();
            if (pipWidth <= 0d)
            {
                pipHeight = 0d;
            }
            LoadCropProps();
        }

        private void RemoveWindowProps()
        {
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_ENABLED");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_TASKBAR_BUTTON");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_IS_LIVE_PREVIEW");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_OLD_EX_STYLE");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_POS");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_POS");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_X_SIZE");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_WIN_Y_SIZE");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_POS");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_POS");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_X_SIZE");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_GUI_Y_SIZE");
            RemoveCropProps();
        }

        private void RemoveCropProps()
        {
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_LEFT");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_TOP");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT");
            NativeMethods.RemoveProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM");
        }

        private void LoadCropProps()
        {
            isCropEnabled = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED") != IntPtr.Zero;
            cropLeft = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_LEFT").ToInt32();
            cropTop = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_TOP").ToInt32();
            cropRight = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT").ToInt32();
            cropBottom = NativeMethods.GetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM").ToInt32();
        }

        /// <summary>
        /// Crop values are stored on the window only while the original is hidden, matching asQ.
        /// </summary>
        private void SaveCropProps()
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_ENABLED", new IntPtr(isCropEnabled ? 1 : 0));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_LEFT", new IntPtr(cropLeft));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_TOP", new IntPtr(cropTop));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_RIGHT", new IntPtr(cropRight));
            NativeMethods.SetProp(GetWindowItem().Handle(), "PROP_BRIROTIX_SHRINK_CROP_BOTTOM", new IntPtr(cropBottom));
        }

        private void RefreshCropProps()
        {
            if (!AppCore.ShellApplication.HasIpcServer() || GetWindowItem().HasElevatedAccess())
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
            SetShowWindowWhileCropping(BriroTix.Settings.Instance.Features.Shrink.ShowOriginalWindow);
            // The default PiP starts square until a profile or stored values override it.
            pipWidth = pipHeight = BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize;
            if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                string key = GetSettingsKey();
                BriroTix.Settings.WindowSettingsType windowSettings = BriroTix.Settings.Instance.GetWindowSettings(key);
                if (windowSettings != null)
                {
                    SetKeepResizeRatio(windowSettings.FeaturesSettings.ShrinkMode.KeepResizeRatio);
                    SetLivePreview(windowSettings.FeaturesSettings.ShrinkMode.EnableLivePreview);
                    SetMouseInteract(windowSettings.FeaturesSettings.ShrinkMode.EnableMouseInteract);
                    SetDragOnNonTextEnabled(windowSettings.FeaturesSettings.ShrinkMode.EnableSmartDrag);
                    SetInteractReadMode(windowSettings.FeaturesSettings.ShrinkMode.EnableInteractReadMode);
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
                    SetLivePreview(BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview);
                    SetKeepResizeRatio(BriroTix.Settings.Instance.Features.Shrink.KeepResizeRatio);
                    SetDragOnNonTextEnabled(BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag);
                    SetInteractReadMode(BriroTix.Settings.Instance.Features.Shrink.EnableInteractReadMode);
                    if (BriroTix.Settings.Instance.Features.Shrink.EnableMouseInteract)
                    {
                        // With the app restriction on, interaction is enabled only when this app's
                        // Hwe() is in the list. The match ignores case and uses current-culture
                        // rules.
                        SetMouseInteract(!BriroTix.Settings.Instance.Features.Shrink.EnableInteractForSpecificApps || BriroTix.Settings.Instance.Features.Shrink.MouseInteractApps.Any(IsCurrentApp));
                    }
                    else
                    {
                        SetMouseInteract(false);
                    }
                }
                // These three always follow the global settings, even when a profile exists.
                SetAutoPosition(BriroTix.Settings.Instance.Features.Shrink.AutoPosition);
                SetTitleBarEnabled(BriroTix.Settings.Instance.Features.Shrink.ShowTitlebar);
                SetAlwaysShowTitleBar(BriroTix.Settings.Instance.Features.Shrink.AlwaysShowTitleBar);
            }
        }

        public ElementMapping.ElementMapper GetElementMapper()
        {
            if (helper != null)
            {
                return helper;
            }
            helper = new ElementMapping.ElementMapper(GetWindowItem());
            return helper;
        }

        /// <summary>
        /// Brings the ratio and live-preview state in line with the global settings. While h49K()
        /// holds, an open PiP only has features turned on. Otherwise features are turned off.
        /// </summary>
        public void SyncLivePreviewAndRatio()
        {
            if (AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                if (GetShrinkBox() != null)
                {
                    if (!IsLivePreview() && BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview)
                    {
                        EnableLivePreview();
                    }
                    if (!IsAspectRatioLocked() && BriroTix.Settings.Instance.Features.Shrink.KeepResizeRatio)
                    {
                        LockAspectRatio();
                    }
                }
                else
                {
                    SetLivePreview(BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview);
                    SetKeepResizeRatio(BriroTix.Settings.Instance.Features.Shrink.KeepResizeRatio);
                }
            }
            else if (GetShrinkBox() != null)
            {
                if (IsLivePreview())
                {
                    DisableLivePreview();
                }
                if (IsAspectRatioLocked())
                {
                    UnlockAspectRatio();
                }
            }
            else
            {
                SetKeepResizeRatio(false);
                SetLivePreview(false);
            }
        }

        public void InvalidateSettings()
        {
            settingsLoaded = false;
        }

        /// <summary>
        /// Turns the window into a PiP view. Callers run it again to rebuild the view after a
        /// teardown. It returns quietly when a view already exists. If SU7 fails it reports through
        /// onError without throwing. Any exception undoes the work, calls onError and is rethrown.
        /// </summary>
        public void Shrink(Action onSuccess = null, Action<string> onError = null, bool placeAtDefault = true, bool placeOverCrop = false)
        {
            try
            {
                log.Info("Start shrinking WindowItem");
                // Taken before anything moves, so the code below and ShowHiddenOriginal can compare the source
                // monitor with the monitor the PiP lands on.
                sourceMonitorInfo = GetWindowItem().MonitorItem().Info.Clone();
                string error;
                // On restore the placement comes from the values stored on the window
                // (LoadWindowProps), not from the window's current placement.
                if (!IsRestoring())
                {
                    NativeMethods.WindowAttributeData placement = default(NativeMethods.WindowAttributeData);
                    NativeMethods.GetWindowPlacement(GetWindowItem().Handle(), ref placement);
                    originalRect = placement.NormalPosition;
                }
                // The constructor loads settings once. After InvalidateSettings clears the flag they are read
                // again here.
                if (!settingsLoaded)
                {
                    LoadSettings();
                }
                if (GetShrinkBox() != null)
                {
                    return;
                }
                SetShrinkBoxItem(new ShrinkBox.ShrinkBoxWindow(this) { Topmost = IsTopmost() });
                // A minimumSize of 0 means no view has been built yet, so the default size seeds
                // the square minimum. Later rebuilds reuse the last pipWidth.
                if (minimumSize == 0d)
                {
                    GetShrinkBox().Width = GetShrinkBox().Height = BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize;
                    minimumSize = GetShrinkBox().Width;
                    minWidth = minHeight = GetShrinkBox().Width;
                }
                else
                {
                    GetShrinkBox().Width = GetShrinkBox().Height = pipWidth;
                }
                pipMonitorInfo = GetWindowItem().MonitorItem().Info.Clone();
                // The stored PiP position only holds for the monitor it was saved on. A different
                // monitor handle drops it, so the view is centred again.
                if (lastMonitorHandle != IntPtr.Zero && lastMonitorHandle != GetWindowItem().MonitorHandle())
                {
                    hasPipPosition = false;
                    SetOriginalTop(0);
                    SetOriginalLeft(0);
                    lastMonitorHandle = GetWindowItem().MonitorHandle();
                }
                // A crop saved at another monitor scale no longer matches the content, so the crop
                // is dropped and the PiP is resized to the window's ratio. For example, pipWidth
                // 400 with VwC 900 and vwy 1600 gives pipHeight 225.
                if (cropMonitor != null && !UnclassifiedSharedLibrary.Win32.Win32Extensions.IsCloseTo(cropMonitor.GetInverseWidthScale(), GetWindowItem().MonitorItem().GetInverseWidthScale()))
                {
                    SetCropEnabled(false);
                    if (pipWidth > pipHeight)
                    {
                        pipHeight = (int)(pipWidth * ((double)GetWindowItem().RawHeight() / GetWindowItem().RawWidth()));
                    }
                    else
                    {
                        pipWidth = (int)(pipHeight * ((double)GetWindowItem().RawWidth() / GetWindowItem().RawHeight()));
                    }
                    cropLeft = cropRight = cropTop = cropBottom = 0;
                    SaveCropProps();
                }
                if (IsRestoring())
                {
                    LoadWindowProps();
                    UpdateHiddenPosition();
                    GetWindowItem().CaptureMonitorLayout();
                    ResetInvalidCrop();
                    SetOriginalHidden(true);
                }
                else if (placeOverCrop)
                {
                    // Puts the PiP exactly over the cropped area on screen. Crop values are scaled
                    // by the monitor's yCv() and offset from Bwo()/iwE().
                    pipWidth = Wpf.Helpers.WpfHelpers.ToDipX((cropRight - cropLeft) * GetWindowItem().MonitorItem().GetInverseWidthScale());
                    pipHeight = Wpf.Helpers.WpfHelpers.ToDipY((cropBottom - cropTop) * GetWindowItem().MonitorItem().GetInverseWidthScale());
                    pipLeft = Wpf.Helpers.WpfHelpers.ToDipX(GetWindowItem().RelativeLeft() + cropLeft * GetWindowItem().MonitorItem().GetInverseWidthScale());
                    pipTop = Wpf.Helpers.WpfHelpers.ToDipY(GetWindowItem().RelativeTop() + cropTop * GetWindowItem().MonitorItem().GetInverseWidthScale());
                    SetOriginalLeft(GetWindowItem().X);
                    SetOriginalTop(GetWindowItem().Top());
                    SetOriginalWidth(GetWindowItem().Width());
                    SetOriginalHeight(GetWindowItem().Height());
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
                        NativeMethods.NativeRect pipRect = new NativeMethods.NativeRect((int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(pipLeft), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(pipTop), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(pipLeft + pipWidth), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(pipTop + pipHeight));
                        if (NativeMethods.MonitorFromRect(ref pipRect, NativeMethods.MonitorDefault.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
                        {
                            recenter = true;
                        }
                    }
                    if (recenter)
                    {
                        CenterOnOriginalWindow();
                        hasPipPosition = true;
                    }
                    SetOriginalLeft(GetWindowItem().X);
                    SetOriginalTop(GetWindowItem().Top());
                    SetOriginalWidth(GetWindowItem().Width());
                    SetOriginalHeight(GetWindowItem().Height());
                }
                UpdateMinimumSize();
                // When the two monitor origins differ, the PiP is shifted by their difference and
                // then clamped inside the source monitor. For example, source at 0, PiP monitor at
                // 1920, pipLeft 2500 gives 580.
                if (pipMonitorInfo.MonitorArea.Left != sourceMonitorInfo.MonitorArea.Left || pipMonitorInfo.MonitorArea.Top != sourceMonitorInfo.MonitorArea.Top)
                {
                    NativeMethods.NativeRect sourceBounds = Wpf.Helpers.WpfHelpers.ConvertRectToDips(sourceMonitorInfo.MonitorArea);
                    NativeMethods.NativeRect pipBounds = Wpf.Helpers.WpfHelpers.ConvertRectToDips(pipMonitorInfo.MonitorArea);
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
                if (!GetShrinkBox().ShowShrinkBox(pipLeft, pipTop, pipWidth, pipHeight, out error))
                {
                    // Clearing the box leaves GetShrinkBox() null, so a later T1q call can build it again.
                    GetShrinkBox().Close();
                    SetShrinkBoxItem(null);
                    if (onError != null)
                    {
                        onError(error);
                    }
                    return;
                }
                lastPipLeft = (int)GetShrinkBox().Left;
                lastPipTop = (int)GetShrinkBox().Top;
                if (!KeepsOriginalVisible())
                {
                    bool livePreview = IsLivePreview();
                    // A restored window was already hidden in an earlier session. A live hide can
                    // fail (transparency not applied), and then it falls back to the minimized
                    // hide.
                    if (!IsRestoring())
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
                    wasMaximized = (GetWindowItem().WindowStyle & WS_MAXIMIZE) != 0u;
                }
                if (IsAutoMoveEnabled())
                {
                    EnableAutoPosition();
                }
                if (IsTitleBarEnabled())
                {
                    EnableTitleBar();
                    if (IsTitleBarPinned())
                    {
                        PinTitleBar();
                    }
                }
                if (IsLivePreview() && IsInteractive())
                {
                    EnableMouseInteract(null, null);
                }
                // The box is registered only after every step succeeded, so shrinkBoxes never
                // holds a view that failed to build.
                shrinkBoxes.Add(GetShrinkBox());
                if (GetWindowItem().IsBrowserWindow())
                {
                    trackedShrinkBoxes.Add(GetShrinkBox());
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
                ShowHiddenOriginal();
                Unshrink(false, false, true);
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
        public void ApplyGlobalSettings()
        {
            if (IsTitleBarEnabled() != BriroTix.Settings.Instance.Features.Shrink.ShowTitlebar)
            {
                if (BriroTix.Settings.Instance.Features.Shrink.ShowTitlebar)
                {
                    EnableTitleBar();
                }
                else
                {
                    DisableTitleBar();
                }
            }
            if (IsTitleBarPinned() != BriroTix.Settings.Instance.Features.Shrink.AlwaysShowTitleBar)
            {
                if (BriroTix.Settings.Instance.Features.Shrink.AlwaysShowTitleBar)
                {
                    PinTitleBar();
                }
                else
                {
                    UnpinTitleBar();
                }
            }
            if (IsDragOnNonTextEnabled() != BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag)
            {
                if (BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag)
                {
                    EnableSmartDrag();
                }
                else
                {
                    DisableSmartDrag();
                }
            }
            if (IsLivePreview() != BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview)
            {
                if (BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview)
                {
                    EnableLivePreview();
                }
                else
                {
                    DisableLivePreview();
                }
            }
            if (KeepsOriginalVisible() != BriroTix.Settings.Instance.Features.Shrink.ShowOriginalWindow)
            {
                if (BriroTix.Settings.Instance.Features.Shrink.ShowOriginalWindow)
                {
                    ShowHiddenOriginal();
                }
                else
                {
                    HideOriginalWindow();
                }
            }
            SetInteractReadMode(BriroTix.Settings.Instance.Features.Shrink.EnableInteractReadMode);
        }

        public void EnableTitleBar()
        {
            SetTitleBarEnabled(true);
            GetShrinkBox().ShowTitleBarIfEnabled();
        }

        public void DisableTitleBar()
        {
            SetTitleBarEnabled(false);
            GetShrinkBox().OnTitleBarExit();
        }

        public void PinTitleBar()
        {
            SetAlwaysShowTitleBar(true);
            GetShrinkBox().TryShowTitleBar();
        }

        public void UnpinTitleBar()
        {
            SetAlwaysShowTitleBar(false);
            GetShrinkBox().OnPreviewExit();
        }

        /// <summary>
        /// The queued action waits two seconds before attaching. It then checks h49K() and the PiP
        /// again.
        /// </summary>
        public void EnableAutoPosition()
        {
            WindowManagement.WindowManager.InitializeAnchorEngine();
            ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(new Action(AttachAutoPosition), "UHBLB", true, null);
        }

        public void DisableAutoPosition()
        {
            ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(new Action(DetachAutoPosition), "BJ42N", true, null);
        }

        public void EnableShowOriginalWindow()
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            ShowHiddenOriginal();
            SetShowWindowWhileCropping(true);
        }

        public void DisableShowOriginalWindow()
        {
            if (IsOriginalHidden())
            {
                return;
            }
            HideOriginalWindow();
            SetShowWindowWhileCropping(false);
        }

        /// <summary>
        /// pipMoved tells the crop layout code to keep the position the user dragged to instead of
        /// the saved one.
        /// </summary>
        public void OnBoundsChanged()
        {
            if (IsCropped())
            {
                GetWindowItem().UpdateAnchorPosition();
                SaveCropLayout();
            }
            if (GetShrinkBox() != null)
            {
                if (lastPipLeft != (int)GetShrinkBox().Left || lastPipTop != (int)GetShrinkBox().Top)
                {
                    lastPipLeft = (int)GetShrinkBox().Left;
                    lastPipTop = (int)GetShrinkBox().Top;
                    pipMoved = true;
                }
            }
        }

        public void NotifyUserActivity()
        {
            if (AutoMover == null)
            {
                return;
            }
            NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
            NativeMethods.GetWindowRect(GetShrinkBox().GetWindowHandle(), ref rect);
            AutoMover.SetHomeX(rect.Left);
            AutoMover.SetHomeY(rect.Top);
            AutoMover.Apply();
        }

        /// <summary>
        /// An empty state is returned when the monitor scale has changed by more than 0.01, or when
        /// an active crop extends beyond the current source size.
        /// </summary>
        public CropOriginRef GetCropOrigin()
        {
            if (cropMonitor != null && Math.Abs(GetWindowItem().MonitorItem().GetInverseWidthScale() - cropMonitor.GetInverseWidthScale()) > 0.01)
            {
                return new CropOriginRef();
            }
            if (isCropEnabled)
            {
                if (cropRight > GetWindowItem().RawWidth() || cropBottom > GetWindowItem().RawHeight())
                {
                    return new CropOriginRef();
                }
            }
            CropOriginRef cropState = new CropOriginRef();
            cropState.Enabled = isCropEnabled;
            cropState.Left = cropLeft;
            cropState.Top = cropTop;
            cropState.Right = cropRight;
            cropState.Bottom = cropBottom;
            return cropState;
        }

        /// <summary>
        /// Size and minimums are saved only while no crop window is open, so U1k can return to the
        /// size from before editing.
        /// </summary>
        private void SaveCropLayout()
        {
            if (IsCropped() && GetShrinkBox() != null)
            {
                savedLeft = GetShrinkBox().Left;
                savedTop = GetShrinkBox().Top;
                if (!IsCropWindowOpen())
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
        public void UpdatePipGeometry()
        {
            if (!GetShrinkBox().IsVisible)
            {
                return;
            }
            pipLeft = GetShrinkBox().Left;
            pipTop = GetShrinkBox().Top;
            pipWidth = GetShrinkBox().Width;
            pipHeight = GetShrinkBox().Height;
        }

        /// <summary>
        /// Tears down the PiP and brings back the original. The PiP's geometry, monitor and opacity
        /// are read before Close, because GetShrinkBox() is null afterwards.
        /// </summary>
        public void Unshrink(bool minimizeOriginal = false, bool closeWindowItem = false, bool restoreOriginal = true)
        {
            byte? opacity = null;
            if (GetShrinkBox() != null)
            {
                if (WindowManagement.WindowManager.GetAnchorEngine() != null)
                {
                    WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(GetShrinkBox());
                }
                AutoMover = null;
                UpdatePipGeometry();
                pipMonitorInfo = GetShrinkBox().CurrentMonitorInfoEx.Clone();
                lastMonitorHandle = GetShrinkBox().CurrentMonitorHandle;
                shrinkBoxes.Remove(GetShrinkBox());
                if (GetWindowItem().IsBrowserWindow())
                {
                    trackedShrinkBoxes.Remove(GetShrinkBox());
                }
                if (IsOpacitySynced())
                {
                    // The PiP's current opacity is carried over to the original only when
                    // restoreOpacity is set.
                    opacity = WindowNative.GetWindowOpacity(GetShrinkBox().GetWindowHandle());
                }
                GetShrinkBox().Close();
                SetShrinkBoxItem(null);
            }
            // The hook is removed even when no PiP window exists, so a failed build does not leave
            // it installed.
            if (HasHoverHandlers())
            {
                ShrinkInteractHook.UninstallHook(windowThreadId);
                SetHookInstalled(false);
            }
            // Nothing is done to the original or its stored properties unless BVh() is true.
            if (GetWindowItem().HasElevatedAccess())
            {
                // A hidden original has to be un-hidden. Otherwise only the opacity and the window
                // state are applied.
                if (IsOriginalHidden())
                {
                    if (minimizeOriginal)
                    {
                        RestoreOriginalWindow();
                    }
                    else
                    {
                        ShowHiddenOriginal();
                    }
                    if (opacity.HasValue)
                    {
                        GetWindowItem().RequestOpacityLevel(opacity.Value, null, null);
                    }
                }
                else
                {
                    if (opacity.HasValue)
                    {
                        GetWindowItem().RequestOpacityLevel(opacity.Value, null, null);
                    }
                    if (minimizeOriginal)
                    {
                        NativeMethods.ShowWindow(GetWindowItem().Handle(), 6);
                    }
                    else if (restoreOriginal)
                    {
                        GetWindowItem().ForceRefresh();
                    }
                }
                // The stored values are removed only once the original is restored, so a session
                // that ends early can still be recovered from them.
                RemoveWindowProps();
            }
            if (closeWindowItem)
            {
                GetWindowItem().SetShrunkState(false, false);
            }
        }

        /// <summary>
        /// With the ratio locked, the PiP's minimum size follows the crop or the source ratio. For
        /// example, a crop of 800x200 with minWidth 150 gives MinHeight 37.5. Unlocked, the minimum
        /// is a square of minimumSize.
        /// </summary>
        private void UpdateMinimumSize(bool? useCrop = null)
        {
            if (IsAspectRatioLocked())
            {
                if (useCrop ?? IsCropped())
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
                        GetShrinkBox().MinHeight = (double)ySize / xSize * minWidth;
                        GetShrinkBox().MinWidth = minWidth;
                        return;
                    }
                    GetShrinkBox().MinWidth = (double)xSize / ySize * minHeight;
                    GetShrinkBox().MinHeight = minHeight;
                    return;
                }
                GetWindowItem().CaptureMonitorLayout();
                UpdateMinimumSizeFromReference(GetWindowItem().RawWidth(), GetWindowItem().RawHeight());
                return;
            }
            GetShrinkBox().MinHeight = GetShrinkBox().MinWidth = minimumSize;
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
            if (IsAspectRatioLocked())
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
                GetShrinkBox().MinHeight = GetShrinkBox().MinWidth = minimumSize;
            }
            minHeight = GetShrinkBox().MinHeight;
            minWidth = GetShrinkBox().MinWidth;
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
            GetShrinkBox().MinHeight = newMinimumYSize;
            GetShrinkBox().MinWidth = newMinimumXSize;
        }

        /// <summary>
        /// Nothing is fitted when the ratio is not locked and a size is already known.
        /// </summary>
        private void FitInitialSize()
        {
            if (!IsAspectRatioLocked() && GetOriginalWidth() != 0 && GetOriginalHeight() != 0)
            {
                return;
            }
            if (IsCropped())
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
        public void OnSourceWindowResized()
        {
            log.Info(string.Format("Handling HandleSourceWindowSizeChanged. IsMinimizedStyle: {0}, KeepResizeRatio: {1}, IsCropEnabled: {2}, XS+YS: {3},{4}", GetWindowItem().IsMinimized(), IsAspectRatioLocked(), IsCropped(), GetWindowItem().Width(), GetWindowItem().Height()));
            if (GetWindowItem().IsMinimized())
            {
                return;
            }
            SetOriginalWidth(GetWindowItem().Width());
            SetOriginalHeight(GetWindowItem().Height());
            if (IsAspectRatioLocked())
            {
                if (IsCropped())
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
                GetWindowItem().CaptureMonitorLayout();
                ResetInvalidCrop();
            }
            GetShrinkBox()?.UpdateThumbnail(false, false);
        }

        /// <summary>
        /// Centres the PiP on the original window. If another PiP has the same whole-number
        /// position, both axes move by 20. The scan restarts after each move, because the new spot
        /// may hit a box that was already checked.
        /// </summary>
        private void CenterOnOriginalWindow()
        {
            pipLeft = Wpf.Helpers.WpfHelpers.ToDipX(GetWindowItem().X + GetWindowItem().Width() / 2) - pipWidth / 2d;
            pipTop = Wpf.Helpers.WpfHelpers.ToDipX(GetWindowItem().Top() + GetWindowItem().Height() / 2) - pipHeight / 2d;
            bool moved;
            do
            {
                moved = false;
                foreach (ShrinkBox.ShrinkBoxWindow other in shrinkBoxes)
                {
                    if (other != GetShrinkBox() && (int)pipLeft == (int)other.Left && (int)pipTop == (int)other.Top)
                    {
                        pipLeft += 20d;
                        pipTop += 20d;
                        moved = true;
                        break;
                    }
                }
            } while (moved);
        }

        public void HideOriginalWindow()
        {
            if (IsLivePreview())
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
        public void ShowHiddenOriginal()
        {
            bool monitorChanged = false;
            if (sourceMonitorInfo.MonitorArea.Left != pipMonitorInfo.MonitorArea.Left || sourceMonitorInfo.MonitorArea.Top != pipMonitorInfo.MonitorArea.Top)
            {
                // GetCenteredPoint places the original's rectangle on the PiP's monitor. The width and
                // height are kept and only the origin changes.
                NativeMethods.NativePoint position = WindowNative.GetCenteredPoint(new NativeMethods.NativeRect(pipMonitorInfo.MonitorArea.Left, pipMonitorInfo.MonitorArea.Top, pipMonitorInfo.MonitorArea.Right, pipMonitorInfo.MonitorArea.Bottom), originalRect);
                originalRect = new NativeMethods.NativeRect(position.X, position.Y, position.X + (originalRect.Right - originalRect.Left), position.Y + (originalRect.Bottom - originalRect.Top));
                if (wasMaximized)
                {
                    // For a maximized window only the origin moves, by the offset between the two
                    // monitors.
                    SetOriginalLeft(GetOriginalLeft() + (pipMonitorInfo.MonitorArea.Left - sourceMonitorInfo.MonitorArea.Left));
                    SetOriginalTop(GetOriginalTop() + (pipMonitorInfo.MonitorArea.Top - sourceMonitorInfo.MonitorArea.Top));
                }
                else
                {
                    SetOriginalLeft(position.X);
                    SetOriginalTop(position.Y);
                    // Clamped to the U45O bounds of the PiP's monitor. An overflow on the right or
                    // bottom shrinks the size instead of moving the window.
                    if (GetOriginalLeft() < pipMonitorInfo.WorkArea.Left)
                    {
                        SetOriginalLeft(pipMonitorInfo.WorkArea.Left);
                    }
                    if (GetOriginalTop() < pipMonitorInfo.WorkArea.Top)
                    {
                        SetOriginalTop(pipMonitorInfo.WorkArea.Top);
                    }
                    if (GetOriginalLeft() + GetOriginalWidth() > pipMonitorInfo.WorkArea.Right)
                    {
                        SetOriginalWidth(pipMonitorInfo.WorkArea.Right - GetOriginalLeft());
                    }
                    if (GetOriginalTop() + GetOriginalHeight() > pipMonitorInfo.WorkArea.Bottom)
                    {
                        SetOriginalHeight(pipMonitorInfo.WorkArea.Bottom - GetOriginalTop());
                    }
                }
                monitorChanged = true;
            }
            // The live-hidden original was never minimized, so it only needs to be moved back and
            // made opaque again.
            if (IsLivePreview())
            {
                WindowNative.SetWindowPosition(GetWindowItem().Handle(), GetOriginalLeft(), GetOriginalTop());
                WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 4u, true);
                if (wasMaximized)
                {
                    NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, originalRect.Left, originalRect.Top, originalRect.Right - originalRect.Left, originalRect.Bottom - originalRect.Top, 0);
                    NativeMethods.ShowWindow(GetWindowItem().Handle(), 3);
                }
                else if ((WindowNative.GetWindowStyle(GetWindowItem().Handle()) & WS_MINIMIZE) != 0u)
                {
                    WindowNative.SetWindowPosition(GetWindowItem().Handle(), GetOriginalLeft(), GetOriginalTop());
                }
                // Uses full opacity unless the item has its own opacity (Uhk()), in which case
                // Fj4() is used.
                byte opacity = (byte)(!GetWindowItem().IsOpacityEnabled() ? 255 : GetWindowItem().OpacityLevel());
                WindowNative.SetWindowOpacity(GetWindowItem().Handle(), opacity);
                SetOriginalTransparent(false);
                if (GetWindowItem().IsHiddenFromTaskbar())
                {
                    WindowNative.SetTaskbarButtonVisible(GetWindowItem().Handle(), true);
                }
                NativeMethods.SetForegroundWindow(GetWindowItem().Handle());
            }
            else
            {
                // A minimized original is moved by rewriting its placement. In the maximized case
                // the m4pt origin comes from the stored left/top.
                if (monitorChanged)
                {
                    NativeMethods.WindowAttributeData placement = default(NativeMethods.WindowAttributeData);
                    NativeMethods.GetWindowPlacement(GetWindowItem().Handle(), ref placement);
                    placement.NormalPosition = originalRect;
                    if (wasMaximized)
                    {
                        placement.MaxPosition.X = GetOriginalLeft();
                        placement.MaxPosition.Y = GetOriginalTop();
                    }
                    else
                    {
                        placement.MaxPosition.X += pipMonitorInfo.MonitorArea.Left - sourceMonitorInfo.MonitorArea.Left;
                        placement.MaxPosition.Y += pipMonitorInfo.MonitorArea.Top - sourceMonitorInfo.MonitorArea.Top;
                    }
                    NativeMethods.SetWindowPlacement(GetWindowItem().Handle(), ref placement);
                }
                if (!WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 5u, false))
                {
                    NativeMethods.ShowWindow(GetWindowItem().Handle(), 5);
                }
                if (wasMaximized)
                {
                    if (!WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 3u, false))
                    {
                        NativeMethods.ShowWindow(GetWindowItem().Handle(), 3);
                    }
                }
                else if (!WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 9u, false))
                {
                    NativeMethods.ShowWindow(GetWindowItem().Handle(), 9);
                }
                if (GetWindowItem().IsHiddenFromTaskbar())
                {
                    WindowNative.SetTaskbarButtonVisible(GetWindowItem().Handle(), true);
                }
                byte opacity = (byte)(!GetWindowItem().IsOpacityEnabled() ? 255 : GetWindowItem().OpacityLevel());
                WindowNative.SetWindowOpacity(GetWindowItem().Handle(), opacity);
                NativeMethods.SetForegroundWindow(GetWindowItem().Handle());
            }
            // Runs on every path, including a failed restore step.
            SetOriginalHidden(false);
        }

        /// <summary>
        /// False when the original's opacity is 2 or less, when it should have a taskbar button but
        /// IsInteractiveWindow says no, or when S1I holds.
        /// </summary>
        public bool IsOriginalVisible()
        {
            if (WindowNative.GetWindowOpacity(GetWindowItem().Handle()) <= 2)
            {
                return false;
            }
            if (GetWindowItem().IsHiddenFromTaskbar() && !WindowNative.IsInteractiveWindow(GetWindowItem().Handle()))
            {
                return false;
            }
            if (IsNearlyTransparent(GetWindowItem()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both values used here are at or under the threshold of 2 in IsOriginalVisible. Skipped when the
        /// original is shown or already in the asked state.
        /// </summary>
        public void SetOverlayVisible(bool transparent)
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            if (transparent == IsOriginalTransparent())
            {
                return;
            }
            WindowNative.SetWindowOpacity(GetWindowItem().Handle(), (byte)(transparent ? 0 : 1));
            SetOriginalTransparent(transparent);
        }

        /// <summary>
        /// Does nothing when the original already sits at (0, 0).
        /// </summary>
        public void MoveOriginalOnScreen()
        {
            NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
            NativeMethods.GetWindowRect(GetWindowItem().Handle(), ref rect);
            if (rect.Left == 0 && rect.Top == 0)
            {
                return;
            }
            log.Info(string.Format("Moving the original window to non-offscreen position on the monitor where the shrink is: {0}, {1}", pipMonitorInfo.WorkArea.Left, pipMonitorInfo.WorkArea.Top));
            NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, pipMonitorInfo.WorkArea.Left, pipMonitorInfo.WorkArea.Top, 0, 0, 1045);
        }

        public void Minimize()
        {
            GetShrinkBox()?.EnterPipMode();
        }

        /// <summary>
        /// Only with live preview and mouse interaction. A window that moved is reported to the PiP
        /// at idle priority and left where it is for this round. One that stayed put is pushed back
        /// to the hidden spot.
        /// </summary>
        private void SyncOriginalPosition()
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
            if (!NativeMethods.GetWindowRect(GetWindowItem().Handle(), ref rect))
            {
                return;
            }
            if (IsLivePreview() && IsInteractive())
            {
                if (rect.Left != lastOriginalRect.Left || rect.Top != lastOriginalRect.Top || rect.Right != lastOriginalRect.Right || rect.Bottom != lastOriginalRect.Bottom)
                {
                    lastOriginalRect.Left = rect.Left;
                    lastOriginalRect.Top = rect.Top;
                    lastOriginalRect.Right = rect.Right;
                    lastOriginalRect.Bottom = rect.Bottom;
                    ActionQueue.QueueManager.EnsureRunInUiThread(new Action(() => GetShrinkBox()?.OnMonitorRectChanged(rect)), "8O5LF", false, DispatcherPriority.ApplicationIdle);
                    return;
                }
                MoveOriginalToHiddenPosition(rect);
            }
        }

        public void SyncWithOriginal()
        {
            SyncOriginalPosition();
            if (GetShrinkBox() != null)
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(new Action(RefreshShrinkBox), "Z7OKX", false, DispatcherPriority.ApplicationIdle);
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
            if (!WindowNative.SetTaskbarButtonVisible(GetWindowItem().Handle(), false))
            {
                log.WarnMessage("Failed to remove taskbar button from the window");
            }
            if (!WindowNative.SetWindowOpacity(GetWindowItem().Handle(), 0))
            {
                log.ErrorAndNotify("Win32Wrapper.SetWindowOpacity failed", false);
                return false;
            }
            SetOriginalTransparent(true);
            // When coming from an already hidden state, the stored wasMaximized and originalRect
            // from the first hide are kept.
            if (!fromHidden)
            {
                wasMaximized = (GetWindowItem().WindowStyle & WS_MAXIMIZE) != 0u;
                if (wasMaximized)
                {
                    NativeMethods.ShowWindow(GetWindowItem().Handle(), 9);
                }
                NativeMethods.GetWindowRect(GetWindowItem().Handle(), ref originalRect);
            }
            else
            {
                NativeMethods.ShowWindow(GetWindowItem().Handle(), 4);
            }
            IntPtr monitor = NativeMethods.MonitorFromRect(ref originalRect, NativeMethods.MonitorDefault.MONITOR_DEFAULTTONEAREST);
            NativeMethods.MonitorInfo monitorInfo = new NativeMethods.MonitorInfo();
            NativeMethods.GetMonitorInfo(monitor, monitorInfo);
            // A maximized window is sized to the U45O bounds of its nearest monitor, so the live
            // view matches its maximized layout.
            if (wasMaximized)
            {
                lastOriginalRect = monitorInfo.WorkArea;
                NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, lastOriginalRect.Left, lastOriginalRect.Top, lastOriginalRect.Right - lastOriginalRect.Left, lastOriginalRect.Bottom - lastOriginalRect.Top, 0);
            }
            else
            {
                lastOriginalRect = originalRect;
            }
            SetLivePreview(true);
            // Must be set before asQ, which stores nothing while the original is not marked
            // hidden.
            SetOriginalHidden(true);
            // Computes the hidden spot from this window's monitor, then r9K moves the original
            // there.
            UpdateHiddenPosition();
            OnMouseLeft();
            OnAppActivated();
            return true;
        }

        private void HideOriginalWindowMinimized()
        {
            // wasMaximized is read again only when mhF() is false.
            if (!GetWindowItem().IsShrunk())
            {
                wasMaximized = (GetWindowItem().WindowStyle & WS_MAXIMIZE) != 0u;
            }
            // SetWindowVisibilityState is tried first. ShowWindow is used only when it reports failure.
            if (!WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 6u, false))
            {
                NativeMethods.ShowWindow(GetWindowItem().Handle(), 6);
            }
            NativeMethods.ShowWindow(GetWindowItem().Handle(), 0);
            SetLivePreview(false);
            SetOriginalHidden(true);
            OnAppActivated();
        }

        private void RestoreOriginalPlacement()
        {
            if (IsLivePreview())
            {
                if (wasMaximized)
                {
                    NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, originalRect.Left, originalRect.Top, originalRect.Right - originalRect.Left, originalRect.Bottom - originalRect.Top, 0);
                    NativeMethods.ShowWindow(GetWindowItem().Handle(), 3);
                    return;
                }
                NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, GetOriginalLeft(), GetOriginalTop(), GetOriginalWidth(), GetOriginalHeight(), 0);
                NativeMethods.ShowWindow(GetWindowItem().Handle(), 6);
                return;
            }
            WindowNative.SetWindowPosition(GetWindowItem().Handle(), GetOriginalLeft(), GetOriginalTop());
            NativeMethods.ShowWindow(GetWindowItem().Handle(), wasMaximized ? 3 : 6);
        }

        /// <summary>
        /// Puts the original back, sends it message 16 and waits one second on a helper thread. The
        /// caller is blocked for that time by Join. If the window still exists, it is moved back to
        /// where it was and the user is told it refused.
        /// </summary>
        public void CloseWindow()
        {
            log.Info("Close window event");
            NativeMethods.NativeRect originalPosition = default(NativeMethods.NativeRect);
            // Only a live-hidden original has a meaningful spot to return to. Otherwise
            // originalPosition stays at zero.
            if (IsLivePreview())
            {
                NativeMethods.GetWindowRect(GetWindowItem().Handle(), ref originalPosition);
            }
            RestoreOriginalPlacement();
            NativeMethods.SendMessage(GetWindowItem().Handle(), 16, IntPtr.Zero, IntPtr.Zero);
            Thread thread = new Thread(() =>
            {
                Thread.Sleep(1000);
                if (NativeMethods.IsWindow(GetWindowItem().Handle()))
                {
                    if (IsLivePreview())
                    {
                        WindowNative.SetWindowPosition(GetWindowItem().Handle(), originalPosition.Left, originalPosition.Top);
                    }
                    log.Info(string.Format("Window {0} refused to close", GetWindowItem()));
                    AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.Text("Window refused to close"), null, null, null);
                }
            }) { Name = string.Format("Close window thread for {0}", GetWindowItem()) };
            thread.Start();
            thread.Join();
        }

        private void RestoreOriginalWindow()
        {
            RestoreOriginalPlacement();
            if (GetWindowItem().IsHiddenFromTaskbar())
            {
                WindowNative.SetTaskbarButtonVisible(GetWindowItem().Handle(), true);
            }
            if ((WindowNative.GetWindowStyle(GetWindowItem().Handle()) & WS_MAXIMIZE) == 0u)
            {
                WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 9u, true);
            }
            WindowNative.SetWindowVisibilityState(GetWindowItem().Handle(), 6u, true);
            WindowNative.SetWindowOpacity(GetWindowItem().Handle(), GetWindowItem().IsOpacityEnabled() ? GetWindowItem().OpacityLevel() : (byte)255);
            SetOriginalTransparent(false);
        }

        public void MinimizeOtherWindows()
        {
            log.Info("Minimize other windows event");
            WindowManagement.WindowManager.MinimizeOtherWindows(GetWindowItem());
        }

        /// <summary>
        /// Rebuilds the PiP in live mode. placeAtDefault is false so T1q keeps the geometry
        /// captured during teardown.
        /// </summary>
        public void EnableLivePreview()
        {
            log.Info("Enable live preview event");
            Unshrink(false, false, true);
            GetWindowItem().SetShrunkState(false, true);
            SetLivePreview(true);
            Shrink(new Action(OnReshrinkSucceeded), new Action<string>(OnReshrinkFailed), false, false);
        }

        /// <summary>
        /// Needs an open PiP, since GetShrinkBox() is used without a null check.
        /// </summary>
        public void DisableLivePreview()
        {
            log.Info("Disable live preview event");
            if (IsDragOnNonTextEnabled())
            {
                DisableSmartDrag();
            }
            if (IsInteractive())
            {
                DisableMouseInteract(null);
            }
            RestoreOriginalWindow();
            NativeMethods.ShowWindow(GetWindowItem().Handle(), 0);
            SetLivePreview(false);
            GetShrinkBox().SetHandCursor();
        }

        public void LockAspectRatio()
        {
            SetKeepResizeRatio(true);
            if (IsCropped())
            {
                ApplyCropLayout(true, true);
                SaveCropLayout();
            }
            else
            {
                FitToSourceRatio();
            }
            GetShrinkBox()?.UpdateThumbnail(false, false);
        }

        public void UnlockAspectRatio()
        {
            SetKeepResizeRatio(false);
            UpdateMinimumSize();
        }

        public static bool HasShrinkBoxForApp(string processName)
        {
            return shrinkBoxes.Any(shrinkBoxItem => processName == shrinkBoxItem.GetState().GetWindowItem().AppKey());
        }

        /// <summary>
        /// A window at 0.15 or less counts for this check.
        /// </summary>
        public static bool IsNearlyTransparent(WindowManagement.ManagedWindow windowItem)
        {
            return WindowNative.GetVisibleAreaRatio(windowItem.Handle()) <= 0.15;
        }

        public void UpdateHiddenPosition()
        {
            // These fields are static, so the last window to call UpdateHiddenPosition decides the hidden spot for
            // every instance.
            hiddenLeft = GetWindowItem().MonitorItem().Info.MonitorArea.Left - 1;
            hiddenBottom = GetWindowItem().MonitorItem().Info.MonitorArea.Bottom - 1;
        }

        /// <summary>
        /// Runs at idle priority. Without IsTopmost() only ConfirmDialog.ShowProOnlyDialog() is called. The hook is installed
        /// once per window thread, and a failure leaves HasHoverHandlers() false.
        /// </summary>
        public void EnableMouseInteract(Action onDone = null, Action onFailed = null)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(new Action(() =>
            {
                if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
                {
                    ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                    return;
                }
                SetMouseInteract(true);
                if (IsDragOnNonTextEnabled() && BriroTix.Settings.Instance.Features.Shrink.ShowMouseInteractTipDialog)
                {
                    BriroTix.UI.Features.ShrinkBox.ShrinkPIPTipDialog.ShowTipDialog();
                }
                GetShrinkBox()?.RefreshCursor();
                if (!HasHoverHandlers())
                {
                    int processId = GetWindowItem().ProcessId();
                    windowThreadId = NativeMethods.GetWindowThreadProcessId(GetWindowItem().Handle(), ref processId);
                    SetHookInstalled(ShrinkInteractHook.InstallHookIfNeeded(windowThreadId));
                    if (!HasHoverHandlers())
                    {
                        log.WarnMessage(string.Format("Failed InstallHookIfNeeded(windowThreadId). for window thread id {0}", windowThreadId));
                    }
                }
                onDone?.Invoke();
            }), "LSOYM", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Does nothing until both a window thread id and a nonzero ShrinkInteractHook.GetHookMessageId() exist.
        /// </summary>
        public void OnHoverStarted()
        {
            if (windowThreadId == 0u)
            {
                return;
            }
            if (ShrinkInteractHook.GetHookMessageId() == 0u)
            {
                return;
            }
            NativeMethods.PostThreadMessage(windowThreadId, ShrinkInteractHook.GetHookMessageId(), UIntPtr.Zero, GetWindowItem().Handle());
        }

        public void OnHoverEnded()
        {
            if (windowThreadId == 0u)
            {
                return;
            }
            if (ShrinkInteractHook.GetHookMessageId() == 0u)
            {
                return;
            }
            NativeMethods.PostThreadMessage(windowThreadId, ShrinkInteractHook.GetHookMessageId(), UIntPtr.Zero, IntPtr.Zero);
        }

        public void EnableSmartDrag()
        {
            log.Info("Enable smart drag event");
            SetDragOnNonTextEnabled(true);
            if (IsInteractive() && BriroTix.Settings.Instance.Features.Shrink.ShowMouseInteractTipDialog)
            {
                BriroTix.UI.Features.ShrinkBox.ShrinkPIPTipDialog.ShowTipDialog();
            }
        }

        public void DisableSmartDrag()
        {
            log.Info("Disable smart drag event");
            SetDragOnNonTextEnabled(false);
        }

        /// <summary>
        /// The hook is removed at once, while the PiP update is queued for idle time.
        /// </summary>
        public void DisableMouseInteract(Action onDone = null)
        {
            if (HasHoverHandlers())
            {
                ShrinkInteractHook.UninstallHook(windowThreadId);
                SetHookInstalled(false);
            }
            ActionQueue.QueueManager.EnsureRunInUiThread(new Action(() =>
            {
                SetMouseInteract(false);
                GetShrinkBox()?.SetHandCursor();
                onDone?.Invoke();
            }), "TG95M", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Opens at most one crop window, and only while a PiP exists. With applyLayout the crop is
        /// turned off first so the whole source is shown while selecting.
        /// </summary>
        public void EnterShrinkMode(bool applyLayout = true, bool freshSelection = false, CropOriginRef cropState = null, bool useCurrentCrop = true)
        {
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }
            if (GetCropWindow() != null)
            {
                return;
            }
            if (GetShrinkBox() == null)
            {
                return;
            }
            GetWindowItem().UpdateAnchorPosition();
            SaveCropLayout();
            // The non-short-circuit & works the same here, since both operands are plain bools.
            if (cropState == null & useCurrentCrop)
            {
                cropState = GetCropOrigin();
            }
            SetCropWindow(new BriroTix.Features.ShrinkBox.ShrinkCropBox(this, cropState, freshSelection) { Owner = GetShrinkBox() });
            GetCropWindow().Closing += OnCropWindowClosing;
            if (applyLayout)
            {
                ResetCropView(IsCropped(), false);
            }
            GetCropWindow().Show();
        }

        public void AttachCropWindow(BriroTix.Features.ShrinkBox.ShrinkCropBox window)
        {
            SetCropWindow(window);
            GetCropWindow().Owner = GetShrinkBox();
            GetCropWindow().Closing += OnAttachedCropWindowClosing;
            WindowNative.SetWindowAlwaysOnTop(window.GetWindowHandle(), true, 0);
        }

        public void EndCropEditing(bool apply)
        {
            if (GetCropWindow() == null)
            {
                return;
            }
            GetCropWindow().SetRestoreOnClose(apply);
            GetCropWindow().Close();
        }

        /// <summary>
        /// On a thumbnail failure the PiP is turned off through gQ8. SaveCropProps runs last so the
        /// stored values match the final state.
        /// </summary>
        public void ResetCropView(bool fitToSource = false, bool resetCrop = false)
        {
            SetCropEnabled(false);
            if (GetShrinkBox() != null)
            {
                if (fitToSource)
                {
                    FitToSourceRatio();
                }
                int errorCode = 0;
                if (GetShrinkBox()?.UpdateThumbnailProperties(out errorCode, true, false) != true)
                {
                    log.ErrorAndNotify(string.Format("DisableCropZoom: ShrinkBoxItem.DwmResizeThumbnail failed ({0}, {1}). Aborting", GetShrinkBox() == null, errorCode), false);
                    AppCore.ShellApplication.GetNotifier().ShowWarning(string.Format("There was un unexpected error while updating the PiP thumbnail view ({0}, {1}). PiP was disabled", GetShrinkBox() == null, errorCode), null, null, null);
                    GetWindowItem().UnshrinkWindow(null, true, true);
                }
            }
            if (resetCrop)
            {
                cropLeft = cropRight = cropTop = cropBottom = 0;
            }
            SaveCropProps();
        }

        public void ApplySavedCrop()
        {
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }
            SetCropState(cropLeft, cropRight, cropTop, cropBottom, IsAspectRatioLocked(), true, true);
        }

        /// <summary>
        /// Stores a crop and turns cropping on. Left and top are clamped to at least 0, and right
        /// and bottom to at most vwy()/VwC(). For example, right 2000 with vwy 1920 becomes 1920.
        /// </summary>
        public void SetCropState(int left, int right, int top, int bottom, bool applyLayout = false, bool keepPipSize = true, bool refresh = false)
        {
            // The saved position is brought back only when the crop goes from off to on, so
            // re-applying an active crop does not snap the PiP back.
            bool wasDisabled = !isCropEnabled;
            isCropEnabled = true;
            cropLeft = left >= 0 ? left : 0;
            cropRight = right <= GetWindowItem().RawWidth() ? right : GetWindowItem().RawWidth();
            cropTop = top >= 0 ? top : 0;
            cropBottom = bottom <= GetWindowItem().RawHeight() ? bottom : GetWindowItem().RawHeight();
            // Records the monitor, so T1q and p13 can drop the crop once the scale changes.
            cropMonitor = GetWindowItem().MonitorItem();
            if (applyLayout)
            {
                ApplyCropLayout(keepPipSize, wasDisabled);
            }
            if (refresh)
            {
                GetWindowItem().UpdateAnchorPosition();
            }
            if (GetShrinkBox()?.UpdateThumbnail(false, false) == false)
            {
                log.ErrorAndNotify("SetCropState: ShrinkBoxItem?.DwmResizeThumbnail() failed", false);
            }
            SaveCropProps();
        }

        public void ClearCropState()
        {
            if (GetShrinkBox() == null)
            {
                return;
            }
            FitToSourceRatio();
            UpdatePipGeometry();
            ResetCropView(false, false);
        }

        /// <summary>
        /// An unusable state resets the PiP to the full window. Otherwise the minimums and size
        /// from before editing come back, at the current spot if the PiP was moved.
        /// </summary>
        public void RestoreCropOrigin(CropOriginRef cropState)
        {
            if (!cropState.Enabled)
            {
                ClearCropState();
                return;
            }
            if (GetShrinkBox() != null)
            {
                GetShrinkBox().MinWidth = minWidth = savedMinWidth;
                GetShrinkBox().MinHeight = minHeight = savedMinHeight;
                double left, top;
                if (pipMoved)
                {
                    left = GetShrinkBox().Left;
                    top = GetShrinkBox().Top;
                }
                else
                {
                    left = savedLeft;
                    top = savedTop;
                }
                GetShrinkBox().ClampBounds(left, top, savedWidth, savedHeight);
                UpdatePipGeometry();
                if (IsCropped())
                {
                    GetWindowItem().UpdateAnchorPosition();
                }
            }
            SetCropState(cropState.Left, cropState.Right, cropState.Top, cropState.Bottom, true, true, false);
            GetShrinkBox()?.OnSizeChanged();
        }

        /// <summary>
        /// Resizes the PiP to the source's ratio. On the first layout the shorter PiP side is kept
        /// and the longer one grows. Later the PiP's own longer side is kept.
        /// </summary>
        private void FitToSourceRatio()
        {
            if (GetShrinkBox() == null)
            {
                return;
            }
            UpdatePipGeometry();
            if (IsCropped())
            {
                GetWindowItem().UpdateAnchorPosition();
            }
            else
            {
                GetWindowItem().CaptureMonitorLayout();
            }
            if (GetWindowItem().RawWidth() <= 0 || GetWindowItem().RawHeight() <= 0)
            {
                log.WarnMessage(string.Format("Invalid WindowItem.DwmXSize and/or WindowItem.DwmYSiz: {0},{1}", GetWindowItem().RawWidth(), GetWindowItem().RawHeight()));
                return;
            }
            UpdateMinimumSizeFromReference(GetWindowItem().RawWidth(), GetWindowItem().RawHeight());
            double width = pipWidth;
            double height = pipHeight;
            // IsFirstLayout() is true only until the first successful T1q.
            bool fitByPip = !IsFirstLayout();
            // First layout: 300x300 with vwy 1600 and VwC 900 gives width 533.3, height 300.
            // Later: 400x300 gives height 225.
            if (IsFirstLayout() ? GetWindowItem().RawWidth() >= GetWindowItem().RawHeight() : pipWidth >= pipHeight)
            {
                if (fitByPip)
                {
                    height = pipWidth * GetWindowItem().RawHeight() / GetWindowItem().RawWidth();
                }
                else
                {
                    width = pipHeight * GetWindowItem().RawWidth() / GetWindowItem().RawHeight();
                }
            }
            else if (fitByPip)
            {
                width = pipHeight * GetWindowItem().RawWidth() / GetWindowItem().RawHeight();
            }
            else
            {
                height = pipWidth * GetWindowItem().RawHeight() / GetWindowItem().RawWidth();
            }
            GetShrinkBox().SetSizeLimits(width, height);
            pipWidth = width;
            pipHeight = height;
            GetShrinkBox().SetRatios(width, height);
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
            if (cropLeft > GetWindowItem().RawWidth() || cropTop > GetWindowItem().RawHeight())
            {
                log.Info("Invalid crop state");
                ResetCropView(true, true);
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
            if (GetShrinkBox() == null)
            {
                return;
            }
            UpdatePipGeometry();
            if (IsCropped())
            {
                GetWindowItem().UpdateAnchorPosition();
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
                left = GetShrinkBox().Left;
                top = GetShrinkBox().Top;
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
                left = Wpf.Helpers.WpfHelpers.ToDipX(GetWindowItem().RelativeLeft() + cropLeft * GetWindowItem().MonitorItem().GetInverseWidthScale());
                top = Wpf.Helpers.WpfHelpers.ToDipY(GetWindowItem().RelativeTop() + cropTop * GetWindowItem().MonitorItem().GetInverseWidthScale());
                width = Wpf.Helpers.WpfHelpers.ToDipX((cropRight - cropLeft) * GetWindowItem().MonitorItem().GetInverseWidthScale());
                height = Wpf.Helpers.WpfHelpers.ToDipY((cropBottom - cropTop) * GetWindowItem().MonitorItem().GetInverseWidthScale());
            }
            GetShrinkBox().ClampBounds(left, top, width, height);
            GetShrinkBox().OnSizeChanged();
        }

        public void OnMouseLeft()
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
            NativeMethods.GetWindowRect(GetWindowItem().Handle(), ref rect);
            MoveOriginalToHiddenPosition(rect);
        }

        /// <summary>
        /// Parks the original one pixel inside the left and bottom edge recorded by UpdateHiddenPosition. For
        /// example, a monitor edge of 0 and a bottom of 1080 give hiddenLeft -1 and hiddenBottom
        /// 1079, so the window goes to (0, 1078).
        /// </summary>
        public void MoveOriginalToHiddenPosition(NativeMethods.NativeRect rect)
        {
            if (!IsOriginalHidden())
            {
                return;
            }
            // Nothing is moved while the PiP's MLS() is true.
            if (GetShrinkBox()?.IsLiveMoving() ?? false)
            {
                return;
            }
            // Already parked, so the window is not moved again.
            if (rect.Left == hiddenLeft + 1 && rect.Top == hiddenBottom - 1)
            {
                return;
            }
            log.Info(string.Format("Moving original window to near hidden position: ({0},{1}) (previous position: ({2},{3})", hiddenLeft, hiddenBottom, rect.Left, rect.Top));
            NativeMethods.SetWindowPos(GetWindowItem().Handle(), IntPtr.Zero, hiddenLeft + 1, hiddenBottom - 1, 0, 0, 1045);
        }

        public static void RefreshTrackedShrinkBoxes()
        {
            if (trackedShrinkBoxes.Count == 0)
            {
                return;
            }
            WindowManagement.WindowManager.ShowFakeThumbnailWindow();
        }

        private bool IsCurrentApp(string appName)
        {
            return string.Equals(appName, GetWindowItem().AppKey(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Waits two seconds, then attaches only if h49K() holds, a PiP exists and nothing is
        /// attached yet.
        /// </summary>
        private void AttachAutoPosition()
        {
            Thread.Sleep(2000);
            if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
            {
                return;
            }
            SetAutoPosition(true);
            if (GetShrinkBox() == null)
            {
                return;
            }
            if (AutoMover != null)
            {
                return;
            }
            AutoMover = WindowManagement.WindowManager.GetAnchorEngine()?.AddElement((Monitors.IMonitorPreference)GetShrinkBox(), (VirtualPositioning.IVirtualPosition)null, GetShrinkBox().GetWindowHandle(), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(pipLeft), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(pipTop));
        }

        private void DetachAutoPosition()
        {
            Thread.Sleep(2000);
            SetAutoPosition(false);
            if (AutoMover == null)
            {
                return;
            }
            if (GetShrinkBox() == null)
            {
                return;
            }
            if (WindowManagement.WindowManager.GetAnchorEngine() != null)
            {
                WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(GetShrinkBox());
            }
            AutoMover = null;
        }

        private void RefreshShrinkBox()
        {
            GetShrinkBox()?.UpdateThumbnail();
        }

        private void OnReshrinkSucceeded()
        {
            GetWindowItem().SetShrunkState(true, true);
        }

        /// <summary>
        /// A failed rebuild leaves the item in its non-shrunk state.
        /// </summary>
        private void OnReshrinkFailed(string error)
        {
            AppCore.ShellApplication.GetNotifier().ShowError("Failed to re-shrink window due to error: " + error, null, null, null, false);
            GetWindowItem().SetShrunkState(false, false);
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
