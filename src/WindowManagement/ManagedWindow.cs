using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using AppCore;
using Platform;
using Unclassified.TxLib;
using NativeMethods = Interop2.NativeMethods;

namespace WindowManagement
{
    /// <summary>
    /// Represents a top level window
    /// </summary>
    public class ManagedWindow
    {
        /// <summary>
        /// One logger shared by every instance and tagged with a fixed code, so all log lines from
        /// window tracking carry the same tag.
        /// </summary>
        private static readonly Logging.AppLogger Logger = new Logging.AppLogger("B97KY");

        /// <summary>
        /// Native handle of the tracked window. It is fixed for the object's lifetime and is passed
        /// to nearly every native call, and it also appears in ToString, FormatLabel and
        /// DescribeWithHandle.
        /// </summary>
        private readonly nint handle;
        private string processName;
        private string appKey;
        private int processId;
        private string windowClass;
        /// <summary>
        /// Per-AppKey settings entry. Initialize sets it either to the saved entry (and then marks
        /// HasSavedSettings) or to a new unsaved entry for the same AppKey, so it is null only
        /// before Initialize has run.
        /// </summary>
        private BriroTix.Settings.WindowSettingsType settings;
        private int top;
        private int width;
        private int height;
        /// <summary>
        /// Frame bounds mapped by CaptureMonitorLayout from raw pixels through the monitor's
        /// inverse width scale; RefreshHighlighter places the highlight frame from these four
        /// values.
        /// </summary>
        private int relativeLeft;
        private int relativeTop;
        private int relativeWidth;
        private int relativeHeight;
        /// <summary>
        /// Extended frame bounds in physical pixels as last read by CaptureMonitorLayout, before
        /// any scaling; UpdateAnchorPosition compares RawWidth with the scaled window width.
        /// </summary>
        private int rawLeft;
        private int rawTop;
        private int rawWidth;
        private int rawHeight;
        /// <summary>
        /// Window rect from ApplyWindowState clamped to the monitor's WorkArea rect, or to its MonitorArea
        /// rect when the window exactly fills MonitorArea; all four are set to zero while the window is
        /// minimized.
        /// </summary>
        private int storedLeft;
        private int storedTop;
        private int storedWidth;
        private int storedHeight;
        /// <summary>
        /// True only when the window rect equals the monitor's MonitorArea rect on all four edges; it
        /// picks which rect ApplyWindowState clamps the stored bounds to and whether
        /// RefreshHighlighter clamps a maximized frame.
        /// </summary>
        private bool isFullMonitor;
        private int edgeOffset;
        /// <summary>
        /// Set by RefreshZOrder when windows above this one in z-order use up its whole visible
        /// area; a change of value calls UpdateRendererForCoverage, which suspends or resumes the
        /// renderer.
        /// </summary>
        private bool isCovered;
        /// <summary>
        /// Latched to true by HandleEdgeWindow. Once set, HandleEdgeWindow returns at once on every
        /// later call, and nothing in this class sets it back to false.
        /// </summary>
        private bool isSuppressed;
        /// <summary>
        /// Vertical distance below a window's top edge used as the probe height in HandleEdgeWindow
        /// and as the title band height in IsPointInTitleBar; SyncSizeWithMonitor fills it.
        /// </summary>
        private int captionHeight;
        /// <summary>
        /// Set by CheckPosition when the rect from GetWindowRect and the NormalPosition rect from GetWindowPlacement disagree; a
        /// mismatch keeps the highlight frame square in UpdateHighlighterCorners.
        /// </summary>
        private bool isPositionMismatched;
        private bool isVisible;
        private bool hasSavedSettings;
        private bool isShrunk;
        /// <summary>
        /// True while a shrink or unshrink is running; ApplyWindowState returns at once while it is
        /// set, and IsShrinkRefreshAllowed and TryRecoverShrink also stand aside.
        /// </summary>
        private bool isShrinkTransitioning;
        private bool isDarkModeActive;
        private bool filterImages;
        private bool fixColors;
        private bool autoDisableDarkMode;
        private bool isOpacityEnabled;
        private bool isClickThroughEnabled;
        private bool disableOpacityWhenMouseAbove;
        private bool isTopmostEnabled;
        /// <summary>
        /// Set together with isTopmostEnabled by SetOnTop; Initialize also seeds it from the
        /// window's real topmost state, so a window that was already topmost counts as set on top
        /// without isTopmostEnabled.
        /// </summary>
        private bool isSetTop;
        private bool isAnchored;
        private bool isAnchorPinned;
        private bool isDisabledWhenMaximized;
        private bool isBrowserWindow;
        /// <summary>
        /// Non-null for a window tracked on behalf of another ManagedWindow. Such a window takes
        /// its AppKey from PictureInPicture.PipSession.GetAppKey(parent), is never closed or minimized here, gets no
        /// highlight frame, and passes crop editor toggles to the parent.
        /// </summary>
        private readonly ManagedWindow parentWindow;
        /// <summary>
        /// Shrink session, created lazily by Initialize (when asked), EnsureDynamicState or
        /// ShrinkWindow2. Most callers go through the null-conditional operator; UnshrinkWindow and
        /// the crop and shrink toggles call it directly.
        /// </summary>
        private PictureInPicture.PipSession shrinkSession;
        /// <summary>
        /// Anchor overlay entry for this window. ShowAnchorOverlay creates it, and the Closed
        /// handler it installs sets this field back to null, so RemoveOverlay only needs to close
        /// the entry.
        /// </summary>
        private BriroTix.AnchorItem mainWindow;
        private bool isGlassMode;
        private bool glassModeFilterImages;
        private double backgroundLevel;
        /// <summary>
        /// Last nonzero extended style read by ApplyWindowState; it is not refreshed while the
        /// taskbar state reports that it needs an extended style restore.
        /// </summary>
        private uint storedExtendedStyle;
        private nint monitorHandle;
        private Monitoring.MonitorItem monitorItem;
        private SystemHandles.DisplayState displayState;
        /// <summary>
        /// Counts renderer restarts in HandleRendererCrash. The fifth crash turns glass mode off;
        /// starting dark or glass mode with resetCrashes, or stopping either mode, resets it to
        /// zero.
        /// </summary>
        private int rendererCrashCount;
        private double scaleX;
        private double scaleY;
        private int offsetX;
        private int offsetY;
        private BriroTix.Features.ShrinkBox.ShrinkCropBox cropWindow;
        private readonly string groupKey;
        /// <summary>
        /// Copy of StoredExtendedStyle taken in Initialize right after the first ApplyWindowState.
        /// </summary>
        private uint initialExtendedStyle;
        /// <summary>
        /// Shared by every window with the same AppKey through the GetOpacityStates map, so a level
        /// set on one window becomes the starting level for other windows of that AppKey whose
        /// opacity is off.
        /// </summary>
        private OpacityState opacityState;
        private Renderer.RendererController renderer;
        /// <summary>
        /// Extended style saved before click-through was switched on. Zero means nothing is saved;
        /// EnableClickThrough reads the style only then, and DisableClickThrough writes the saved
        /// value back and clears it to zero.
        /// </summary>
        private uint savedExtendedStyle;
        /// <summary>
        /// Set by SuspendEffects when dark mode was on; RestoreEffects turns dark mode back on and
        /// clears it.
        /// </summary>
        private bool restoreDarkMode;
        private bool appInfoLoaded;
        /// <summary>
        /// Set by SuspendEffects when glass mode was on; RestoreEffects turns glass mode back on
        /// and clears it.
        /// </summary>
        private bool restoreGlassMode;
        /// <summary>
        /// Frame window drawn around a topmost window. HasOverlay reports whether it exists; it is
        /// created or closed in RefreshHighlighter, SetOnTop, SuspendEffects, CloseOverlay and
        /// Dispose.
        /// </summary>
        private HighlighterBoxes.HighlighterBoxWindow highlighter;
        /// <summary>
        /// Lazily computed the first time IsTopLevelWindow is called and kept for the object's
        /// lifetime.
        /// </summary>
        private bool? isTopLevelWindow;
        /// <summary>
        /// Set once RequestOpacityLevel passes its checks and never cleared here; ReapplyOpacity
        /// and Dispose only touch opacity when it is set, so opacity found at Initialize is left
        /// alone on close.
        /// </summary>
        private bool opacityRequested;
        /// <summary>
        /// Lazily computed by ComputeCanCapture on first use and kept afterwards.
        /// </summary>
        private bool? canCapture;
        /// <summary>
        /// Bounds at the last processed change; ApplyWindowState compares currentBounds with it and
        /// copies currentBounds over it after it has handled a move, resize or style change.
        /// </summary>
        private NativeMethods.NativeRect lastBounds;
        /// <summary>
        /// Lazily computed by ComputeSupportsOpacity from the window class and kept afterwards.
        /// </summary>
        private bool? supportsOpacity;
        /// <summary>
        /// True while SetOpacityForced has made the window fully opaque; the chosen level stays in
        /// opacityLevel, so lifting the force restores it.
        /// </summary>
        private bool opacityForced;
        private readonly ProcessTracking.ProcessItem processItem;
        private NativeMethods.NativeRect currentBounds;
        /// <summary>
        /// Counts the ShowHiddenOriginal calls TryRecoverShrink makes while the window is not shrunk; only two are
        /// allowed until UnshrinkWindow or SetShrunkState(false) resets the count.
        /// </summary>
        private int recoverAttempts;
        /// <summary>
        /// Action that the refresh timer tick hands to CheckPosition; only the action passed when
        /// the timer was started is kept.
        /// </summary>
        private Action pendingRefreshAction;
        private PackageInterop.AppInfo appInfo;
        private System.Drawing.Icon icon;
        private bool iconLoaded;
        private System.Windows.Media.ImageSource imageSource;
        private bool imageSourceLoaded;
        /// <summary>
        /// Set when ShowCropSelector2 lifts the temporary disable from the window; the crop
        /// window's Closing handler reapplies it and clears this flag.
        /// </summary>
        private bool wasTemporarilyDisabled;
        /// <summary>
        /// True from ShowCropSelector2 until the crop window's Closed event; while true,
        /// IsShrinkRefreshAllowed returns false.
        /// </summary>
        private bool isCropSelectorOpen;
        /// <summary>
        /// Set by Dispose when closing; DisableGlassMode then skips putting the opacity back.
        /// </summary>
        private bool isDisposing;
        /// <summary>
        /// Makes EnsureSizeSynced run SyncSizeWithMonitor once per object.
        /// </summary>
        private bool sizeSynced;
        /// <summary>
        /// Position of this window in the list RefreshZOrder scans. The scan walks from this index
        /// minus one down to zero, so with the default of -1 no window is checked and the window
        /// never counts as covered.
        /// </summary>
        private int zOrderIndex = -1;
        /// <summary>
        /// Taskbar state handed in from outside; Initialize reads IsManaged() from it and
        /// ApplyWindowState reads NeedsExStyleRestore().
        /// </summary>
        private BriroTix.Taskbar.TaskbarHider.WindowTaskbarState taskbarState = new BriroTix.Taskbar.TaskbarHider.WindowTaskbarState();
        /// <summary>
        /// Starts at the global default level; Initialize and LoadFeatureSettings overwrite it.
        /// </summary>
        private byte opacityLevel = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel;
        private int blurLevel = 1;
        private double imagesLevel = 1d;
        private double textsLevel = 1d;
        /// <summary>
        /// Initialize replaces this default with the taskbar state or the native interactive-window
        /// check.
        /// </summary>
        private bool isHiddenFromTaskbar = true;
        /// <summary>
        /// One-shot debounce timer; Initialize sets a 500 ms interval and the tick handler, and
        /// OnRefreshTimerTick stops it after one run.
        /// </summary>
        private readonly DispatcherTimer refreshTimer = new DispatcherTimer();
        /// <summary>
        /// Target handles HandleEdgeWindow has already probed, so each target is probed at most
        /// once per ManagedWindow unless the probe returned early.
        /// </summary>
        private readonly HashSet<nint> probedHandles = new HashSet<nint>();

        /// <summary>
        /// Adds itself to processItem.Windows at once; Dispose with isClosing takes it out again. A
        /// window without a parent takes AppKey from the executable name and ProcessName from the
        /// process; a window with a parent takes AppKey from PictureInPicture.PipSession.GetAppKey(parent) and leaves
        /// ProcessName null. Settings and features are not loaded until Initialize runs.
        /// </summary>
        public ManagedWindow(nint handle, ProcessTracking.ProcessItem processItem, string windowClass, string title, ManagedWindow parent = null)
        {
            this.handle = handle;
            SetWindowClass(windowClass);
            Title = title;
            this.processItem = processItem;
            processItem.Windows.Add(this);
            SetProcessId(processItem.GetProcessId());
            parentWindow = parent;
            if (ParentWindow() == null)
            {
                SetAppKey(processItem.GetExecutableName());
                SetProcessName(processItem.GetProcessName());
                return;
            }

            SetAppKey(PictureInPicture.PipSession.GetAppKey(parent));
        }

        /// <summary>
        /// Does nothing while the shell is exiting; otherwise runs the closing cleanup of Dispose
        /// without waiting for the UI thread to finish it.
        /// </summary>
        ~ManagedWindow()
        {
            if (ShellApplication.IsExiting())
                return;
            Dispose(true, false);
        }

        public nint Handle() => handle;

        /// <summary>
        /// True when the app manager's KcPa() is true or the process item is accessible. Every
        /// feature method checks this first and, when it is false, forwards a command through
        /// RequestElevation instead of acting directly.
        /// </summary>
        public bool HasElevatedAccess()
        {
            return ShellApplication.GetAppManager().IsAdministrator() || processItem.IsAccessible();
        }

        /// <summary>
        /// Loaded once through LoadAppInfo; a null result is kept as well.
        /// </summary>
        public PackageInterop.AppInfo AppInfo() => LoadAppInfo();

        /// <summary>
        /// Gets the process name
        /// </summary>
        public string ProcessName() => processName;

        private void SetProcessName(string value)
        {
            processName = value;
        }

        public string AppKey() => appKey;

        private void SetAppKey(string value)
        {
            appKey = value;
        }

        /// <summary>
        /// Gets the ID number of the process associated with the window.
        /// </summary>
        public int ProcessId() => processId;

        private void SetProcessId(int value)
        {
            processId = value;
        }

        /// <summary>
        /// Gets the window class of the window.
        /// </summary>
        public string WindowClass() => windowClass;

        private void SetWindowClass(string value)
        {
            windowClass = value;
        }

        /// <summary>
        /// Gets the window's title text.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// True while any of shrink, anchor, pinned anchor, dark mode or glass mode is on; opacity,
        /// click-through and topmost are not counted.
        /// </summary>
        public bool HasActiveFeature() => IsShrunk() || IsAnchored() || IsAnchorPinned() || IsDarkModeActive() || IsGlassMode();

        /// <summary>
        /// Gets the window's icon
        /// </summary>
        public System.Drawing.Icon WindowIcon => LoadIcon();

        /// <summary>
        /// Gets the window's icon as object used in data bindings
        /// </summary>
        public System.Windows.Media.ImageSource ImageSource() => LoadImageSource();

        public BriroTix.Settings.WindowSettingsType Settings() => settings;

        private void SetSettings(BriroTix.Settings.WindowSettingsType value)
        {
            settings = value;
        }

        /// <summary>
        /// Left edge of the window rect set by ApplyWindowState; it is zero while the window is
        /// minimized.
        /// </summary>
        public int X { get; private set; }

        public int Top() => top;

        private void SetTop(int value)
        {
            top = value;
        }

        public int Width() => width;

        private void SetWidth(int value)
        {
            width = value;
        }

        public int Height() => height;

        private void SetHeight(int value)
        {
            height = value;
        }

        public int RelativeLeft() => relativeLeft;

        private void SetRelativeLeft(int value)
        {
            relativeLeft = value;
        }

        public int RelativeTop() => relativeTop;

        private void SetRelativeTop(int value)
        {
            relativeTop = value;
        }

        public int RelativeWidth() => relativeWidth;

        private void SetRelativeWidth(int value)
        {
            relativeWidth = value;
        }

        public int RelativeHeight() => relativeHeight;

        private void SetRelativeHeight(int value)
        {
            relativeHeight = value;
        }

        public int RawLeft() => rawLeft;

        private void SetRawLeft(int value)
        {
            rawLeft = value;
        }

        public int RawTop() => rawTop;

        private void SetRawTop(int value)
        {
            rawTop = value;
        }

        public int RawWidth() => rawWidth;

        private void SetRawWidth(int value)
        {
            rawWidth = value;
        }

        public int RawHeight() => rawHeight;

        private void SetRawHeight(int value)
        {
            rawHeight = value;
        }

        public int StoredLeft() => storedLeft;

        private void SetStoredLeft(int value)
        {
            storedLeft = value;
        }

        public int StoredTop() => storedTop;

        private void SetStoredTop(int value)
        {
            storedTop = value;
        }

        public int StoredWidth() => storedWidth;

        private void SetStoredWidth(int value)
        {
            storedWidth = value;
        }

        public int StoredHeight() => storedHeight;

        private void SetStoredHeight(int value)
        {
            storedHeight = value;
        }

        public bool IsFullMonitor() => isFullMonitor;

        private void SetIsFullMonitor(bool value)
        {
            isFullMonitor = value;
        }

        public int EdgeOffset() => edgeOffset;

        public void SetEdgeOffset(int value)
        {
            edgeOffset = value;
        }

        public int ZOrderIndex() => zOrderIndex;

        public void SetZOrderIndex(int value)
        {
            zOrderIndex = value;
        }

        /// <summary>
        /// Get a value that indicates whether this window is covered by other windows.
        /// </summary>
        public bool IsCovered() => isCovered;

        private void SetIsCovered(bool value)
        {
            isCovered = value;
        }

        public BriroTix.Taskbar.TaskbarHider.WindowTaskbarState TaskbarState() => taskbarState;

        public void SetTaskbarState(BriroTix.Taskbar.TaskbarHider.WindowTaskbarState value)
        {
            taskbarState = value;
        }

        //WS_MINIMIZE
        public bool IsMinimized() => (WindowStyle & 0x20000000u) != 0u;

        //WS_MAXIMIZE
        public bool IsMaximized() => (WindowStyle & 0x01000000u) != 0u;

        /// <summary>
        /// Resolved again on every call through GetGroupKey; RefreshDuplicateIconState and
        /// RemoveOverlay use it as the key into GroupedWindows.
        /// </summary>
        public string GroupKey()
        {
            return GetGroupKey();
        }

        /// <summary>
        /// Computed once and cached, so later changes to the event hook or to how the window
        /// responds are not seen.
        /// </summary>
        public bool CanCaptureWindow() => ComputeCanCapture();

        public bool IsSuppressed() => isSuppressed;

        private void SetIsSuppressed(bool value)
        {
            isSuppressed = value;
        }

        public int CaptionHeight() => captionHeight;

        private void SetCaptionHeight(int value)
        {
            captionHeight = value;
        }

        /// <summary>
        /// Computed once from IsOverlappingTaskbar and cached; it decides which path
        /// IsPointInTitleBar and HandleEdgeWindow take.
        /// </summary>
        public bool IsTopLevelWindow() => ComputeIsTopLevelWindow();

        public bool IsPositionMismatched() => isPositionMismatched;

        private void SetIsPositionMismatched(bool value)
        {
            isPositionMismatched = value;
        }

        public bool IsVisible() => isVisible;

        private void SetIsVisible(bool value)
        {
            isVisible = value;
        }

        /// <summary>
        /// False unless the window is shrunk; then it is the shrink session's IsOriginalHidden(), or false if
        /// there is no session.
        /// </summary>
        public bool IsPipPlaybackActive()
        {
            if (IsShrunk()) return ShrinkSession()?.IsOriginalHidden() ?? false;
            return false;
        }

        /// <summary>
        /// Set by Initialize when an entry for the AppKey exists and by SaveWindowConfig, cleared
        /// by DeleteWindowConfig; LoadFeatureSettings applies saved values only when it is true.
        /// </summary>
        public bool HasSavedSettings()
        {
            return hasSavedSettings;
        }

        private void SetHasSavedSettings(bool value)
        {
            hasSavedSettings = value;
        }

        public bool IsShrunk() => isShrunk;

        private void SetIsShrunk(bool value)
        {
            isShrunk = value;
        }

        public bool IsShrinkTransitioning() => isShrinkTransitioning;

        private void SetIsShrinkTransitioning(bool value)
        {
            isShrinkTransitioning = value;
        }

        public bool IsDarkModeActive() => isDarkModeActive;

        private void SetIsDarkModeActive(bool value)
        {
            isDarkModeActive = value;
        }

        public bool FilterImages() => filterImages;

        private void SetFilterImages(bool value)
        {
            filterImages = value;
        }

        public bool FixColors() => fixColors;

        private void SetFixColors(bool value)
        {
            fixColors = value;
        }

        public bool AutoDisableDarkMode() => autoDisableDarkMode;

        private void SetAutoDisableDarkMode(bool value)
        {
            autoDisableDarkMode = value;
        }

        public bool IsOpacityEnabled() => isOpacityEnabled;

        private void SetIsOpacityEnabled(bool value)
        {
            isOpacityEnabled = value;
        }

        public byte OpacityLevel() => opacityLevel;

        private void SetOpacityLevel(byte value)
        {
            opacityLevel = value;
        }

        public bool IsClickThroughEnabled() => isClickThroughEnabled;

        private void SetIsClickThroughEnabled(bool value)
        {
            isClickThroughEnabled = value;
        }

        public bool DisableOpacityWhenMouseAbove() => disableOpacityWhenMouseAbove;

        public void SetDisableOpacityWhenMouseAbove(bool value)
        {
            disableOpacityWhenMouseAbove = value;
        }

        public bool IsTopmostEnabled() => isTopmostEnabled;

        private void SetIsTopmostEnabled(bool value)
        {
            isTopmostEnabled = value;
        }

        public bool IsSetTop() => isSetTop;

        private void SetIsSetTop(bool value)
        {
            isSetTop = value;
        }

        public bool IsAnchored() => isAnchored;

        private void SetIsAnchored(bool value)
        {
            isAnchored = value;
        }

        public bool IsAnchorPinned() => isAnchorPinned;

        private void SetIsAnchorPinned(bool value)
        {
            isAnchorPinned = value;
        }

        public bool IsDisabledWhenMaximized() => isDisabledWhenMaximized;

        private void SetIsDisabledWhenMaximized(bool value)
        {
            isDisabledWhenMaximized = value;
        }

        /// <summary>
        /// Reports the highlight frame, not the anchor overlay; IsOverlayVisible reports the anchor
        /// overlay.
        /// </summary>
        public bool HasOverlay() => highlighter != null;

        public bool IsBrowserWindow() => isBrowserWindow;

        private void SetIsBrowserWindow(bool value)
        {
            isBrowserWindow = value;
        }

        public ManagedWindow ParentWindow() => parentWindow;

        public PictureInPicture.PipSession ShrinkSession() => shrinkSession;

        private void SetShrinkSession(PictureInPicture.PipSession value)
        {
            shrinkSession = value;
        }

        /// <summary>Set by the capture-based auto-move on first use and reused after.</summary>
        private Capture.WindowCapture windowCapture;

        public Capture.WindowCapture WindowCapture() => windowCapture;

        public void SetWindowCapture(Capture.WindowCapture value) => windowCapture = value;

        public BriroTix.AnchorItem MainWindow() => mainWindow;

        private void SetMainWindow(BriroTix.AnchorItem value)
        {
            mainWindow = value;
        }

        public bool IsGlassMode() => isGlassMode;

        private void SetIsGlassMode(bool value)
        {
            isGlassMode = value;
        }

        public bool GlassModeFilterImages
        {
            get => glassModeFilterImages;
            set => glassModeFilterImages = value;
        }

        /// <summary>
        /// Gets the level of bluriness
        /// </summary>
        public int BlurLevel() => blurLevel;

        private void SetBlurLevel(int value)
        {
            blurLevel = value;
        }

        /// <summary>
        /// Gets the background opacity from <c>0.0</c> to <c>1.0</c>
        /// </summary>
        public double BackgroundLevel() => backgroundLevel;

        private void SetBackgroundLevel(double value)
        {
            backgroundLevel = value;
        }

        /// <summary>
        /// Gets the images opacity from <c>0.0</c> to <c>1.0</c>
        /// </summary>
        public double ImagesLevel() => imagesLevel;

        private void SetImagesLevel(double value)
        {
            imagesLevel = value;
        }

        /// <summary>
        /// Gets the texts opacity from <c>0.0</c> to <c>1.0</c>
        /// </summary>
        public double TextsLevel() => textsLevel;

        private void SetTextsLevel(double value)
        {
            textsLevel = value;
        }

        /// <summary>
        /// Cached style bits that IsMinimized, IsMaximized and CheckPosition read. Only
        /// ApplyWindowState updates it, and only when the native read returns a nonzero value, so
        /// it can lag the real window.
        /// </summary>
        public uint WindowStyle { get; private set; }

        public uint StoredExtendedStyle() => storedExtendedStyle;

        private void SetStoredExtendedStyle(uint value)
        {
            storedExtendedStyle = value;
        }

        public bool IsHiddenFromTaskbar() => isHiddenFromTaskbar;

        public void SetIsHiddenFromTaskbar(bool value)
        {
            isHiddenFromTaskbar = value;
        }

        /// <summary>
        /// Cached result of ComputeSupportsOpacity; RequestOpacityLevel refuses to act when it is
        /// false, and EnableDarkMode only forces full opacity when it is true.
        /// </summary>
        public bool SupportsOpacity() => ComputeSupportsOpacity();

        /// <summary>
        /// The current monitor handle where this window displayed
        /// </summary>
        public nint MonitorHandle() => monitorHandle;

        private void SetMonitorHandle(nint value)
        {
            monitorHandle = value;
        }

        public Monitoring.MonitorItem MonitorItem() => monitorItem;

        private void SetMonitorItem(Monitoring.MonitorItem value)
        {
            monitorItem = value;
        }

        public SystemHandles.DisplayState DisplayState() => displayState;

        public void SetDisplayState(SystemHandles.DisplayState value)
        {
            displayState = value;
        }

        private int RendererCrashCount() => rendererCrashCount;

        private void SetRendererCrashCount(int value)
        {
            rendererCrashCount = value;
        }

        /// <summary>
        /// Requires that no crop selector is open, no shrink transition is running and the
        /// session's IsCropWindowOpen() is exactly false. With no session, null == false is false, so the
        /// refresh is not allowed.
        /// </summary>
        private bool IsShrinkRefreshAllowed()
        {
            return !isCropSelectorOpen && !IsShrinkTransitioning() && ShrinkSession()?.IsCropWindowOpen() == false;
        }

        /// <summary>
        /// Greater than 1.0 -> Enlargement
        /// Less than   1.0 -> Reduce
        /// </summary>
        public double ScaleX() => scaleX;

        private void SetScaleX(double value)
        {
            scaleX = value;
        }

        public double ScaleY() => scaleY;

        private void SetScaleY(double value)
        {
            scaleY = value;
        }

        public int OffsetX() => offsetX;

        private void SetOffsetX(int value)
        {
            offsetX = value;
        }

        public int OffsetY() => offsetY;

        private void SetOffsetY(int value)
        {
            offsetY = value;
        }

        public BriroTix.Features.ShrinkBox.ShrinkCropBox CropWindow() => cropWindow;

        private void SetCropWindow(BriroTix.Features.ShrinkBox.ShrinkCropBox value)
        {
            cropWindow = value;
        }

        /// <summary>
        /// True if this window or its parent has a crop window open, or if either one's shrink
        /// session reports IsCropWindowOpen(); a missing parent or session counts as false.
        /// </summary>
        public bool IsCropInEffect()
        {
            return this.CropWindow() != null || (this.ParentWindow()?.CropWindow() != null) || (this.ShrinkSession()?.IsCropWindowOpen() ?? false) || (this.ParentWindow()?.ShrinkSession()?.IsCropWindowOpen() ?? false);
        }

        /// <summary>
        /// Narrower than IsCropInEffect: only this window's own crop window or the parent session's
        /// IsCropWindowOpen() count.
        /// </summary>
        public bool IsParentCropInEffect()
        {
            return this.CropWindow() != null || (this.ParentWindow()?.ShrinkSession()?.IsCropWindowOpen() ?? false);
        }

        /// <summary>
        /// This window's own session counts only while the window is shrunk; the parent's session
        /// IsCropped() counts whether or not anything is shrunk.
        /// </summary>
        public bool IsCropEnabled()
        {
            if (this.IsShrunk() && (this.ShrinkSession()?.IsCropped() ?? false)) return true;

            return this.ParentWindow()?.ShrinkSession()?.IsCropped() ?? false;
        }

        public override string ToString()
        {
            return FormatLabel(null);
        }

        /// <summary>
        /// Falls back to Title when no label is given. For example, title "Doc", AppKey
        /// "editor.exe" and handle 1234 give "[Doc (editor.exe,1234)]".
        /// </summary>
        public string FormatLabel(string label = null)
        {
            return string.Format("[{0} ({1},{2})]", label ?? Title, AppKey(), Handle());
        }

        /// <summary>
        /// Adds the settings object to the global store only when no entry exists yet for this
        /// AppKey; when one exists nothing is written here, yet the log line reports a save either
        /// way.
        /// </summary>
        public void SaveSettings()
        {
            if (BriroTix.Settings.Instance.GetWindowSettings(AppKey()) == null)
                BriroTix.Settings.Instance.AddWindowSettings(Settings());
            Logger.Info("SaveSettings: Settings saved for " + AppKey());
        }

        /// <summary>
        /// Short form without the title, for example "[editor.exe,1234]".
        /// </summary>
        public string DescribeWithHandle()
        {
            return string.Format("[{0},{1}]", AppKey(), Handle());
        }

        /// <summary>
        /// Reads the live title from the window rather than the cached Title property.
        /// </summary>
        public string QuotedTitleAndKey()
        {
            return "\"" + WindowNative.GetWindowTitle(Handle()) + "\" (" + AppKey() + ")";
        }

        /// <summary>
        /// An empty or null live title falls back to ProcessName, which is null for windows created
        /// with a parent.
        /// </summary>
        public void RefreshTitle()
        {
            var title = WindowNative.GetWindowTitle(Handle());
            Title = string.IsNullOrEmpty(title) ? ProcessName() : title;
        }

        /// <summary>
        /// Refreshes the cached Title from the window before returning it.
        /// </summary>
        public string GetTitle()
        {
            RefreshTitle();
            return Title;
        }

        /// <summary>
        /// Resolution order is groupKey when set, then AppKey when no AppInfo could be loaded, then
        /// AppInfo().GroupKey(); AppInfo is cached, so calling it twice does not reload it.
        /// </summary>
        private string GetGroupKey()
        {
            if (groupKey != null)
                return groupKey;
            if (AppInfo() == null)
                return AppKey();
            return AppInfo().GroupKey();
        }

        /// <summary>
        /// The loaded flag is set before the lookups, so a null result is cached too and never
        /// retried. The package logo from AppInfo is tried first, then the process item's icon.
        /// </summary>
        private System.Drawing.Icon LoadIcon()
        {
            if (iconLoaded)
                return icon;

            iconLoaded = true;

            //Try to get icon from the package's metadata
            icon = PackageInterop.PackageHelper.LoadPackageLogoIcon(AppInfo());

            if (icon != null)
                return icon;

            icon = processItem.GetIcon();
            return icon;
        }

        /// <summary>
        /// Converts the icon handle into a WPF bitmap source once; when there is no icon, the flag
        /// is still set and null is returned from then on.
        /// </summary>
        private System.Windows.Media.ImageSource LoadImageSource()
        {
            if (imageSourceLoaded)
                return imageSource;

            var windowIcon = LoadIcon();
            if (windowIcon == null)
            {
                imageSourceLoaded = true;
                return imageSource;
            }

            imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(windowIcon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            imageSourceLoaded = true;
            return imageSource;
        }

        /// <summary>
        /// Runs CheckPosition with schedule false, so a match does not start the timer again; the
        /// pending action then runs only if a mismatch is found. The timer is stopped afterwards,
        /// making each start a one-shot.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            CheckPosition(pendingRefreshAction, false);
            refreshTimer.Stop();
        }

        /// <summary>
        /// Debounces position checks. The first call stores onChecked and starts the 500 ms timer;
        /// calls made while it is running restart the countdown but keep the first stored action
        /// and drop the new one.
        /// </summary>
        private void ScheduleRefresh(Action onChecked = null)
        {
            if (!refreshTimer.IsEnabled)
            {
                pendingRefreshAction = onChecked;
                refreshTimer.Start();
            }
            else
            {
                refreshTimer.Stop();
                refreshTimer.Start();
            }
        }

        /// <summary>
        /// Decides whether the window's reported rect disagrees with the rect from GetWindowPlacement. Maximized
        /// windows, and windows lying strictly inside the monitor's WorkArea rect, count as matching.
        /// With schedule true, a match schedules a debounced recheck carrying onChecked; with
        /// schedule false, onChecked runs only on a mismatch. If either native call fails, the flag
        /// keeps its previous value and nothing is scheduled.
        /// </summary>
        private void CheckPosition(Action onChecked = null, bool schedule = true)
        {
            // Same bit that IsMaximized tests on the cached style.
            if ((WindowStyle & 0x1000000u) != 0u)
            {
                SetIsPositionMismatched(false);
                if (schedule) ScheduleRefresh(onChecked);
                return;
            }

            // At 96 DPI the cached X, Top, Width and Height are used. The tests are strict, so a
            // window touching an edge falls through to the native comparison: with WorkArea.Left 0 and
            // X 0, X > 0 fails.
            if (Wpf.Helpers.WpfHelpers.Dpi == 96)
            {
                if (X > MonitorItem().Info.WorkArea.Left && Top() > MonitorItem().Info.WorkArea.Top && X + Width() < MonitorItem().Info.WorkArea.Right && Top() + Height() < MonitorItem().Info.WorkArea.Bottom)
                {
                    SetIsPositionMismatched(false);
                    if (schedule) ScheduleRefresh(onChecked);
                    return;
                }
            }
            else
            {
                // At any other DPI the extended frame bounds are read fresh instead of using the
                // cached rect, with the same strict inside test.
                var frameBounds = default(NativeMethods.NativeRect);
                if (WindowNative.GetExtendedFrameBounds(Handle(), ref frameBounds) && frameBounds.Left > MonitorItem().Info.WorkArea.Left && frameBounds.Top > MonitorItem().Info.WorkArea.Top
                    && frameBounds.Right < MonitorItem().Info.WorkArea.Right && frameBounds.Bottom < MonitorItem().Info.WorkArea.Bottom)
                {
                    SetIsPositionMismatched(false);
                    if (schedule) ScheduleRefresh(onChecked);
                    return;
                }
            }

            var rect = default(NativeMethods.NativeRect);
            if (!NativeMethods.GetWindowRect(Handle(), ref rect))
                return;

            var windowInfo = default(NativeMethods.WindowAttributeData);
            if (!NativeMethods.GetWindowPlacement(Handle(), ref windowInfo))
                return;

            // A mismatch is any difference in left, top, width or height. For example, a rect of
            // 100,100,900,700 against a NormalPosition of 92,100,908,708 differs in left and width, so the
            // flag is set.
            SetIsPositionMismatched(windowInfo.NormalPosition.Left != rect.Left || windowInfo.NormalPosition.Top != rect.Top
                || windowInfo.NormalPosition.Right - windowInfo.NormalPosition.Left != rect.Right - rect.Left
                || windowInfo.NormalPosition.Bottom - windowInfo.NormalPosition.Top != rect.Bottom - rect.Top);

            if (!IsPositionMismatched())
            {
                if (schedule) ScheduleRefresh(onChecked);
            }
            else if (!schedule && onChecked != null) onChecked();
        }

        /// <summary>
        /// Runs the caption measurement once per object; later calls return at once.
        /// SyncSizeIfNotMinimized and OnStylesChanged remeasure unconditionally.
        /// </summary>
        public void EnsureSizeSynced()
        {
            if (sizeSynced) return;
            SyncSizeWithMonitor();
            sizeSynced = true;
        }

        /// <summary>
        /// Takes the caption height from the first source that gives a positive height: the Acrv
        /// rect scaled by the monitor's inverse width scale, then entry 2 of the ElementRects from
        /// GetAppBarData, then the TitleBar rect from GetTitleBarInfo, and finally the scaled border width.
        /// Example: an Acrv height of 40 with an inverse scale of 0.8 gives Math.Round(32.0) = 32.
        /// </summary>
        public void SyncSizeWithMonitor()
        {
            var rect = default(NativeMethods.NativeRect);
            int size;
            if (WindowNative.Acrv(Handle(), ref rect))
            {
                size = rect.Bottom - rect.Top;
                if (size > 0)
                {
                    SetCaptionHeight((int)Math.Round(size * MonitorItem().GetInverseWidthScale()));
                    return;
                }
            }

            // Used unscaled, unlike the Acrv height above.
            var appBarRect = WindowNative.GetAppBarData(Handle()).ElementRects[2];
            size = appBarRect.Bottom - appBarRect.Top;
            if (size > 0)
            {
                SetCaptionHeight(size);
                return;
            }

            var windowPlacement = default(NativeMethods.WindowPlacementInfo);
            if (NativeMethods.GetTitleBarInfo(Handle(), ref windowPlacement))
            {
                size = windowPlacement.TitleBar.Bottom - windowPlacement.TitleBar.Top;
                if (size > 0)
                {
                    SetCaptionHeight(size);
                    return;
                }
            }

            SetCaptionHeight((int)WindowManagement.WindowManager.GetScaledBorderWidth());
        }

        /// <summary>
        /// Checks whether the given window beneath the mouse cursor answers a hit test with its close button.
        /// </summary>
        public void HandleEdgeWindow(nint targetHandle)
        {
            // A zero handle is ignored and is not added to probedHandles.
            if (targetHandle == IntPtr.Zero)
                return;

            // Once the latch is set, no more probing is done for any target.
            if (this.IsSuppressed())
                return;

            // The IsTaskbarAutoHidden result for the target decides the mode: when true, this
            // window is suppressed at once if it is not top level or if the cursor is over its
            // title, and the pixel scan further down is only run in this mode.
            var isForeTitleWindow = WindowNative.IsTaskbarAutoHidden(targetHandle);

            if (isForeTitleWindow)
            {
                if (!IsTopLevelWindow())
                {
                    SetIsSuppressed(true);
                    return;
                }

                if (IsCursorOverTitle())
                {
                    SetIsSuppressed(true);
                    return;
                }
            }

            // Each target handle is probed only once; the handle is recorded at the end even when
            // no bounds could be read.
            if (probedHandles.Contains(targetHandle))
                return;

            // Extended frame bounds are tried first and the plain rect from GetWindowRect is the fallback;
            // if both fail, nothing is probed but the handle is still recorded.
            var bounds = default(NativeMethods.NativeRect);
            var found = WindowNative.GetExtendedFrameBounds(targetHandle, ref bounds);
            if (!found)
                found = NativeMethods.GetWindowRect(targetHandle, ref bounds);

            if (found)
            {
                var ownerProcessId = NativeMethods.GetDpiForWindowUInt(Handle());

                // The probe distance from the edge is GetSystemMetricsForDpi(30, process id) times 3.4. For example,
                // a result of 16 gives 54.4, so with bounds.Right 1000 the first probe point is at
                // x = (int)945.6 = 945, CaptionHeight pixels below the top edge.
                var buttonWidth = NativeMethods.GetSystemMetricsForDpi(30, (uint)ownerProcessId) * 3.4;
                var point = new NativeMethods.NativePoint((int)(bounds.Right - buttonWidth), bounds.Top + this.CaptionHeight());

                var actualWindow = targetHandle;
                // If the window found at the point is a different window whose GetAncestor(…, 2) result
                // is this window's handle, that window is hit-tested instead of the target.
                var pointHwnd = NativeMethods.WindowFromPoint(point);

                if (pointHwnd != IntPtr.Zero && pointHwnd != targetHandle
                    && (IntPtr)NativeMethods.GetAncestor(pointHwnd, 2u) == Handle())
                    actualWindow = pointHwnd;

                if ((actualWindow == targetHandle && isForeTitleWindow) || WindowNative.IsTaskbarAutoHidden(actualWindow))
                {
                    // A hit test answer of 8 (HTCLOSE) near the right edge latches the suppression
                    // and ends the probe.
                    var hitTest = NativeMethods.SendMessage(actualWindow, 0x84, IntPtr.Zero, NativeMethods.MakeLParam((long)(bounds.Right - buttonWidth), bounds.Top + this.CaptionHeight()));
                    if (hitTest == 8) // HTCLOSE
                    {
                        SetIsSuppressed(true);
                        return;
                    }
                }

                // Second probe at the same height but measured from the left edge, at bounds.Left
                // plus the probe distance, with the same redirection and hit test.
                actualWindow = targetHandle;
                point.X = (int)(bounds.Left + buttonWidth);
                point.Y = bounds.Top + this.CaptionHeight();

                pointHwnd = NativeMethods.WindowFromPoint(point);

                if (pointHwnd != IntPtr.Zero && pointHwnd != targetHandle
                    && (IntPtr)NativeMethods.GetAncestor(pointHwnd, 2u) == Handle())
                    actualWindow = pointHwnd;

                if ((actualWindow == targetHandle && isForeTitleWindow) || WindowNative.IsTaskbarAutoHidden(actualWindow))
                {
                    var hitTest = NativeMethods.SendMessage(actualWindow, 0x84, IntPtr.Zero, NativeMethods.MakeLParam(point.X, point.Y));
                    if (hitTest == 8) // HTCLOSE
                    {
                        SetIsSuppressed(true);
                        return;
                    }
                }

                // The scan area is cut to the caption band, and its left edge is clamped to
                // bounds.Left so that narrow windows are scanned from their left edge.
                if (bounds.Bottom - bounds.Top > this.CaptionHeight())
                    bounds.Bottom = bounds.Top + this.CaptionHeight();

                var minX = (int)(bounds.Right - buttonWidth);
                if (minX < bounds.Left)
                {
                    minX = bounds.Left;
                }

                // Only in the mode chosen above, every pixel of the band from minX to Right is
                // hit-tested on a queued worker until the first HTCLOSE answer. Example: a 55 by
                // 33 band can mean up to 1815 hit tests.
                if (isForeTitleWindow)
                {
                    ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
                    {
                        for (int y = bounds.Top; y <= bounds.Bottom; y++)
                        {
                            for (int x = minX; x <= bounds.Right; x++)
                            {
                                if (NativeMethods.SendMessage(targetHandle, 0x0084, IntPtr.Zero, NativeMethods.MakeLParam(x, y)) == 8) //HTCLOSE
                                {
                                    SetIsSuppressed(true);
                                    return;
                                }
                            }
                        }
                    }, "LYL9V", true, null);
                }
            }

            // Recorded after the probes whether or not bounds were found; the queued scan may
            // still be running when the handle is added.
            probedHandles.Add(targetHandle);
        }

        /// <summary>
        /// Caches the first answer: event hook active and window not hung.
        /// </summary>
        private bool ComputeCanCapture()
        {
            if (!canCapture.HasValue)
                canCapture = WindowManagement.WindowManager.IsEventHookActive() && WindowNative.IsNotHung(Handle());
            return canCapture.Value;
        }

        private bool ComputeIsTopLevelWindow()
        {
            if (!isTopLevelWindow.HasValue)
                isTopLevelWindow = WindowNative.IsOverlappingTaskbar(Handle());

            return isTopLevelWindow.GetValueOrDefault();
        }

        /// <summary>
        /// One specific window class is reported as not supporting opacity and every other class as
        /// supporting it; the answer is cached.
        /// </summary>
        private bool ComputeSupportsOpacity()
        {
            if (!supportsOpacity.HasValue)
            {
                if (WindowClass() == "iTunes")
                    supportsOpacity = false;
                else
                    supportsOpacity = true;
            }

            return supportsOpacity.Value;
        }

        /// <summary>
        /// Exceptions are swallowed and leave appInfo null. The loaded flag is set either way, so a
        /// failed or non-positive process id lookup is never retried.
        /// </summary>
        private PackageInterop.AppInfo LoadAppInfo()
        {
            if (appInfoLoaded)
                return appInfo;
            try
            {
                var owningProcessId = PackageInterop.PackageHelper.GetOwningProcessId(Handle());
                if (owningProcessId > 0)
                    appInfo = PackageInterop.AppInfo.FromProcessId(owningProcessId);
            }
            catch (Exception)
            {
            }

            appInfoLoaded = true;
            return appInfo;
        }

        /// <summary>
        /// Acts only while glass mode is on and the renderer process has died. It restarts glass
        /// mode with resetCrashes false, so the count keeps growing: crashes 1 to 4 restart, and
        /// the fifth turns glass mode off, puts the window opacity back to OpacityLevel if it
        /// differs, clears the count and notifies the user.
        /// </summary>
        public void HandleRendererCrash()
        {
            if (IsGlassMode() && renderer != null && !renderer.IsProcessAlive())
            {
                SetRendererCrashCount(RendererCrashCount() + 1);
                if (RendererCrashCount() < 5)
                {
                    EnableGlassMode(null, null, true, false);
                    return;
                }

                Logger.ErrorFormatted("RendererManager crashed {0} times. Disabling glass mode feature", 5);
                if (WindowNative.GetWindowOpacity(Handle()) != OpacityLevel())
                {
                    Logger.WarnMessage("The opacity level was not restored. Restoring");
                    WindowNative.SetWindowOpacity(Handle(), OpacityLevel());
                }

                SetIsGlassMode(false);
                SetRendererCrashCount(0);
                ShellApplication.GetNotifier().ShowError(string.Format("Failed to restart dark mode effect more than {0} times.", 5), null, null, null, false);
            }
        }

        /// <summary>
        /// Only re-places the frame in z-order, and only while it is shown; size and position are
        /// left to RefreshHighlighter.
        /// </summary>
        public void RefreshOverlay()
        {
            if (highlighter != null && highlighter.IsVisible)
                PlaceHighlighter();
        }

        /// <summary>
        /// Does nothing unless both anchor icon settings are on. The work is queued and then run on
        /// the UI thread at idle priority. If this window's anchor entry IsVisibleExact is true, it joins
        /// the GroupedWindows list under its GroupKey; joining an existing group calls SetKeepExpanded(true)
        /// and ReloadIcon() on every member's entry. Otherwise it calls SetKeepExpanded(false), leaves the group,
        /// collapses the label of a sole remaining member and drops an empty group.
        /// </summary>
        public void RefreshDuplicateIconState()
        {
            if (!BriroTix.Settings.Instance.Features.Anchor.ShowOnlyWindowIcon || !BriroTix.Settings.Instance.Features.Anchor.ShowTitleForDuplicateIcons)
                return;

            ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                {
                    if (MainWindow()?.IsVisibleExact ?? false)
                    {
                        if (!WindowManagement.WindowManager.GroupedWindows.TryGetValue(GroupKey(), out var group))
                        {
                            // The first window of a group only creates the list; duplicate marking
                            // starts when a second window joins.
                            WindowManagement.WindowManager.GroupedWindows[GroupKey()] = new List<ManagedWindow> { this };
                            return;
                        }

                        if (group.Contains(this))
                            return;

                        group.Add(this);
                        foreach (var window in group)
                        {
                            if (window.MainWindow() != null)
                            {
                                window.MainWindow().MainControl.SetKeepExpanded(true);
                                window.MainWindow().ReloadIcon();
                            }
                        }
                    }
                    else
                    {
                        if (MainWindow() != null)
                            MainWindow().MainControl.SetKeepExpanded(false);

                        if (!WindowManagement.WindowManager.GroupedWindows.TryGetValue(GroupKey(), out var remaining))
                            return;

                        if (remaining.Contains(this))
                            remaining.Remove(this);

                        // With one window left, the return comes before the empty check, so the
                        // group entry stays in the map holding that one window.
                        if (remaining.Count == 1)
                        {
                            remaining.FirstOrDefault()?.MainWindow().MainControl.Collapse(false);
                            return;
                        }

                        if (remaining.Count <= 0)
                            WindowManagement.WindowManager.GroupedWindows.Remove(GroupKey());
                    }
                }, "1BMTN", false, DispatcherPriority.ApplicationIdle);
            }, "5E46E", false, null);
        }

        /// <summary>
        /// Called once per window with a shared counter. The overlay is shown only if the window is
        /// visible, anchored and covered, the manager is not suspended, a shrunk window's IsOriginalHidden() is
        /// false, the AnchorMaxCount limit allows it and the window is not minimized. A limit of 0
        /// means no limit and pinned windows skip it; with a limit of 3, count 2 passes (3 &lt;= 3)
        /// and count 3 fails.
        /// </summary>
        public void ArrangeInAnchorGroup(List<ManagedWindow> windows, ref int count, Action<BriroTix.AnchorItem> onCreated, Action<BriroTix.AnchorItem> onRemoved)
        {
            var shouldShow = IsVisible() && IsAnchored() && IsCovered() && !WindowManagement.WindowManager.IsSuspended()
                && (!IsShrunk() || ShrinkSession()?.IsOriginalHidden() == false)
                && (IsAnchorPinned() || BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount == 0 || count + 1 <= BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount)
                && !WindowNative.HasMinimizeStyle(Handle());

            // Runs before the early return, so windows that are not shown get their taskbar entry
            // restored.
            UpdateTaskbarVisibility(shouldShow);
            if (!shouldShow)
            {
                // Hiding detaches the entry from the anchor engine at once, then on the UI thread
                // calls SetAutoMoveElement(null) (unless suspended) and HideAnchor; the IsVisibleExact check is repeated there
                // because state may change before the UI thread runs it.
                if (MainWindow() != null && MainWindow().IsVisibleExact)
                {
                    if (WindowManagement.WindowManager.GetAnchorEngine() != null)
                    {
                        WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(MainWindow());
                        WindowManagement.WindowManager.GetAnchorEngine().RemoveStaticElement(MainWindow().WpfHandle);
                    }

                    ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                    {
                        if (MainWindow() != null && MainWindow().IsVisibleExact)
                        {
                            if (!WindowManagement.WindowManager.IsSuspended())
                                MainWindow().SetAutoMoveElement(null);
                            MainWindow().HideAnchor();
                        }
                    }, "1MVPK", false, DispatcherPriority.ApplicationIdle);
                }

                return;
            }

            // The slot number is copied before the increment, so each shown overlay gets its own
            // index even though the UI work runs later.
            var index = count;
            ActionQueue.QueueManager.EnsureRunInUiThread(() => ShowAnchorOverlay(windows, index, onCreated, onRemoved), "WO6GE", false, DispatcherPriority.ApplicationIdle);
            count = count + 1;
        }

        /// <summary>
        /// Creates the entry on first use at -9999,-9999 so it is not seen before layout. Its
        /// Closed handler reports the removal, clears the field and recomputes duplicate icons.
        /// Each call sets the slot through A1R and calls RmS; when the entry was not visible,
        /// layout is scheduled at idle priority on a queued worker.
        /// </summary>
        private void ShowAnchorOverlay(List<ManagedWindow> windows, int index, Action<BriroTix.AnchorItem> onCreated, Action<BriroTix.AnchorItem> onRemoved)
        {
            var needsLayout = false;
            var wasCreated = false;
            if (MainWindow() == null)
            {
                // The off-screen start keeps the new entry out of view until ApplyAnchorLayout
                // moves it.
                SetMainWindow(new BriroTix.AnchorItem(this) { Left = -9999d, Top = -9999d });
                MainWindow().Closed += (sender, args) =>
                {
                    onRemoved(MainWindow());
                    SetMainWindow(null);
                    RefreshDuplicateIconState();
                };
                MainWindow().IsVisibleCallback = RefreshDuplicateIconState;
                onCreated(MainWindow());
                wasCreated = true;
            }

            MainWindow().MainControl.ApplyEmphasis(index, false);
            if (MainWindow().Visibility != System.Windows.Visibility.Visible)
            {
                needsLayout = true;
                // An entry that is reused on a different monitor gets the new monitor data and is
                // then treated as newly created, so ApplyAnchorLayout places it again from the
                // preferred location instead of keeping its old position.
                if (!wasCreated && (IntPtr)MainWindow().CurrentMonitorHandle != MonitorHandle())
                {
                    MainWindow().CurrentMonitorHandle = MonitorHandle();
                    MainWindow().CurrentMonitorInfoEx = MonitorItem().Info.Clone();
                    wasCreated = true;
                }

                MainWindow().ShowAnchor();
            }

            MainWindow().UpdateUI();
            if (!needsLayout)
                return;

            ShellApplication.GetAppInstance().Dispatcher.BeginInvoke(new Action(() =>
            {
                ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() => ApplyAnchorLayout(windows, wasCreated), "JJRLI", false, null);
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// New entries are placed by the PreferredLocation setting: the left edge of the WorkArea rect,
        /// its right edge minus the entry width, or otherwise centered on the window horizontally;
        /// vertically they are centered on the window. Existing entries keep their virtual
        /// position. The entry is then pushed down past other visible entries, clamped at the
        /// bottom, and handed to the anchor engine.
        /// </summary>
        private void ApplyAnchorLayout(List<ManagedWindow> windows, bool wasCreated)
        {
            var entry = MainWindow();
            if (entry == null)
                return;

            entry.UpdateVirtualContainer();
            var sizeX = entry.VirtualXSize;
            var sizeY = entry.VirtualYSize;
            int x, y;
            if (wasCreated)
            {
                switch (BriroTix.Settings.Instance.Features.Anchor.PreferredLocation)
                {
                    case Locations.PreferredSide.Left:
                        x = MonitorItem().Info.WorkArea.Left;
                        break;
                    case Locations.PreferredSide.Right:
                        x = MonitorItem().Info.WorkArea.Right - sizeX;
                        break;
                    default:
                        x = X + Width() / 2 - sizeX / 2;
                        break;
                }

                y = Top() + Height() / 2 - sizeY / 2;
            }
            else
            {
                y = entry.VirtualY;
                x = entry.VirtualX;
            }

            // Repeats until a full pass finds no overlap. Comparisons are inclusive, so touching
            // entries count: another entry at Y 100 with height 40 moves this entry to Y 141, and
            // the pass starts again from the first window.
            bool moved;
            do
            {
                moved = false;
                foreach (var other in windows)
                {
                    if (other != this && other.MainWindow() != null && other.MainWindow().IsVisibleExact)
                    {
                        var otherEntry = other.MainWindow();
                        otherEntry.UpdateVirtualContainer();
                        if (x <= otherEntry.VirtualX + otherEntry.VirtualXSize && x + sizeX >= otherEntry.VirtualX
                            && y <= otherEntry.VirtualY + otherEntry.VirtualYSize && y + sizeY >= otherEntry.VirtualY)
                        {
                            y = otherEntry.VirtualY + otherEntry.VirtualYSize + 1;
                            moved = true;
                            break;
                        }
                    }
                }
            } while (moved);

            // Only the top edge is tested; an entry whose top is still above WorkArea.Bottom may reach
            // below it.
            if (y > MonitorItem().Info.WorkArea.Bottom)
                y = MonitorItem().Info.WorkArea.Bottom - sizeY;

            entry.VirtualEnsurePositionThreadSafe(x, y);
            WindowManagement.WindowManager.InitializeAnchorEngine();
            // With auto-move on, a missing auto-move target is created through AddElement and stored
            // with SetAutoMoveElement, while an existing one is passed to AddElement again; without it, the entry is
            // registered through AddStaticElement.
            if (BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove)
            {
                if (entry.AutoMoveElement() == null)
                {
                    entry.SetAutoMoveElement(WindowManagement.WindowManager.GetAnchorEngine().AddElement((Monitors.IMonitorPreference)entry, (VirtualPositioning.IVirtualPosition)entry, entry.WpfHandle, x, y));
                    return;
                }

                WindowManagement.WindowManager.GetAnchorEngine().AddElement(entry.AutoMoveElement());
                return;
            }

            WindowManagement.WindowManager.GetAnchorEngine().AddStaticElement(entry.WpfHandle);
        }

        /// <summary>
        /// True calls ApplyVisibility(this, true, false) on the anchor host and false calls
        /// UnhideWindow. Nothing happens for windows not hidden from the taskbar, when
        /// HideInTaskbarWhenShown is off, or while shrunk.
        /// </summary>
        private void UpdateTaskbarVisibility(bool hide)
        {
            if (!IsHiddenFromTaskbar())
                return;
            if (!BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown)
                return;
            if (IsShrunk())
                return;

            if (hide)
            {
                WindowManagement.WindowManager.GetAnchorHost().ApplyVisibility(this, true, false);
                return;
            }

            WindowManagement.WindowManager.GetAnchorHost().UnhideWindow(this);
        }

        /// <summary>
        /// Sets ScaleX to the monitor's width scale and ScaleY to its inverse width scale, then
        /// derives the overlay offsets from the gap between the scaled window width and RawWidth.
        /// </summary>
        public void UpdateAnchorPosition()
        {
            SetScaleX(MonitorItem().GetWidthScale());
            SetScaleY(MonitorItem().GetInverseWidthScale());
            var minimized = WindowNative.HasMinimizeStyle(Handle());
            int windowWidth;
            // A minimized window uses its cached Width, and CaptureMonitorLayout is skipped so the
            // raw values from before minimizing stay in place.
            if (minimized)
            {
                windowWidth = Width();
            }
            else
            {
                CaptureMonitorLayout();
                var rect = default(NativeMethods.NativeRect);
                NativeMethods.GetWindowRect(Handle(), ref rect);
                windowWidth = rect.Right - rect.Left;
            }

            // Half the gap between the scaled window width and the frame width. Example: width
            // 1000 at scale 1.0 with RawWidth 984 gives (1000 - 984) / 2 = 8.
            var offset = ((int)(windowWidth * ScaleX()) - RawWidth()) / 2;
            // A minimized window uses the cached maximized bit, since its current native style
            // describes the minimized state.
            if (minimized ? IsMaximized() : WindowNative.HasMaximizeStyle(Handle()))
            {
                // Maximized with a positive gap: both offsets become gap + 1, for example 9; with
                // no gap, both fall back to 8 DIPs converted to pixels.
                if (offset > 0)
                {
                    SetOffsetY(offset + 1);
                    SetOffsetX(offset + 1);
                    return;
                }

                SetOffsetX((int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(8d));
                SetOffsetY((int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(8d));
                return;
            }

            // Normal windows get OffsetX = gap + 1 and OffsetY = 1; a minimized window that is not
            // maximized keeps its previous offsets.
            if (!minimized)
            {
                SetOffsetX(offset + 1);
                SetOffsetY(1);
            }
        }

        /// <summary>
        /// The activation check runs first: zcPm() and then ycPq(); when that fails, the bZW dialog
        /// is shown and nothing else happens. Then comes the elevation check, and only one crop
        /// window may exist. On the UI thread it suspends effects, lifts the temporary disable when
        /// the style lacks the maximize bit and has the 0x40000 bit, takes a snapshot from the
        /// session unless options were given, and makes the window topmost while editing.
        /// </summary>
        public void ShowCropSelector2(bool askAdmin = false, PictureInPicture.CropOriginRef cropOptions = null, bool useSnapshot = true, bool askRunAsAdmin = true)
        {
            Logger.Info(string.Format("ShowCropSelector(): askRunAsAdmin={0}", askRunAsAdmin));
            ShellApplication.GetActivationManager().RefreshActivation();
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ShowCropSelector, "show crop selector", true, 0, askRunAsAdmin, null, null);
                return;
            }

            if (CropWindow() != null)
                return;

            // Set before the UI hop, so shrink refreshes are already blocked while the crop window
            // is being built.
            isCropSelectorOpen = true;
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                SuspendEffects();
                var style = WindowNative.GetWindowStyle(Handle());
                if ((style & 0x1000000u) == 0u && (style & 0x40000u) != 0u)
                {
                    WindowNative.SetTemporarilyDisabled(Handle(), false);
                    wasTemporarilyDisabled = true;
                }

                UpdateAnchorPosition();
                // Caller options win; otherwise the session's myb() result is used, or null when
                // there is no session.
                if (cropOptions == null && useSnapshot)
                    cropOptions = ShrinkSession()?.GetCropOrigin();

                WindowNative.SetWindowAlwaysOnTop(Handle(), true, 16);
                EnsureDynamicState();
                SetCropWindow(new BriroTix.Features.ShrinkBox.ShrinkCropBox(this, askAdmin, cropOptions));
                // Closing clears the field first, reapplies the temporary disable if it was
                // lifted, and puts topmost back to IsSetTop.
                CropWindow().Closing += (sender, args) =>
                {
                    CropWindow().SetShuttingDown(true);
                    SetCropWindow(null);
                    if (wasTemporarilyDisabled)
                    {
                        WindowNative.SetTemporarilyDisabled(Handle(), true);
                        wasTemporarilyDisabled = false;
                    }

                    WindowNative.SetWindowAlwaysOnTop(Handle(), IsSetTop(), 0);
                };
                // Closed reopens shrink refreshes; effects are restored only when the window is
                // not shrunk, so a shrink started from the crop keeps them suspended.
                CropWindow().Closed += (sender, args) =>
                {
                    isCropSelectorOpen = false;
                    if (!IsShrunk())
                        RestoreEffects();
                };
                CropWindow().Show();
            }, "Z66VG", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Logs a warning and returns when there is no crop window; otherwise the close is queued
        /// for the UI thread at idle priority.
        /// </summary>
        public void CloseCropWindow()
        {
            if (CropWindow() == null)
            {
                Logger.WarnMessage("CropBox already null");
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() => CropWindow().Close(), "2DYC7", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Does nothing during a transition or without a session. When not shrunk, with no dark or
        /// glass mode, no mouse button held, not minimized and IsOriginalVisible() false, it calls ShowHiddenOriginal at most
        /// twice until the counter is reset. When shrunk, it calls HideOriginalWindow if IsOriginalHidden, IsLivePreview, IsInteractive and IsOriginalVisible are
        /// all true, and then always calls OnMouseLeft.
        /// </summary>
        public void TryRecoverShrink()
        {
            if (IsShrinkTransitioning() || ShrinkSession() == null)
                return;

            if (!IsShrunk())
            {
                if (!IsGlassMode() && !IsDarkModeActive() && System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.None && !IsMinimized() && !ShrinkSession().IsOriginalVisible())
                {
                    if (++recoverAttempts <= 2)
                    {
                        ShrinkSession().ShowHiddenOriginal();
                        return;
                    }
                }
            }
            else
            {
                if (ShrinkSession().IsOriginalHidden() && ShrinkSession().IsLivePreview() && ShrinkSession().IsInteractive() && ShrinkSession().IsOriginalVisible())
                    ShrinkSession().HideOriginalWindow();
                ShrinkSession().OnMouseLeft();
            }
        }

        /// <summary>
        /// The crop window is told about foreground changes unless it is shutting down. With
        /// opacity on and DisableOpacityWhenMouseAbove set, the window is forced opaque while the
        /// cursor tracker's GetResolvedAncestor() equals this handle and returns to its level otherwise.
        /// </summary>
        public void OnFocusChanged()
        {
            if (CropWindow() != null && !CropWindow().IsShuttingDown())
                CropWindow().OnForegroundChanged();

            if (IsOpacityEnabled() && DisableOpacityWhenMouseAbove())
                SetOpacityForced(WindowManagement.WindowManager.CursorTracker.GetResolvedAncestor() == Handle());
        }

        public void ApplySettingsChange()
        {
            // Compared before LoadFeatureSettings runs, because that call overwrites these flags
            // with the new values.
            var darkModeChanged = FilterImages() != BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2
                || AutoDisableDarkMode() != BriroTix.Settings.Instance.Features.DarkMode.AutoDisable
                || FixColors() != BriroTix.Settings.Instance.Features.DarkMode.FixColors;

            // When activated, new values are loaded and dark mode is restarted if its options
            // changed. Otherwise the three dark-mode options are cleared, dark mode is restarted
            // if needed, and shrink, glass mode, the anchor overlay and disable-when-maximized are
            // turned off.
            if (ShellApplication.GetActivationManager().IsTopmost())
            {
                LoadFeatureSettings();
                if (IsDarkModeActive() && darkModeChanged)
                    DisableDarkMode(() => EnableDarkMode(null, null, true, false), true);
            }
            else
            {
                SetFixColors(false);
                SetAutoDisableDarkMode(false);
                SetFilterImages(false);
                if (IsDarkModeActive() && darkModeChanged)
                    DisableDarkMode(() => EnableDarkMode(null, null, true, false), true);
                if (IsShrunk())
                    UnshrinkWindow(null, true, true);
                if (IsGlassMode())
                    DisableGlassMode(null, true);
                if (MainWindow() != null)
                    RemoveOverlay();
                if (IsDisabledWhenMaximized())
                    SetDisabledWhenMaximized(false);
            }
        }

        /// <summary>
        /// Without a session nothing happens. When not shrunk, InvalidateSettings() is called whatever interact
        /// is; when shrunk, only interact true does anything (ApplyGlobalSettings()).
        /// </summary>
        public void SetMouseInteract(bool interact)
        {
            if (ShrinkSession() == null)
                return;

            if (!IsShrunk())
            {
                ShrinkSession().InvalidateSettings();
                return;
            }

            if (interact)
                ShrinkSession().ApplyGlobalSettings();
        }

        /// <summary>
        /// Must run once after construction. It loads or creates settings for the AppKey, takes the
        /// OpacityState shared by that AppKey, wires the 500 ms refresh timer, reapplies the anchor
        /// host's hide, and reads the taskbar and topmost state. It then reads the bounds through
        /// ApplyWindowState before LoadFeatureSettings, because saved features such as the
        /// highlight frame use the monitor and bounds filled there.
        /// </summary>
        public void Initialize(byte? opacity, bool createSession)
        {
            SetSettings(BriroTix.Settings.Instance.GetWindowSettings(AppKey()));
            if (Settings() != null)
                SetHasSavedSettings(true);
            else
                SetSettings(new BriroTix.Settings.WindowSettingsType(AppKey()));

            // The first window of an AppKey creates and registers the shared state; later windows
            // of the same AppKey reuse it.
            if (WindowManagement.WindowManager.GetOpacityStates().ContainsKey(AppKey()))
            {
                opacityState = WindowManagement.WindowManager.GetOpacityStates()[AppKey()];
            }
            else
            {
                opacityState = new OpacityState();
                WindowManagement.WindowManager.GetOpacityStates()[AppKey()] = opacityState;
            }

            refreshTimer.Interval = TimeSpan.FromMilliseconds(500d);
            refreshTimer.Tick += OnRefreshTimerTick;
            WindowManagement.WindowManager.GetAnchorHost().ReapplyHide(this);
            SetIsHiddenFromTaskbar(TaskbarState().IsManaged() || WindowNative.IsInteractiveWindow(Handle()));
            SetIsSetTop(WindowNative.IsBriroTixMost(Handle()));

            if (!opacity.HasValue)
                opacity = WindowNative.GetWindowOpacity(Handle());

            // 255 means fully opaque, so opacity counts as off and the global default level is
            // kept for the next enable; any other value, for example 200, turns opacity on at that
            // level.
            if (opacity == 255)
            {
                SetOpacityLevel(BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel);
                SetIsOpacityEnabled(false);
            }
            else
            {
                SetOpacityLevel(opacity.Value);
                SetIsOpacityEnabled(true);
            }

            ApplyWindowState(out _, out _);
            // Taken after ApplyWindowState has stored the first nonzero extended style.
            initialExtendedStyle = StoredExtendedStyle();
            if (createSession)
                SetShrinkSession(new PictureInPicture.PipSession(this, true));

            LoadFeatureSettings();
            // Only windows without a parent: the lower-cased process name is matched against a
            // fixed list to set IsBrowserWindow, and shrink restore runs later on the UI thread at
            // idle priority.
            if (ParentWindow() == null)
            {
                switch (ProcessName().ToLower())
                {
                    case "chrome":
                    case "msedge":
                    case "dragon":
                    case "floorp":
                    case "brave":
                    case "slack":
                    case "opera":
                    case "torch":
                    case "vivaldi":
                    case "discord":
                    case "spotify":
                    case "firefox":
                    case "epic":
                    case "iron":
                    case "slimbrowser":
                    case "avastbrowser":
                    case "ms-teams":
                    case "waterfox":
                    case "palemoon":
                    case "basilisk":
                    case "librewolf":
                    case "seamonkey":
                    case "tor":
                    case "zen":
                    case "mullvadbrowser":
                        SetIsBrowserWindow(true);
                        break;
                    default:
                        SetIsBrowserWindow(false);
                        break;
                }

                ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                {
                    // When the session's IsRestoring() is true, opacity is reset to off with the global
                    // level, shrink is restarted through Shrink, and the window is marked shrunk; a
                    // failure only shows a notification.
                    if (ShrinkSession()?.IsRestoring() ?? false)
                    {
                        SetOpacityLevel(BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel);
                        SetIsOpacityEnabled(false);
                        ShrinkSession().Shrink(null, error =>
                        {
                            ShellApplication.GetNotifier().ShowError("Failed to recover window " + QuotedTitleAndKey() + ". Error: " + error, null, null, null, false);
                        }, true, false);
                        SetIsShrunk(true);
                    }

                    // A window that is neither shrunk nor minimized is centered on the GetDesktopWindow()
                    // window when zyz(this) is true, either if Oy4(AppKey) is true or if the
                    // cached process list holds the AppKey; the second path also calls RemoveProcess with
                    // the AppKey.
                    if (!IsShrunk() && !IsMinimized())
                    {
                        if (PictureInPicture.PipSession.HasShrinkBoxForApp(AppKey()))
                        {
                            if (PictureInPicture.PipSession.IsNearlyTransparent(this))
                                WindowNative.CenterWindowOnWindow(Handle(), NativeMethods.GetDesktopWindow());
                        }
                        else if (BriroTix.Cache.Values.ShrinkFeature.Processes.Contains(AppKey()))
                        {
                            if (PictureInPicture.PipSession.IsNearlyTransparent(this))
                                WindowNative.CenterWindowOnWindow(Handle(), NativeMethods.GetDesktopWindow());
                            BriroTix.Cache.Values.ShrinkFeature.RemoveProcess(AppKey());
                        }
                    }
                }, "IAMIX", false, DispatcherPriority.ApplicationIdle);
            }

            // Recomputes coverage when a renderer exists and is suspended, so
            // UpdateRendererForCoverage can decide whether to resume it.
            if (renderer?.GetIsSuspended() ?? false)
                RefreshZOrder(null);
        }

        /// <summary>
        /// Calls ShowWindow with 9 for a minimized window and SetForegroundWindow otherwise, then sets topmost on and,
        /// unless the window is set on top, off again, and finally sends message 6 with wParam 1.
        /// </summary>
        public void ForceRefresh()
        {
            if (WindowNative.HasMinimizeStyle(Handle()))
                NativeMethods.ShowWindow(Handle(), 9);
            else
                NativeMethods.SetForegroundWindow(Handle());

            WindowNative.SetWindowAlwaysOnTop(Handle(), true, 0);
            if (!IsSetTop())
                WindowNative.SetWindowAlwaysOnTop(Handle(), false, 0);

            NativeMethods.SendMessage(Handle(), 6, new IntPtr(1L), IntPtr.Zero);
        }

        /// <summary>
        /// Clamps the cached window rect to the monitor's WorkArea rect. Left and top are only raised
        /// and right and bottom only lowered: X = -50 and width 500 with WorkArea.Left 0 gives left 0
        /// and right 450.
        /// </summary>
        public void GetVisibleBounds(out int left, out int top, out int right, out int bottom)
        {
            left = X >= MonitorItem().Info.WorkArea.Left ? X : MonitorItem().Info.WorkArea.Left;
            top = Top() >= MonitorItem().Info.WorkArea.Top ? Top() : MonitorItem().Info.WorkArea.Top;
            right = X + Width();
            if (right > MonitorItem().Info.WorkArea.Right)
                right = MonitorItem().Info.WorkArea.Right;
            bottom = Top() + Height();
            if (bottom > MonitorItem().Info.WorkArea.Bottom)
                bottom = MonitorItem().Info.WorkArea.Bottom;
        }

        /// <summary>
        /// Estimates whether windows above this one hide it completely. The list must be in z-order
        /// with this window at ZOrderIndex, and indexes below it are the windows above. Each
        /// visible, non-minimized window that contains one or more corners of this window's visible
        /// rect has an overlap area estimated from those corners and subtracted; a window
        /// containing none of the corners is skipped.
        /// </summary>
        public void RefreshZOrder(List<ManagedWindow> windows = null)
        {
            if (!WindowManagement.WindowManager.IsActive())
                return;

            var covered = false;
            GetVisibleBounds(out var left, out var top, out var right, out var bottom);
            var visibleWidth = right - left;
            var visibleHeight = bottom - top;
            var visibleArea = visibleWidth * visibleHeight;
            if (windows == null)
                windows = WindowManagement.WindowManager.Windows.GetItems();

            int otherLeft = 0, otherTop = 0, otherRight = 0, otherBottom = 0;

            bool IsInside(int x, int y)
            {
                return x >= otherLeft && x <= otherRight && y >= otherTop && y <= otherBottom;
            }

            for (var i = ZOrderIndex() - 1; i >= 0; i--)
            {
                var other = windows[i];
                if (!other.IsVisible() || other.IsMinimized())
                    continue;

                other.GetVisibleBounds(out otherLeft, out otherTop, out otherRight, out otherBottom);
                var topLeft = IsInside(left, top);
                var topRight = IsInside(right, top);
                var bottomLeft = IsInside(left, bottom);
                var bottomRight = IsInside(right, bottom);
                var otherWidth = otherRight - otherLeft;
                var otherHeight = otherBottom - otherTop;
                int coveredArea;
                // Example: this window 0,0,100,100 (area 10000) and another window 0,0,200,60
                // containing both top corners gives (60 - 0) * 100 = 6000, leaving 4000 visible.
                if (topLeft && topRight && bottomLeft && bottomRight)
                    coveredArea = otherWidth * otherHeight;
                else if (topLeft && topRight)
                    coveredArea = (otherBottom - top) * visibleWidth;
                else if (bottomLeft && bottomRight)
                    coveredArea = (bottom - otherTop) * visibleWidth;
                else if (topLeft && bottomLeft)
                    coveredArea = (otherRight - left) * visibleHeight;
                else if (topRight && bottomRight)
                    coveredArea = (right - otherLeft) * visibleHeight;
                else if (topLeft)
                    coveredArea = (otherLeft + otherWidth - left) * (otherTop + otherHeight - top);
                else if (topRight)
                    coveredArea = (right - otherLeft) * (otherTop + otherHeight - top);
                else if (bottomLeft)
                    coveredArea = (otherLeft + otherWidth - left) * (bottom - otherTop);
                else if (bottomRight)
                    coveredArea = (right - otherLeft) * (bottom - otherTop);
                else
                    continue;

                visibleArea -= coveredArea;
                // Stops at the first window that brings the remaining area to zero or below.
                if (visibleArea <= 0)
                {
                    covered = true;
                    break;
                }
            }

            // Only a change of value triggers the renderer update.
            var changed = covered != IsCovered();
            SetIsCovered(covered);
            if (changed)
                OnCoveredChanged();
        }

        private void OnCoveredChanged()
        {
            UpdateRendererForCoverage();
        }

        /// <summary>
        /// Reports the anchor overlay entry, not the highlight frame.
        /// </summary>
        public bool IsOverlayVisible()
        {
            return MainWindow() != null && MainWindow().Visibility == System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Takes this window out of its duplicate icon group (dropping the group when it becomes
        /// empty), detaches the entry from the anchor engine, and closes it on the UI thread,
        /// waiting for that; the Closed handler set in ShowAnchorOverlay clears MainWindow.
        /// </summary>
        public void RemoveOverlay()
        {
            if (MainWindow() == null)
                return;

            if (WindowManagement.WindowManager.GroupedWindows.ContainsKey(GroupKey()))
            {
                var group = WindowManagement.WindowManager.GroupedWindows[GroupKey()];
                if (group.Contains(this))
                    group.Remove(this);
                if (!group.Any())
                    WindowManagement.WindowManager.GroupedWindows.Remove(GroupKey());
            }

            if (WindowManagement.WindowManager.GetAnchorEngine() != null)
                WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(MainWindow());

            ActionQueue.QueueManager.EnsureRunInUiThread(() => MainWindow()?.Close(), "06HHE", true, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Keeps the entry and only detaches it from the anchor engine and calls HideAnchor on the UI
        /// thread when IsVisibleExact is true.
        /// </summary>
        public void HideOverlay()
        {
            if (MainWindow() == null)
                return;

            if (WindowManagement.WindowManager.GetAnchorEngine() != null)
                WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(MainWindow());

            if (MainWindow().IsVisibleExact)
                ActionQueue.QueueManager.EnsureRunInUiThread(MainWindow().HideAnchor, "YZ4S7", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Detaches the entry and registers it again through AddStaticElement with its WpfHandle value.
        /// </summary>
        public void RepositionOverlay()
        {
            if (MainWindow() == null)
                return;

            WindowManagement.WindowManager.GetAnchorEngine().RemoveElement(MainWindow());
            WindowManagement.WindowManager.GetAnchorEngine().AddStaticElement(MainWindow().WpfHandle);
        }

        /// <summary>
        /// The target point is computed on the calling thread from the cached bounds and the
        /// entry's actual size, centering the entry on the window. RemoveStaticElement is always called, but a new
        /// auto-move target is only created when auto-move is on.
        /// </summary>
        public void CenterOverlay()
        {
            if (MainWindow() == null)
                return;

            WindowManagement.WindowManager.InitializeAnchorEngine();
            WindowManagement.WindowManager.GetAnchorEngine().RemoveStaticElement(MainWindow().WpfHandle);
            var targetX = (int)(X + Width() / 2 - MainWindow().ActualWidth / 2d);
            var targetY = (int)(Top() + Height() / 2 - MainWindow().ActualHeight / 2d);
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (MainWindow() == null)
                    return;

                if (BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove)
                    MainWindow().SetAutoMoveElement(WindowManagement.WindowManager.GetAnchorEngine().AddElement((Monitors.IMonitorPreference)MainWindow(), (VirtualPositioning.IVirtualPosition)MainWindow(), MainWindow().WpfHandle, targetX, targetY));
            }, "VSYXF", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Skips measuring while minimized.
        /// </summary>
        public void SyncSizeIfNotMinimized()
        {
            if (IsMinimized())
                return;
            SyncSizeWithMonitor();
        }

        /// <summary>
        /// Does nothing while shrunk with IsOriginalHidden() true. A zero monitor handle keeps the previous
        /// monitor and logs an error; a handle without a registry item falls back to the primary
        /// monitor's handle and item, and if even that is missing both fields keep their old
        /// values.
        /// </summary>
        private void RefreshMonitor()
        {
            if (IsShrunk() && (ShrinkSession()?.IsOriginalHidden() ?? false))
                return;

            var newMonitorHandle = NativeMethods.MonitorFromWindow(Handle(), NativeMethods.MonitorDefault.Nearest);
            if (newMonitorHandle == IntPtr.Zero)
            {
                Logger.ErrorAndNotify(string.Format("RefreshMonitor: MonitorHwnd is null. using existing value: {0}", MonitorHandle()), false);
                return;
            }

            SetMonitorHandle(newMonitorHandle);
            var item = Monitoring.MonitorRegistry.GetMonitorItem(MonitorHandle());
            if (item != null)
            {
                SetMonitorItem(item);
                return;
            }

            Logger.WarnMessage(string.Format("RefreshMonitor: No monitor item for {0}, using primary monitor item", MonitorHandle()));
            item = Monitoring.MonitorRegistry.GetPrimaryMonitor();
            if (item == null)
            {
                Logger.ErrorAndNotify("RefreshMonitor: Monitor still null. Should not happen", false);
                return;
            }

            SetMonitorHandle(Monitoring.MonitorRegistry.GetPrimaryMonitorHandle());
            SetMonitorItem(item);
            Logger.WarnMessage(string.Format("RefreshMonitor: Fallback to use primary monitor ({0})", MonitorHandle()));
        }

        /// <summary>
        /// The monitor is refreshed before the layout, because RefreshLayout reads MonitorItem.
        /// </summary>
        public void RefreshMonitorAndLayout()
        {
            RefreshMonitor();
            RefreshLayout();
        }

        /// <summary>
        /// With isClosing, marks disposal, unlinks from the process item (removing the cached
        /// process item when its last window goes) and tells the anchor host to forget this window.
        /// On the UI thread it resets toolbar hover, closes the frame and removes or hides the
        /// overlay; only when closing does it also end shrink, turn off dark, glass and requested
        /// opacity, clear topmost and close the crop window. The wait argument decides whether the
        /// caller blocks on that UI work.
        /// </summary>
        public void Dispose(bool isClosing, bool wait = false)
        {
            if (isClosing)
            {
                isDisposing = true;
                if (processItem.Windows.Contains(this))
                {
                    processItem.Windows.Remove(this);
                    if (processItem.Windows.Count == 0)
                        ProcessItems.ProcessItemCache.RemoveProcessItem(processItem);
                }

                WindowManagement.WindowManager.GetAnchorHost().ForgetWindow(this);
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (BriroTix.ToolBar.ToolBarHoverController.HoveredWindow() != null)
                    BriroTix.ToolBar.ToolBarHoverController.ResetHover();

                if (highlighter != null)
                {
                    highlighter.Close();
                    highlighter = null;
                }

                if (MainWindow() != null)
                {
                    if (isClosing)
                        RemoveOverlay();
                    else
                        HideOverlay();
                }

                if (!isClosing)
                    return;

                // playbackActive is read before Unshrink ends the session; RemoveProcess is called only when
                // playback was not active and Oy4(AppKey) is false.
                if (IsShrunk())
                {
                    var playbackActive = ShrinkSession().IsOriginalHidden();
                    ShrinkSession()?.Unshrink(false, false, true);
                    if (!playbackActive && !PictureInPicture.PipSession.HasShrinkBoxForApp(AppKey()))
                        BriroTix.Cache.Values.ShrinkFeature.RemoveProcess(AppKey());
                }

                if (IsDarkModeActive())
                {
                    // Each effect is turned off with a completion event, and the wait gives up
                    // after 5000 ms, so one slow step cannot hold the cleanup longer than that.
                    var darkDone = new AutoResetEvent(false);
                    DisableDarkMode(() => darkDone.Set(), false);
                    darkDone.WaitOne(5000);
                }

                if (IsGlassMode())
                {
                    var glassDone = new AutoResetEvent(false);
                    DisableGlassMode(() => glassDone.Set(), false);
                    glassDone.WaitOne(5000);
                }

                // Opacity found at Initialize but never requested here is left on the closing
                // window.
                if (IsOpacityEnabled() && opacityRequested)
                {
                    var opacityDone = new AutoResetEvent(false);
                    DisableOpacity(() => opacityDone.Set(), false);
                    opacityDone.WaitOne(5000);
                }

                if (IsSetTop() && IsTopmostEnabled())
                    SetOnTop(false, false, true);

                CropWindow()?.CloseWindow(null, null);
            }, "M7CGV", wait, DispatcherPriority.ApplicationIdle);

            // Runs on the calling thread right after the UI work is queued or finished.
            WindowManagement.WindowManager.GetAnchorEngine()?.HandleWindow(this);
        }

        /// <summary>
        /// Does nothing unless a renderer process is alive. When suspending fails, the user is
        /// notified and dark mode is turned off, or glass mode if dark mode is not on.
        /// </summary>
        public void SuspendRenderer()
        {
            if (renderer?.IsProcessAlive() != true)
                return;

            if (renderer.Suspend())
                return;

            Logger.ErrorAndNotify("Failed to suspend renderer", false);
            ShellApplication.GetNotifier().ShowError(Logger.GetLastMessage(), null, null, null, false);
            if (IsDarkModeActive())
            {
                DisableDarkMode(null, true);
                return;
            }

            if (IsGlassMode())
                DisableGlassMode(null, true);
        }

        /// <summary>
        /// On success the manager shows its fake thumbnail window. On failure, dark or glass mode
        /// is restarted by turning it off with a callback that turns it back on.
        /// </summary>
        public void ResumeRenderer()
        {
            if (renderer == null || !renderer.IsProcessAlive())
                return;

            if (renderer.Resume())
            {
                WindowManagement.WindowManager.ShowFakeThumbnailWindow();
                return;
            }

            Logger.ErrorAndNotify("Failed to resume renderer", false);
            ShellApplication.GetNotifier().ShowError(Logger.GetLastMessage(), null, null, null, false);
            if (IsDarkModeActive())
            {
                DisableDarkMode(() => EnableDarkMode(null, null, true, false), true);
                return;
            }

            if (IsGlassMode())
                DisableGlassMode(() => EnableGlassMode(null, null, false, true), true);
        }

        /// <summary>
        /// Central refresh from native state. During a shrink transition it returns with both
        /// outputs false. It compares the rect with lastBounds, updates style and extended style
        /// when nonzero, and on any move, resize or style change refreshes the monitor, stores and
        /// clamps bounds and refreshes layout. Style handlers and visibility from the exclusion
        /// store follow.
        /// </summary>
        public void ApplyWindowState(out bool moved, out bool resized)
        {
            moved = false;
            resized = false;
            if (IsShrinkTransitioning())
                return;

            // lastBounds starts at all zeros, so the first call reports moved or resized for any
            // window not at 0,0 with zero size.
            NativeMethods.GetWindowRect(Handle(), ref currentBounds);
            moved = currentBounds.Left != lastBounds.Left || currentBounds.Top != lastBounds.Top;
            resized = currentBounds.Right - currentBounds.Left != lastBounds.Right - lastBounds.Left
                || currentBounds.Bottom - currentBounds.Top != lastBounds.Bottom - lastBounds.Top;

            var styleChanged = false;
            var style = WindowNative.GetWindowStyle(Handle());
            if (style != 0u)
            {
                styleChanged = WindowStyle != style;
                if (styleChanged)
                {
                    var wasMinimized = IsMinimized();
                    var wasMaximized = IsMaximized();
                    WindowStyle = style;
                    // Only a change in the minimized or maximized bits calls OnStyleStateChanged;
                    // other style changes are handled by OnStylesChanged further down.
                    if (wasMinimized != IsMinimized() || wasMaximized != IsMaximized())
                        OnStyleStateChanged();
                }
            }

            var exStyleChanged = false;
            // The extended style is not read at all while the taskbar state reports it needs an
            // extended style restore.
            if (!TaskbarState().NeedsExStyleRestore())
            {
                var exStyle = WindowNative.GetWindowExStyle(Handle());
                if (exStyle != 0u)
                {
                    exStyleChanged = StoredExtendedStyle() != exStyle;
                    if (exStyleChanged)
                        SetStoredExtendedStyle(exStyle);
                }
            }

            if (moved || resized || styleChanged)
            {
                // The monitor is refreshed before the bounds are stored, because the clamping
                // below reads MonitorItem.
                RefreshMonitor();
                if ((WindowStyle & 0x20000000u) == 0u)
                {
                    SetStoredLeft(currentBounds.Left);
                    X = currentBounds.Left;
                    SetStoredTop(currentBounds.Top);
                    SetTop(currentBounds.Top);
                    SetStoredWidth(currentBounds.Right - currentBounds.Left);
                    SetWidth(currentBounds.Right - currentBounds.Left);
                    SetStoredHeight(currentBounds.Bottom - currentBounds.Top);
                    SetHeight(currentBounds.Bottom - currentBounds.Top);
                    // Full monitor means exact equality on all four edges of the MonitorArea rect.
                    SetIsFullMonitor(currentBounds.Left == MonitorItem().Info.MonitorArea.Left && currentBounds.Top == MonitorItem().Info.MonitorArea.Top
                        && currentBounds.Right == MonitorItem().Info.MonitorArea.Right && currentBounds.Bottom == MonitorItem().Info.MonitorArea.Bottom);

                    // Top and left are raised first, then height and width are cut using the new
                    // top and left. Example with WorkArea 0,0,1920,1040: top 100 and height 1000 reach
                    // 1100, so StoredHeight becomes 940.
                    if (!IsFullMonitor())
                    {
                        if (StoredTop() < MonitorItem().Info.WorkArea.Top)
                            SetStoredTop(MonitorItem().Info.WorkArea.Top);
                        if (StoredTop() + StoredHeight() > MonitorItem().Info.WorkArea.Bottom)
                            SetStoredHeight(MonitorItem().Info.WorkArea.Bottom - StoredTop());
                        if (StoredLeft() < MonitorItem().Info.WorkArea.Left)
                            SetStoredLeft(MonitorItem().Info.WorkArea.Left);
                        if (StoredLeft() + StoredWidth() > MonitorItem().Info.WorkArea.Right)
                            SetStoredWidth(MonitorItem().Info.WorkArea.Right - StoredLeft());
                    }
                    else
                    {
                        // For a full-monitor window an overflowing height or width is set to the
                        // whole MonitorArea height or width rather than to the space left below or right
                        // of the stored edge.
                        if (StoredTop() < MonitorItem().Info.MonitorArea.Top)
                            SetStoredTop(MonitorItem().Info.MonitorArea.Top);
                        if (StoredTop() + StoredHeight() > MonitorItem().Info.MonitorArea.Bottom)
                            SetStoredHeight(MonitorItem().Info.MonitorArea.Bottom - MonitorItem().Info.MonitorArea.Top);
                        if (StoredLeft() < MonitorItem().Info.MonitorArea.Left)
                            SetStoredLeft(MonitorItem().Info.MonitorArea.Left);
                        if (StoredLeft() + StoredWidth() > MonitorItem().Info.MonitorArea.Right)
                            SetStoredWidth(MonitorItem().Info.MonitorArea.Right - MonitorItem().Info.MonitorArea.Left);
                    }
                }
                else
                {
                    // A minimized window stores all bounds as zero, which GetVisibleBounds and
                    // RefreshZOrder then see.
                    SetStoredHeight(0);
                    SetStoredWidth(0);
                    SetStoredTop(0);
                    SetStoredLeft(0);
                    SetHeight(0);
                    SetWidth(0);
                    SetTop(0);
                    X = 0;
                    SetIsFullMonitor(false);
                }

                // Layout is refreshed before lastBounds is updated, so RefreshLayout runs once per
                // change.
                RefreshLayout();
                lastBounds.Left = currentBounds.Left;
                lastBounds.Top = currentBounds.Top;
                lastBounds.Right = currentBounds.Right;
                lastBounds.Bottom = currentBounds.Bottom;
                WindowManagement.WindowManager.RefreshIfActive();
            }

            if (styleChanged || exStyleChanged)
                OnStylesChanged(styleChanged, exStyleChanged);

            // Visibility comes from the exclusion store's IsVisibleOnCurrentDesktop(handle); a change also refreshes
            // the frame through ApplyVisibility.
            var visible = WindowManagement.WindowManager.GetExclusionStore().IsVisibleOnCurrentDesktop(Handle());
            if (visible != IsVisible())
                ApplyVisibility(visible);

            if (moved || resized || styleChanged || exStyleChanged)
                WindowManagement.WindowManager.RefreshIfActive();
        }

        /// <summary>
        /// Stores the flag and refreshes the highlight frame if one exists, which closes it when
        /// the window has become invisible.
        /// </summary>
        public void ApplyVisibility(bool visible)
        {
            SetIsVisible(visible);
            RefreshHighlighterIfPresent();
        }

        /// <summary>
        /// Skips the layout capture while minimized so the last raw values stay.
        /// </summary>
        public void EnsureLayoutCaptured()
        {
            if (WindowNative.HasMinimizeStyle(Handle()))
                return;
            CaptureMonitorLayout();
        }

        /// <summary>
        /// Raw values are the extended frame bounds in pixels. Relative values are computed as (raw
        /// - PositionX or PositionY) * inverse width scale + the MonitorArea left or top, with both axes using the
        /// width scale. Example: PositionX 1920, scale 0.8, MonitorArea.Left 1920 and raw left 2420 give 500 *
        /// 0.8 + 1920 = 2320. If the native call fails, the zero rect is used.
        /// </summary>
        public void CaptureMonitorLayout()
        {
            var rect = default(NativeMethods.NativeRect);
            WindowNative.GetExtendedFrameBounds(Handle(), ref rect);
            SetRawLeft(rect.Left);
            SetRawTop(rect.Top);
            SetRawWidth(rect.Right - rect.Left);
            SetRawHeight(rect.Bottom - rect.Top);
            double left = (rect.Left - MonitorItem().GetMonitorInfoEx().PositionX) * MonitorItem().GetInverseWidthScale() + MonitorItem().Info.MonitorArea.Left;
            double right = (rect.Right - MonitorItem().GetMonitorInfoEx().PositionX) * MonitorItem().GetInverseWidthScale() + MonitorItem().Info.MonitorArea.Left;
            double top = (rect.Top - MonitorItem().GetMonitorInfoEx().PositionY) * MonitorItem().GetInverseWidthScale() + MonitorItem().Info.MonitorArea.Top;
            double bottom = (rect.Bottom - MonitorItem().GetMonitorInfoEx().PositionY) * MonitorItem().GetInverseWidthScale() + MonitorItem().Info.MonitorArea.Top;
            SetRelativeLeft((int)left);
            SetRelativeTop((int)top);
            SetRelativeWidth((int)(right - left));
            SetRelativeHeight((int)(bottom - top));
        }

        private void RefreshHighlighterIfPresent()
        {
            if (highlighter != null)
                RefreshHighlighter();
        }

        /// <summary>
        /// Minimized or maximized changes only ask the manager to refresh.
        /// </summary>
        private void OnStyleStateChanged()
        {
            WindowManagement.WindowManager.RefreshIfActive();
        }

        /// <summary>
        /// The local ApplyHighlight captures the layout at most once per call and never while
        /// minimized. With a crop window, the crop box is synced to the window; otherwise the
        /// session's zVp() elements are reloaded. A shrunk window gets OnSourceWindowResized when refresh is allowed,
        /// and a topmost window with highlighting gets a fresh capture, a debounced position check
        /// and a frame refresh.
        /// </summary>
        private void RefreshLayout()
        {
            var highlightApplied = false;

            void ApplyHighlight()
            {
                if (highlightApplied)
                    return;
                if (IsMinimized())
                    return;
                CaptureMonitorLayout();
                highlightApplied = true;
            }

            if (CropWindow() != null)
            {
                if (!IsMinimized())
                    ApplyHighlight();
                ActionQueue.QueueManager.EnsureRunInUiThread(() => CropWindow().SyncBoundsToTarget(null, null), "3WDRI", false, DispatcherPriority.ApplicationIdle);
            }
            else if (ShrinkSession()?.GetCropWindow() != null)
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(() => ShrinkSession()?.GetCropWindow()?.ForceReloadElements(), "VHE3K", false, DispatcherPriority.ApplicationIdle);
            }

            if (IsShrunk() && IsShrinkRefreshAllowed())
                ActionQueue.QueueManager.EnsureRunInUiThread(ShrinkSession().OnSourceWindowResized, "YU2T9", false, DispatcherPriority.ApplicationIdle);

            if (IsSetTop() && IsTopmostEnabled() && BriroTix.Settings.Instance.Features.SetTop.HighLight)
            {
                ApplyHighlight();
                // With the event hook active, a debounced CheckPosition runs later and calls
                // RefreshHighlighter again if it finds a mismatch.
                if (WindowManagement.WindowManager.IsEventHookActive())
                    CheckPosition(RefreshHighlighter, true);
                RefreshHighlighter();
            }
        }

        /// <summary>
        /// Remeasures the caption when ShowOnMinimizeHover is on.
        /// </summary>
        private void OnStylesChanged(bool styleChanged, bool exStyleChanged)
        {
            if (BriroTix.Settings.Instance.ToolBar.ShowOnMinimizeHover)
                SyncSizeWithMonitor();

            if (styleChanged)
            {
                // With disable-when-maximized, the native topmost state follows the maximized bit:
                // maximized turns topmost off and restoring turns it on again.
                if (IsTopmostEnabled() && IsDisabledWhenMaximized())
                    WindowNative.SetWindowAlwaysOnTop(Handle(), !IsMaximized(), 0);

                // Minimizing closes an open crop window through its own dispatcher.
                if (IsMinimized() && CropWindow() != null)
                    CropWindow().Dispatcher.InvokeAsync(new Action(CropWindow().Close));

                if (IsShrunk() && IsShrinkRefreshAllowed())
                    ActionQueue.QueueManager.EnsureRunInUiThread(ShrinkSession().OnSourceWindowResized, "QZV2K", false, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Values are layered: opacity level from the shared state when opacity is off, then global
        /// defaults, then saved per-window values. Without activation it stops after the
        /// mouse-above option. Global anchor enable sets isAnchored; the saved anchor flag is only
        /// read when the window is not already anchored, and then also pins it and turns the
        /// manager's anchoring on.
        /// </summary>
        public void LoadFeatureSettings()
        {
            if (!IsOpacityEnabled())
                SetOpacityLevel(opacityState.Level());

            SetDisableOpacityWhenMouseAbove(BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove);
            if (!ShellApplication.GetActivationManager().IsTopmost())
                return;

            SetFilterImages(BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2);
            SetFixColors(BriroTix.Settings.Instance.Features.DarkMode.FixColors);
            SetAutoDisableDarkMode(BriroTix.Settings.Instance.Features.DarkMode.AutoDisable);
            GlassModeFilterImages = BriroTix.Settings.Instance.Features.GlassMode.FilterImages;
            SetBackgroundLevel(BriroTix.Settings.Instance.Features.GlassMode.BackgroundLevel);
            SetBlurLevel(BriroTix.Settings.Instance.Features.GlassMode.BlurLevel);
            SetImagesLevel(BriroTix.Settings.Instance.Features.GlassMode.ImagesLevel);
            SetTextsLevel(BriroTix.Settings.Instance.Features.GlassMode.TextsLevel);
            SetIsDisabledWhenMaximized(BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized);
            SetIsAnchored(BriroTix.Settings.Instance.Features.Anchor.Enabled);

            // Without a saved entry only the global values apply and no feature is switched on
            // here.
            if (!HasSavedSettings())
                return;

            SetIsDisabledWhenMaximized(Settings().FeaturesSettings.SetTop.DisableWhenMaximized);
            if (!IsAnchored())
            {
                SetIsAnchored(Settings().FeaturesSettings.Anchor.Enable);
                if (IsAnchored())
                {
                    SetIsAnchorPinned(true);
                    if (!WindowManagement.WindowManager.IsAnchorEnabled())
                    {
                        WindowManagement.WindowManager.SetAnchorEnabled(true);
                        ActionQueue.QueueManager.RunActionInThreadQueue2(() => WindowManagement.WindowManager.RegisterAnchorHandle(this), "YH41Z", false);
                    }
                }
            }

            SetAutoDisableDarkMode(Settings().FeaturesSettings.DarkMode.AutoDisable);
            SetFilterImages(Settings().FeaturesSettings.DarkMode.FilterImagesV2);
            SetFixColors(Settings().FeaturesSettings.DarkMode.FixColors);
            SetBackgroundLevel(Settings().FeaturesSettings.GlassMode.BackgroundLevel);
            SetBlurLevel(Settings().FeaturesSettings.GlassMode.BlurLevel);
            SetImagesLevel(Settings().FeaturesSettings.GlassMode.ImagesLevel);
            SetTextsLevel(Settings().FeaturesSettings.GlassMode.TextsLevel);
            GlassModeFilterImages = Settings().FeaturesSettings.GlassMode.FilterImages;
            SetOpacityLevel(Settings().FeaturesSettings.Opacity.OpacityLevel);
            SetIsClickThroughEnabled(Settings().FeaturesSettings.Opacity.EnableClickThrough);
            SetDisableOpacityWhenMouseAbove(Settings().FeaturesSettings.Opacity.DisableWhenMouseAbove);

            // With elevated access, saved features are switched on later on the UI thread. Without
            // it, when there is no IPC server, a notification offers to start the admin helper and
            // disappears after 15 seconds; with an IPC server, nothing is done here.
            if (HasElevatedAccess())
            {
                ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
                {
                    if (Settings().FeaturesSettings.SetTop.Enable)
                        SetOnTop(true, true, true);
                    if (Settings().FeaturesSettings.DarkMode.Enable)
                        EnableDarkMode(null, null, true, false);
                    if (Settings().FeaturesSettings.GlassMode.Enable)
                        EnableGlassMode(null, null, false, true);
                    if (Settings().FeaturesSettings.Opacity.Enable)
                    {
                        EnableOpacity(null, null);
                        // Click-through is applied only together with saved opacity.
                        if (Settings().FeaturesSettings.Opacity.EnableClickThrough)
                            EnableClickThrough();
                    }
                }, "N1C2Q", false);
                return;
            }

            if (!ShellApplication.HasIpcServer())
            {
                ShellApplication.GetNotifier().ShowInformation(string.Format(Tx.T("_ASK_ELEVATE_APLLY_SAVE_WINCONFIG_"), QuotedTitleAndKey()), "BriroTix",
                    () => ShellApplication.GetAppInstance().StartAdminHelper(), null, TimeSpan.FromSeconds(15d));
            }
        }

        /// <summary>
        /// Does nothing while a crop window is open or during PiP playback. With requested,
        /// unforced opacity, the level is written back when the native value differs; otherwise a
        /// topmost window that lost its topmost state gets it back, unless it is maximized with
        /// disable-when-maximized on.
        /// </summary>
        public void ReapplyOpacity()
        {
            if (CropWindow() != null)
                return;
            if (IsPipPlaybackActive())
                return;

            if (IsOpacityEnabled() && opacityRequested && !opacityForced)
            {
                if (WindowNative.GetWindowOpacity(Handle()) != OpacityLevel())
                    WindowNative.SetWindowOpacity(Handle(), OpacityLevel());
            }
            else if (IsSetTop() && IsTopmostEnabled())
            {
                if ((!IsDisabledWhenMaximized() || !IsMaximized()) && !WindowNative.IsBriroTixMost(Handle()))
                {
                    NativeMethods.SetForegroundWindow(Handle());
                    WindowNative.SetWindowAlwaysOnTop(Handle(), true, 0);
                }
            }
        }

        /// <summary>
        /// False unless the cursor tracker's GetComputedAncestor() handle is this window.
        /// </summary>
        public bool IsCursorOverTitle()
        {
            if (WindowManagement.WindowManager.CursorTracker.GetComputedAncestor() != Handle())
                return false;
            return IsPointInTitleBar(WindowManagement.WindowManager.CursorTracker.GetPoint());
        }

        /// <summary>
        /// For top-level windows, asks the window under the point for a hit test and treats 8
        /// (HTCLOSE) as a hit. Otherwise, when the style has any bit of 0xA0000 and the point is
        /// within the caption band, it hits a band one icon wide starting three icon widths from
        /// the right edge. Example: X 0, Width 1000 and icon 16 give a band from 952 to 968.
        /// </summary>
        public bool IsPointInTitleBar(NativeMethods.NativePoint point)
        {
            if (IsTopLevelWindow())
                return NativeMethods.SendMessage(NativeMethods.WindowFromPoint(point), 0x84, IntPtr.Zero, NativeMethods.MakeLParam(point.X, point.Y)) == 8;

            if ((WindowStyle & 0xA0000u) != 0u && point.Y <= Top() + CaptionHeight())
            {
                double start = X + Width() - WindowManagement.WindowManager.GetScaledIconSize() * 3d;
                double end = start + WindowManagement.WindowManager.GetScaledIconSize();
                return point.X >= start && point.X <= end;
            }

            return false;
        }

        /// <summary>
        /// Builds a command message from the command id, value and this handle. Without KcPa() and
        /// without an IPC server, it runs the commands through the app instance (askRunAsAdmin
        /// decides whether to ask), which reports failures to HandleFailure and calls onSent
        /// itself. Otherwise the message goes to the IPC server and onSent runs at once. Exceptions
        /// go to HandleFailure, which logs, notifies when asked and passes the message to
        /// onFailure.
        /// </summary>
        private void RequestElevation(IpcMessages.CommandType command, string requestName, bool notifyUser = true, int value = 0, bool askRunAsAdmin = false, Action<string> onFailure = null, Action onSent = null)
        {
            void HandleFailure(Exception exception)
            {
                Logger.ErrorAndNotify(string.Format("Failed to elevate privilege to {0}. Error: {1}", requestName, exception), false);
                var message = "Failed to elevate privilege to " + requestName + ". Error: " + exception.Message;
                if (notifyUser)
                    ShellApplication.GetNotifier().ShowError(message, null, null, null, false);
                onFailure?.Invoke(message);
            }

            try
            {
                Logger.Info(string.Format("Elevating window request command {0}", command));
                var commandMessage = new IpcMessages.CommandMessage { CommandId = (int)command, Parameter = value, Handle = Handle() };
                if (!ShellApplication.GetAppManager().IsAdministrator() && !ShellApplication.HasIpcServer())
                {
                    ShellApplication.GetAppInstance().ExecuteCommands(new List<IpcMessages.CommandMessage> { commandMessage }, askRunAsAdmin, new Action<Exception>(HandleFailure), onSent);
                }
                else
                {
                    ShellApplication.GetIpcServer().SendCommand(commandMessage, false);
                    onSent?.Invoke();
                }
            }
            catch (Exception exception)
            {
                HandleFailure(exception);
            }
        }

        /// <summary>
        /// Creates a session with false as second argument only when none exists; Initialize passes
        /// true for its own session.
        /// </summary>
        public void EnsureDynamicState()
        {
            if (ShrinkSession() == null)
                SetShrinkSession(new PictureInPicture.PipSession(this, false));
        }

        /// <summary>
        /// Checks activation and elevation like the other shrink entry points, then asks a shrunk
        /// window's session to minimize through Minimize() on the UI thread.
        /// </summary>
        public void ShrinkMinimizeToTaskbar(bool askRunAsAdmin = true)
        {
            Logger.Info(string.Format("ShrinkMinimizeToTaskbarWithShrinkActive(): askRunAsAdmin={0}", askRunAsAdmin));
            ShellApplication.GetActivationManager().RefreshActivation();
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.MinimizePipToTaskbar, "minimize PiP to taskbar while PiP active", true, 0, askRunAsAdmin, null, null);
                return;
            }

            if (IsShrunk() && ShrinkSession() != null)
                ActionQueue.QueueManager.EnsureRunInUiThread(() => ShrinkSession().Minimize(), "7IUWA", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Sets the transition flag at once, which makes ApplyWindowState stand aside, and captures
        /// the layout on the calling thread. On the UI thread it ensures a session, suspends
        /// effects unless KeepsOriginalVisible() is true, and starts Shrink. Success marks the window shrunk, calls
        /// AddProcess, refreshes the window list unless this is an IPC client, calls onShrunk and clears
        /// the flag at idle priority. Failure restores effects, notifies, calls onError and clears
        /// the flag.
        /// </summary>
        public void ShrinkWindow2(Action onShrunk = null, Action<string> onError = null, bool askRunAsAdmin = true, bool askAdmin = false)
        {
            Logger.Info(string.Format("ShrinkWindow(): askRunAsAdmin={0}", askRunAsAdmin));
            ShellApplication.GetActivationManager().RefreshActivation();
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.Shrink, "shrink window", true, 1, askRunAsAdmin, onError, null);
                return;
            }

            SetIsShrinkTransitioning(true);
            CaptureMonitorLayout();
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                Logger.InfoCodeString("NRGIK", string.Format("{0},{1},{2},{3}", ShrinkSession() == null, highlighter == null, IsDarkModeActive(), IsGlassMode()));
                if (ShrinkSession() == null)
                    SetShrinkSession(new PictureInPicture.PipSession(this, false));
                if (!ShrinkSession().KeepsOriginalVisible())
                    SuspendEffects();

                ShrinkSession().Shrink(() =>
                {
                    SetIsShrunk(true);
                    BriroTix.Cache.Values.ShrinkFeature.AddProcess(AppKey());
                    if (!ShellApplication.HasIpcClient())
                        ActionQueue.QueueManager.RunActionInThreadQueue2(() => WindowManagement.WindowManager.RefreshWindowItems(false), "KOZ4A", false);
                    onShrunk?.Invoke();
                    ActionQueue.QueueManager.EnsureRunInUiThread(() => SetIsShrinkTransitioning(false), "EX4DX", false, DispatcherPriority.ApplicationIdle);
                }, errorMessage =>
                {
                    Logger.InfoCodeString("A65JR", string.Format("{0},{1}", restoreDarkMode, restoreGlassMode));
                    RestoreEffects();
                    ShellApplication.GetNotifier().ShowError(Tx.T("Failed to shrink window due to error") + ": " + errorMessage, null, null, null, false);
                    onError?.Invoke(errorMessage);
                    SetIsShrinkTransitioning(false);
                }, true, askAdmin);
            }, "EV174", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Without elevation the command is sent and, once sent, the session's Unshrink ends it and the
        /// window is marked unshrunk. With elevation, on the UI thread: transition flag on, Unshrink
        /// with keepSession, window list refresh unless IPC client, unshrunk, effects restored when
        /// restoreOverlay, attempts reset, flag off, and RemoveProcess unless Oy4(AppKey).
        /// </summary>
        public void UnshrinkWindow(Action onComplete = null, bool keepSession = true, bool restoreOverlay = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.Shrink, "un-shrink window", true, 0, false, null, () =>
                {
                    ShrinkSession().Unshrink(false, false, false);
                    SetIsShrunk(false);
                });
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                SetIsShrinkTransitioning(true);
                ShrinkSession().Unshrink(false, false, keepSession);
                if (!ShellApplication.HasIpcClient())
                    ActionQueue.QueueManager.RunActionInThreadQueue2(() => WindowManagement.WindowManager.RefreshWindowItems(true), "CTQG2", false);
                SetIsShrunk(false);
                if (restoreOverlay)
                    RestoreEffects();
                recoverAttempts = 0;
                SetIsShrinkTransitioning(false);
                if (!PictureInPicture.PipSession.HasShrinkBoxForApp(AppKey()))
                    BriroTix.Cache.Values.ShrinkFeature.RemoveProcess(AppKey());
                onComplete?.Invoke();
            }, "2ZWPU", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Unshrinks keeping the session and restoring effects, or shrinks with the default
        /// options.
        /// </summary>
        public void ToggleShrink()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleShrink, "toggle shrink window", true, 0, true, null, null);
                return;
            }

            if (IsShrunk())
            {
                UnshrinkWindow(null, true, true);
                return;
            }

            ShrinkWindow2(null, null, true, false);
        }

        /// <summary>
        /// Acts only for windows with a parent: IsInteractive() true on the parent's session calls DisableMouseInteract(null),
        /// otherwise EnableMouseInteract(null, null).
        /// </summary>
        public void ToggleShrinkMouseInteract()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleShrinkMouseInteract, "toggle shrink mouse-interact", true, 0, true, null, null);
                return;
            }

            if (ParentWindow() == null)
                return;

            var session = ParentWindow()?.ShrinkSession();
            if (session == null)
                return;

            if (session.IsInteractive())
            {
                session.DisableMouseInteract(null);
                return;
            }

            session.EnableMouseInteract(null, null);
        }

        /// <summary>
        /// Windows with a parent pass the toggle to the parent. A shrunk window calls EndCropEditing(true)
        /// when IsCropWindowOpen() is true and EnterShrinkMode otherwise; a window that is not shrunk opens the crop
        /// selector with a snapshot.
        /// </summary>
        public void ToggleShrinkCropEditor()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleShrinkCropEditor, "toggle shrink crop editor", true, 0, true, null, null);
                return;
            }

            if (ParentWindow() != null)
            {
                ParentWindow().ToggleShrinkCropEditor();
                return;
            }

            if (IsShrunk())
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                {
                    if (ShrinkSession().IsCropWindowOpen())
                    {
                        ShrinkSession().EndCropEditing(true);
                        return;
                    }

                    ShrinkSession().EnterShrinkMode(true, false, null, true);
                }, "CIJEG", false, DispatcherPriority.ApplicationIdle);
                return;
            }

            ActionQueue.QueueManager.EnsureRunInUiThread(() => ShowCropSelector2(false, null, true, true), "4YN6H", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Closes the frame and turns off dark and glass mode, setting the restore flags right
        /// after the requests, so they are set even when the request was only forwarded for
        /// elevation.
        /// </summary>
        private void SuspendEffects()
        {
            if (highlighter != null)
            {
                highlighter.Close();
                highlighter = null;
            }

            if (IsDarkModeActive())
            {
                DisableDarkMode(null, true);
                restoreDarkMode = true;
            }

            if (IsGlassMode())
            {
                DisableGlassMode(null, true);
                restoreGlassMode = true;
            }
        }

        /// <summary>
        /// Each mode is turned back on only if SuspendEffects turned it off, and its flag is
        /// cleared. The frame is refreshed whenever highlighting is on, and RefreshHighlighter
        /// decides whether it is shown.
        /// </summary>
        private void RestoreEffects()
        {
            if (restoreDarkMode)
            {
                EnableDarkMode(null, null, true, false);
                restoreDarkMode = false;
            }

            if (restoreGlassMode)
            {
                EnableGlassMode(null, null, false, true);
                restoreGlassMode = false;
            }

            if (BriroTix.Settings.Instance.Features.SetTop.HighLight)
                RefreshHighlighter();
        }

        /// <summary>
        /// skipRestore only sets the flag; otherwise leaving the shrunk state restores effects and
        /// resets the recovery attempts.
        /// </summary>
        public void SetShrunkState(bool shrunk, bool skipRestore = false)
        {
            SetIsShrunk(shrunk);
            if (skipRestore)
                return;

            if (!IsShrunk())
            {
                RestoreEffects();
                recoverAttempts = 0;
            }
        }

        /// <summary>
        /// Mind the argument order: resetCrashes comes before force, the opposite of
        /// EnableGlassMode. On the UI thread it resets the crash count when asked, returns if
        /// already on and not forced, turns off opacity and glass mode, makes the window fully
        /// opaque when supported and starts the renderer. Success marks dark mode, refreshes the
        /// frame and adds the handle to the manager's handle map; failure notifies and calls
        /// onFailure.
        /// </summary>
        public void EnableDarkMode(Action onSuccess = null, Action onFailure = null, bool resetCrashes = true, bool force = false)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetDark, "set window dark", true, 1, false, error => onFailure?.Invoke(), null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (resetCrashes)
                    SetRendererCrashCount(0);
                if (!force && IsDarkModeActive())
                    return;
                if (IsOpacityEnabled())
                    DisableOpacity(null, true);
                if (renderer == null)
                    renderer = new Renderer.RendererController(this);
                if (IsGlassMode())
                    DisableGlassMode(null, true);
                if (SupportsOpacity())
                    WindowNative.SetWindowOpacity(Handle(), 255);

                if (renderer.StartDarkMode(FilterImages(), AutoDisableDarkMode(), FixColors()))
                {
                    SetIsDarkModeActive(true);
                    if (highlighter != null)
                    {
                        ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                        {
                            if (highlighter != null)
                                RefreshHighlighter();
                        }, "34ENI", false, DispatcherPriority.ApplicationIdle);
                    }

                    if (!WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
                        WindowManagement.WindowManager.GetHandleMap().Add(Handle(), this);
                    onSuccess?.Invoke();
                    return;
                }

                ShellApplication.GetNotifier().ShowError(Tx.T("Failed to start the _rendererManager process"), null, null, null, false);
                onFailure?.Invoke();
            }, "R229G", true);
        }

        /// <summary>
        /// Without a renderer it returns without calling onDone. Otherwise it stops the renderer,
        /// resets the crash count, clears the flag, refreshes the frame and removes the handle from
        /// the handle map before onDone.
        /// </summary>
        public void DisableDarkMode(Action onDone = null, bool notifyUser = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetDark, "un-set window dark", notifyUser, 0, false, null, null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (renderer == null)
                    return;

                renderer?.Stop();
                SetRendererCrashCount(0);
                SetIsDarkModeActive(false);
                if (highlighter != null)
                {
                    ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                    {
                        if (highlighter != null)
                            RefreshHighlighter();
                    }, "UE7EH", false, DispatcherPriority.ApplicationIdle);
                }

                if (WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
                    WindowManagement.WindowManager.GetHandleMap().Remove(Handle());
                onDone?.Invoke();
            }, "6R53L", true);
        }

        /// <summary>
        /// Elevation is asked with askRunAsAdmin true, then dark mode is flipped from its current
        /// state.
        /// </summary>
        public void ToggleDarkMode()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleDark, "toggle set window dark", true, 0, true, null, null);
                return;
            }

            if (IsDarkModeActive())
            {
                DisableDarkMode(null, true);
                return;
            }

            EnableDarkMode(null, null, true, false);
        }

        /// <summary>
        /// The flag is set first. If dark mode is off, it is started and the flag is reverted when
        /// starting fails; if it is on, the value goes to the renderer through SetTopmost and the
        /// flag is reverted when that returns false.
        /// </summary>
        public void RequestFilterImages(bool filter)
        {
            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                SetFilterImages(filter);
                if (!IsDarkModeActive())
                {
                    EnableDarkMode(null, () => SetFilterImages(!filter), true, false);
                    return;
                }

                if (!renderer.SetTopmost(filter))
                    SetFilterImages(!filter);
            }, "KXC9P", true);
        }

        /// <summary>
        /// Same pattern as RequestFilterImages, passing the value to the renderer through
        /// SetShowInTaskbar.
        /// </summary>
        public void RequestFixColors(bool fix)
        {
            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                SetFixColors(fix);
                if (!IsDarkModeActive())
                {
                    EnableDarkMode(null, () => SetFixColors(!fix), true, false);
                    return;
                }

                if (!renderer.SetShowInTaskbar(fix))
                    SetFixColors(!fix);
            }, "3NUEW", true);
        }

        /// <summary>
        /// Returns true on every path, including the elevation path where the outcome is not known.
        /// Both topmost flags follow onTop; the native state is set unless the window is maximized
        /// with disable-when-maximized on and onTop is true. The parent's session gets SetTopmost(onTop),
        /// and with highlighting on the frame is refreshed or closed on the UI thread.
        /// </summary>
        public bool SetOnTop(bool onTop, bool notifyUser = true, bool askRunAsAdmin = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetTop, "set window on top", notifyUser, onTop ? 1 : 0, askRunAsAdmin, null, null);
                return true;
            }

            SetIsSetTop(onTop);
            SetIsTopmostEnabled(onTop);
            if (!IsDisabledWhenMaximized() || !IsMaximized() || !onTop)
                WindowNative.SetWindowAlwaysOnTop(Handle(), onTop, 0);

            if (ParentWindow()?.ShrinkSession() != null)
                ParentWindow().ShrinkSession().SetTopmost(onTop);

            if (!BriroTix.Settings.Instance.Features.SetTop.HighLight)
                return true;

            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (onTop)
                {
                    if (BriroTix.Settings.Instance.Features.SetTop.HighLight)
                        RefreshHighlighter();
                }
                else
                {
                    highlighter?.Close();
                    highlighter = null;
                }
            }, "Y43XB", false, DispatcherPriority.ApplicationIdle);
            return true;
        }

        /// <summary>
        /// Flips on the IsSetTop flag and shows a toast when ShowToggledHotKeyNotification is on.
        /// </summary>
        public void ToggleOnTop()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleTop, "toggle window on top", true, 0, true, null, null);
                return;
            }

            if (IsSetTop())
            {
                SetOnTop(false, true, true);
                if (BriroTix.Settings.Instance.Features.SetTop.ShowToggledHotKeyNotification)
                    ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Unset on top window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
            }
            else
            {
                SetOnTop(true, true, true);
                if (BriroTix.Settings.Instance.Features.SetTop.ShowToggledHotKeyNotification)
                    ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Set on top window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
            }
        }

        /// <summary>
        /// Places the frame just after this window in z-order, or after the window returned by
        /// GetWindow(handle, 3u) while dark mode is on.
        /// </summary>
        private void PlaceHighlighter()
        {
            WindowNative.PlaceAfter(highlighter.GetWindowHandle(), IsDarkModeActive() ? NativeMethods.GetWindow(Handle(), 3u) : Handle());
        }

        /// <summary>
        /// Refreshes the frame only while both topmost flags are set.
        /// </summary>
        public void RefreshTopmostOverlay()
        {
            if (IsSetTop() && IsTopmostEnabled())
                RefreshHighlighter();
        }

        public void CloseOverlay()
        {
            if (highlighter != null)
            {
                highlighter.Close();
                highlighter = null;
            }
        }

        /// <summary>
        /// Activation is required only to turn the option on. If topmost is enabled, the native
        /// topmost state is then set to "not (disabled and maximized)", and left alone when it
        /// already matches.
        /// </summary>
        public void SetDisabledWhenMaximized(bool disable)
        {
            if (disable)
            {
                ShellApplication.GetActivationManager().RefreshActivation();
                if (!ShellApplication.GetActivationManager().IsTopmost())
                {
                    ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                    return;
                }
            }

            SetIsDisabledWhenMaximized(disable);
            if (!IsTopmostEnabled())
                return;

            var shouldBeTopmost = !IsDisabledWhenMaximized() || !IsMaximized();
            var isTopmost = WindowNative.IsBriroTixMost(Handle());
            if (shouldBeTopmost == isTopmost)
                return;

            WindowNative.SetWindowAlwaysOnTop(Handle(), shouldBeTopmost, 0);
        }

        /// <summary>
        /// Reapplies the frame's theme colors when a frame exists.
        /// </summary>
        public void RefreshOverlayFlags()
        {
            highlighter?.ApplyThemeColors();
        }

        /// <summary>
        /// Rounded corners are used only when the window is not maximized, can be captured, has no
        /// position mismatch and is not in dark mode; otherwise existing rounded corners are
        /// removed.
        /// </summary>
        private void UpdateHighlighterCorners()
        {
            if ((WindowStyle & 0x1000000u) == 0u && CanCaptureWindow() && !IsPositionMismatched() && !IsDarkModeActive())
            {
                if (!highlighter.GetIsRounded())
                    highlighter.ApplyRoundedCorners();
            }
            else if (highlighter.GetIsRounded())
            {
                highlighter.RemoveRoundedCorners();
            }
        }

        /// <summary>
        /// Runs on the UI thread at Render priority. The frame is kept only for a visible, topmost
        /// window without a parent, not in shrunk playback, not minimized and with IsWindowVisible(handle)
        /// true; otherwise it is closed. A new frame gets its opacity and, with the event hook
        /// active, a position check and corner update before being shown at idle priority.
        /// </summary>
        private void RefreshHighlighter()
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (IsVisible() && IsSetTop() && IsTopmostEnabled() && ParentWindow() == null
                    && (!IsShrunk() || ShrinkSession()?.IsOriginalHidden() == false)
                    && !IsMinimized() && NativeMethods.IsWindowVisible(Handle()))
                {
                    if (highlighter == null)
                    {
                        highlighter = new HighlighterBoxes.HighlighterBoxWindow();
                        UpdateHighlighterOpacity();
                        if (WindowManagement.WindowManager.IsEventHookActive())
                        {
                            CheckPosition(null, true);
                            UpdateHighlighterCorners();
                            highlighter.Dispatcher.InvokeAsync(new Action(highlighter.Show), DispatcherPriority.ApplicationIdle);
                        }
                        else
                        {
                            highlighter.Show();
                        }
                    }
                    else if (WindowManagement.WindowManager.IsEventHookActive())
                    {
                        UpdateHighlighterCorners();
                    }

                    CaptureMonitorLayout();
                    var left = RelativeLeft();
                    var top = RelativeTop();
                    var right = RelativeLeft() + RelativeWidth();
                    var bottom = RelativeTop() + RelativeHeight();
                    // A maximized window that does not fill the monitor has its frame clamped to
                    // the WorkArea rect, since its bounds reach past the visible area.
                    if (IsMaximized() && !IsFullMonitor())
                    {
                        if (left < MonitorItem().Info.WorkArea.Left)
                            left = MonitorItem().Info.WorkArea.Left;
                        if (right > MonitorItem().Info.WorkArea.Right)
                            right = MonitorItem().Info.WorkArea.Right;
                        if (top < MonitorItem().Info.WorkArea.Top)
                            top = MonitorItem().Info.WorkArea.Top;
                        if (bottom > MonitorItem().Info.WorkArea.Bottom)
                            bottom = MonitorItem().Info.WorkArea.Bottom;
                    }

                    // The +1 makes right and bottom inclusive: left 0 and right 1919 give a 1920
                    // pixel width before conversion to DIPs.
                    highlighter.Left = Wpf.Helpers.WpfHelpers.ToDipX(left);
                    highlighter.Top = Wpf.Helpers.WpfHelpers.ToDipY(top);
                    highlighter.Width = Wpf.Helpers.WpfHelpers.ToDipX(right - left + 1);
                    highlighter.Height = Wpf.Helpers.WpfHelpers.ToDipY(bottom - top + 1);
                    PlaceHighlighter();
                    return;
                }

                if (highlighter != null)
                {
                    highlighter?.Close();
                    highlighter = null;
                }
            }, "E2FN7", false, DispatcherPriority.Render);
        }

        /// <summary>
        /// The frame follows the window's opacity while it is on and not forced: level 128 gives
        /// 128 / 255 ≈ 0.502, and otherwise it is fully opaque.
        /// </summary>
        private void UpdateHighlighterOpacity()
        {
            if (highlighter == null)
                return;

            highlighter.Opacity = IsOpacityEnabled() && !opacityForced ? OpacityLevel() / 255d : 1d;
        }

        /// <summary>
        /// Enabling with pin shows the tips window when ShowAnchorsTips is on. The rest runs on the
        /// thread queue: enabling registers the handle and turns anchoring on; pinning while the
        /// manager is suspended un-anchors and unregisters every other window and resumes the
        /// manager. Disabling unpins, unregisters and puts the taskbar entry back.
        /// </summary>
        public void SetAnchorEnabled(bool enable, bool pin = false)
        {
            if (enable && pin && BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips)
                ActionQueue.QueueManager.EnsureRunInUiThread(TipsWindows.TipsWindow.OpenTips, "XTRZ2", false, DispatcherPriority.ApplicationIdle);

            ActionQueue.QueueManager.RunActionInThreadQueue2(() =>
            {
                SetIsAnchored(enable);
                if (enable)
                {
                    WindowManagement.WindowManager.RegisterAnchorHandle(this);
                    WindowManagement.WindowManager.SetAnchorEnabled(true);
                    if (pin)
                    {
                        SetIsAnchorPinned(true);
                        if (WindowManagement.WindowManager.IsSuspended())
                        {
                            foreach (var window in WindowManagement.WindowManager.Windows.GetList())
                            {
                                if (window != this)
                                {
                                    window.SetIsAnchored(false);
                                    WindowManagement.WindowManager.UnregisterAnchorHandle(window);
                                }
                            }

                            WindowManagement.WindowManager.SetSuspended(false);
                        }
                    }
                }
                else
                {
                    SetIsAnchorPinned(false);
                    WindowManagement.WindowManager.UnregisterAnchorHandle(this);
                    UpdateTaskbarVisibility(false);
                }
            }, "6SIBP", false);
        }

        /// <summary>
        /// Both directions pass pin true and show a toast.
        /// </summary>
        public void ToggleAnchor()
        {
            if (IsAnchored())
            {
                SetAnchorEnabled(false, true);
                ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Anchor point disabled for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
                return;
            }

            SetAnchorEnabled(true, true);
            ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Anchor point enabled for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
        }

        /// <summary>
        /// A level of 255 would mean fully opaque, so the global default level is used instead; the
        /// work is done by RequestOpacityLevel, and failure shows a hint to run elevated.
        /// </summary>
        public void EnableOpacity(Action onSuccess = null, Action onFailure = null)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetOpacity, "enable window opacity", true, 1, false, error => onFailure?.Invoke(), null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                var level = OpacityLevel();
                if (level == 255)
                    level = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel;

                RequestOpacityLevel(level, onSuccess, () =>
                {
                    ShellApplication.GetNotifier().ShowError(Tx.T("Failed to enable opacity for the window_ Please try to run BriroTix as admin and try again"), null, null, null, false);
                    onFailure?.Invoke();
                });
            }, "HOHPA", true);
        }

        /// <summary>
        /// Ignored while opacity is off. Forcing sets the window fully opaque and unforcing
        /// restores OpacityLevel; repeated calls with the same value do nothing, and the frame
        /// opacity is updated on its dispatcher.
        /// </summary>
        public void SetOpacityForced(bool forced)
        {
            if (!IsOpacityEnabled())
                return;

            if (forced)
            {
                if (opacityForced)
                    return;
                WindowNative.SetWindowOpacity(Handle(), 255);
                opacityForced = true;
            }
            else
            {
                if (!opacityForced)
                    return;
                WindowNative.SetWindowOpacity(Handle(), OpacityLevel());
                opacityForced = false;
            }

            highlighter?.Dispatcher.InvokeAsync(new Action(UpdateHighlighterOpacity));
        }

        /// <summary>
        /// Sets the native level to 255 and only then clears the flag; when the native call fails,
        /// the flag stays on and the user is told only if notifyUser is true.
        /// </summary>
        public void DisableOpacity(Action onSuccess = null, bool notifyUser = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetOpacity, "disable window opacity", notifyUser, 0, false, null, null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (!WindowNative.SetWindowOpacity(Handle(), 255))
                {
                    if (notifyUser)
                        ShellApplication.GetNotifier().ShowError(Tx.T("Failed to disable opacity for the window"), null, null, null, false);
                    return;
                }

                SetIsOpacityEnabled(false);
                highlighter?.Dispatcher.InvokeAsync(new Action(UpdateHighlighterOpacity));
                onSuccess?.Invoke();
            }, "6KPTG", true);
        }

        /// <summary>
        /// Elevation is asked with askRunAsAdmin true, then opacity is flipped from its current
        /// state.
        /// </summary>
        public void ToggleOpacity()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleOpacity, "toggle window opacity", true, 0, true, null, null);
                return;
            }

            if (IsOpacityEnabled())
            {
                DisableOpacity(null, true);
                return;
            }

            EnableOpacity(null, null);
        }

        /// <summary>
        /// When opacity is off, the change starts from 255. The result is clamped to 7..255: off
        /// with delta -20 gives 235, and level 10 with delta -10 gives 7. A result of 255 turns
        /// opacity off in RequestOpacityLevel.
        /// </summary>
        public void AdjustOpacity(int delta)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ChangeOpacityLevel, string.Format("change opacity level by {0} units", delta), true, delta, false, null, null);
                return;
            }

            if (!IsOpacityEnabled())
                SetOpacityLevel(255);

            var level = OpacityLevel() + delta;
            if (level > 255)
                level = 255;
            else if (level < 7)
                level = 7;

            RequestOpacityLevel((byte)level, null, () =>
            {
                ShellApplication.GetNotifier().ShowError(Tx.T("Failed to adjust opacity_ the window may not support this feature"), null, null, null, true);
            });
        }

        /// <summary>
        /// Refuses classes that do not support opacity and calls onFailure. It marks opacity as
        /// requested, then on a queued worker turns off glass and dark mode, writes the level,
        /// stores it, sets enabled to level &lt; 255, and saves the level in the shared
        /// OpacityState only when enabled.
        /// </summary>
        public void RequestOpacityLevel(byte level, Action onSuccess = null, Action onFailure = null)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetOpacityLevel, "set opacity level", true, level, false, null, null);
                return;
            }

            if (!SupportsOpacity())
            {
                Logger.ErrorAndNotify("Opacity for window with class " + WindowClass() + " is not supported", false);
                onFailure?.Invoke();
                return;
            }

            opacityRequested = true;
            ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(() =>
            {
                if (IsGlassMode())
                    DisableGlassMode(null, true);
                if (IsDarkModeActive())
                    DisableDarkMode(null, true);

                if (!WindowNative.SetWindowOpacity(Handle(), level))
                {
                    onFailure?.Invoke();
                    return;
                }

                SetOpacityLevel(level);
                SetIsOpacityEnabled(level < 255);
                if (IsOpacityEnabled())
                    opacityState.SetLevel(OpacityLevel());

                highlighter?.Dispatcher.InvokeAsync(new Action(UpdateHighlighterOpacity));
                onSuccess?.Invoke();
            }, "ENBLA", true, null);
        }

        /// <summary>
        /// When enabling, it tries EnableOpacity if opacity is off and stops with an error if
        /// opacity is still off afterwards; disabling only clears the mouse-above option.
        /// </summary>
        public void SetMouseAwayOpacity(bool enable)
        {
            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (enable)
                {
                    if (!IsOpacityEnabled())
                        EnableOpacity(null, null);

                    if (!IsOpacityEnabled())
                    {
                        Logger.ErrorAndNotify("Can't continue with SetOpacityWhenMouseAway because opacity failed to enabled", false);
                        return;
                    }
                }

                SetDisableOpacityWhenMouseAbove(enable);
            }, "QQV0C", true);
        }

        /// <summary>
        /// The current extended style is saved only when nothing is saved yet, so repeated calls
        /// keep the first value. A zero read is treated as failure. The saved style with the 0x20
        /// bit added is then written, and a zero return is treated as failure.
        /// </summary>
        private bool EnableClickThrough()
        {
            Logger.Info("Enabling click through mode");
            if (savedExtendedStyle == 0u)
            {
                savedExtendedStyle = WindowNative.GetWindowExStyle(Handle());
                if (savedExtendedStyle == 0u)
                {
                    ShellApplication.GetNotifier().ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.GetWindowExStyle(Hwnd) failed", null, null, null, false);
                    return false;
                }
            }

            //WS_EX_TRANSPARENT
            if (WindowNative.SetWindowExStyle(Handle(), savedExtendedStyle | 0x20u) == 0)
            {
                ShellApplication.GetNotifier().ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed", null, null, null, false);
                return false;
            }

            SetIsClickThroughEnabled(true);
            return true;
        }

        /// <summary>
        /// Writes the saved style back, or the current style without 0x20 when none is saved, and
        /// clears the saved value; on failure the flag stays set and the saved style is kept.
        /// </summary>
        private bool DisableClickThrough()
        {
            Logger.Info("Disabling click through mode");
            var restoreStyle = savedExtendedStyle != 0u ? savedExtendedStyle : WindowNative.GetWindowExStyle(Handle()) & ~0x20u;
            if (WindowNative.SetWindowExStyle(Handle(), restoreStyle) == 0)
            {
                ShellApplication.GetNotifier().ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed", null, null, null, false);
                return false;
            }

            savedExtendedStyle = 0u;
            SetIsClickThroughEnabled(false);
            return true;
        }

        /// <summary>
        /// Enabling, on the UI thread, ensures opacity, sets the window on top and adds
        /// click-through; if click-through fails, opacity and topmost are turned off again before
        /// onFailure. Disabling only restores the extended style and leaves opacity and topmost as
        /// they are.
        /// </summary>
        public void SetClickThroughOpacity(bool enable, Action onSuccess = null, Action onFailure = null)
        {
            Logger.Info("Setting click through for opacity effect");
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetClickThrough, "enable opacity with click through", true, enable ? 1 : 0, false, error => onFailure?.Invoke(), null);
                return;
            }

            if (enable)
            {
                ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
                {
                    if (!IsOpacityEnabled())
                    {
                        EnableOpacity(null, null);
                        if (!IsOpacityEnabled())
                        {
                            onFailure?.Invoke();
                            return;
                        }
                    }

                    if (!SetOnTop(true, true, true))
                    {
                        onFailure?.Invoke();
                        return;
                    }

                    if (!EnableClickThrough())
                    {
                        DisableOpacity(null, true);
                        SetOnTop(false, true, true);
                        onFailure?.Invoke();
                        return;
                    }

                    onSuccess?.Invoke();
                }, "IRDEN", true);
                return;
            }

            if (!DisableClickThrough())
            {
                onFailure?.Invoke();
                return;
            }

            onSuccess?.Invoke();
        }

        /// <summary>
        /// The hotkey toast, when enabled, is passed as the success callback, so it appears only
        /// when the change succeeded.
        /// </summary>
        public void ToggleClickThrough()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleClickThrough, "toggle opacity click-through", true, 0, true, null, null);
                return;
            }

            Action onToggled = null;
            if (IsClickThroughEnabled())
            {
                if (BriroTix.Settings.Instance.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification)
                    onToggled = () => ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Click Through mode disabled for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
                SetClickThroughOpacity(false, onToggled, null);
                return;
            }

            if (BriroTix.Settings.Instance.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification)
                onToggled = () => ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Click Through mode enabled for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
            SetClickThroughOpacity(true, onToggled, null);
        }

        /// <summary>
        /// Mind the argument order: force comes before resetCrashes, the opposite of
        /// EnableDarkMode. The activation check runs first. If glass mode is already on and not
        /// forced, onSuccess is called at once. Dark mode, opacity and shrink (without keeping the
        /// session) are turned off before the renderer starts with the glass levels. Failure
        /// notifies, puts the opacity level back if the renderer changed it, and calls onFailure.
        /// </summary>
        public void EnableGlassMode(Action onSuccess = null, Action onFailure = null, bool force = false, bool resetCrashes = true)
        {
            ShellApplication.GetActivationManager().RefreshActivation();
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetGlassMode, "enable glass mode", true, 1, false, error => onFailure?.Invoke(), null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (resetCrashes)
                    SetRendererCrashCount(0);

                if (!force && IsGlassMode())
                {
                    onSuccess?.Invoke();
                    return;
                }

                if (IsDarkModeActive())
                    DisableDarkMode(null, true);
                if (IsOpacityEnabled())
                    DisableOpacity(null, true);
                if (IsShrunk() && ShrinkSession() != null)
                    UnshrinkWindow(null, false, true);
                if (renderer == null)
                    renderer = new Renderer.RendererController(this);

                if (renderer.StartGlassMode(GlassModeFilterImages, BackgroundLevel(), ImagesLevel(), TextsLevel(), BlurLevel()))
                {
                    SetIsGlassMode(true);
                    if (!WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
                        WindowManagement.WindowManager.GetHandleMap().Add(Handle(), this);
                    onSuccess?.Invoke();
                    return;
                }

                ShellApplication.GetNotifier().ShowError(Tx.T("Failed to enable glass mode") + " Error: Failed to start the _rendererManager process", null, null, null, false);
                if (WindowNative.GetWindowOpacity(Handle()) != OpacityLevel())
                {
                    Logger.WarnMessage("Opacity level was changed by the _rendererManager process. Restoring now");
                    WindowNative.SetWindowOpacity(Handle(), OpacityLevel());
                }

                onFailure?.Invoke();
            }, "4LTIM", true);
        }

        /// <summary>
        /// Returns without calling onDone when glass mode is off or there is no renderer. It stops
        /// the renderer and resets the crash count; unless disposing, a native opacity that differs
        /// from OpacityLevel is reset through DisableOpacity, then the flag is cleared, onDone runs
        /// and the handle leaves the handle map.
        /// </summary>
        public void DisableGlassMode(Action onDone = null, bool notifyUser = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.SetGlassMode, "disable glass mode", true, 0, false, null, null);
                return;
            }

            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (!IsGlassMode())
                    return;
                if (renderer == null)
                    return;

                renderer.Stop();
                SetRendererCrashCount(0);
                if (!isDisposing && WindowNative.GetWindowOpacity(Handle()) != OpacityLevel())
                    DisableOpacity(null, notifyUser);

                SetIsGlassMode(false);
                onDone?.Invoke();
                if (WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
                    WindowManagement.WindowManager.GetHandleMap().Remove(Handle());
            }, "5RDR4", true);
        }

        /// <summary>
        /// Elevation is asked with askRunAsAdmin true, then glass mode is flipped from its current
        /// state.
        /// </summary>
        public void ToggleGlassMode()
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.ToggleGlassMode, "toggle glass mode", true, 0, true, null, null);
                return;
            }

            if (IsGlassMode())
            {
                DisableGlassMode(null, true);
                return;
            }

            EnableGlassMode(null, null, false, true);
        }

        /// <summary>
        /// A running renderer is stopped first because the option is passed only at start; glass
        /// mode is then started with the new value, which is reverted if starting fails.
        /// </summary>
        public void SetGlassFilterImages(bool filter)
        {
            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (IsGlassRendererAlive())
                    DisableGlassMode(null, true);

                GlassModeFilterImages = filter;
                EnableGlassMode(null, () => GlassModeFilterImages = !filter, false, true);
            }, "C3Q8Z", true);
        }

        /// <summary>
        /// True only while glass mode is on and its renderer process is alive.
        /// </summary>
        private bool IsGlassRendererAlive()
        {
            return IsGlassMode() && renderer != null && renderer.IsProcessAlive();
        }

        /// <summary>
        /// Closes the toolbar popup when it is shown (GUD()) for this window (RUj()) before showing
        /// the error toast.
        /// </summary>
        private void ShowOperationError(string error)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().ToolbarShown && (IntPtr)BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().Handle == Handle())
                    BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().HideToolbar();

                ShellApplication.GetNotifier().ShowError(Tx.T("Operation failed_ Error") + " " + error, null, null, null, false);
            }, "WG8UI", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Without a live glass renderer, the level is stored and glass mode is started, which
        /// reads it. With one, the level goes to the renderer through SetTheme and is stored only
        /// when that returns true.
        /// </summary>
        public void RequestBlurLevel(int level)
        {
            ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
            {
                if (!IsGlassRendererAlive())
                {
                    SetBlurLevel(level);
                    EnableGlassMode(null, null, false, true);
                    return;
                }

                if (renderer.SetTheme(level))
                {
                    SetBlurLevel(level);
                    return;
                }

                ShowOperationError(Tx.T("Failed to set blur level"));
            }, "GMMPF", true);
        }

        /// <summary>
        /// Same pattern on a temporary thread, applying the value through SetOpacity.
        /// </summary>
        public void RequestBackgroundLevel(double level)
        {
            ActionQueue.QueueManager.StartTemporaryThread(() =>
            {
                if (!IsGlassRendererAlive())
                {
                    SetBackgroundLevel(level);
                    EnableGlassMode(null, null, false, true);
                    return;
                }

                if (renderer.SetOpacity(level))
                {
                    SetBackgroundLevel(level);
                    return;
                }

                ShowOperationError(Tx.T("Failed to set opacity level"));
            }, "MOFRQ");
        }

        /// <summary>
        /// Same pattern on a temporary thread, applying the value through SetBrightness.
        /// </summary>
        public void RequestImagesLevel(double level)
        {
            ActionQueue.QueueManager.StartTemporaryThread(() =>
            {
                if (!IsGlassRendererAlive())
                {
                    SetImagesLevel(level);
                    EnableGlassMode(null, null, false, true);
                    return;
                }

                if (renderer.SetBrightness(level))
                {
                    SetImagesLevel(level);
                    return;
                }

                ShowOperationError(Tx.T("Failed to configure opacity level for images"));
            }, "9J9D7");
        }

        /// <summary>
        /// Same pattern on a temporary thread, applying the value through SetBlur.
        /// </summary>
        public void RequestTextsLevel(double level)
        {
            ActionQueue.QueueManager.StartTemporaryThread(() =>
            {
                if (!IsGlassRendererAlive())
                {
                    SetTextsLevel(level);
                    EnableGlassMode(null, null, false, true);
                    return;
                }

                if (renderer.SetBlur(level))
                {
                    SetTextsLevel(level);
                    return;
                }

                ShowOperationError(Tx.T("Failed to configure opacity level for texts"));
            }, "950N4");
        }

        /// <summary>
        /// With a live renderer, it resumes when the window is uncovered or is the GetForegroundWindow() window,
        /// and suspends when the window is eligible and not minimized. With a dead renderer, the
        /// handle is removed from the handle map on the UI thread, checking again there.
        /// </summary>
        private void UpdateRendererForCoverage()
        {
            if (renderer == null)
                return;

            if (renderer.IsProcessAlive())
            {
                Logger.Info(string.Format("Covered property of window \"{0}\" was changed to {1}", QuotedTitleAndKey(), IsCovered()));
                if (!IsCovered() || (IntPtr)Handle() == NativeMethods.GetForegroundWindow())
                {
                    ResumeRenderer();
                    return;
                }

                if (WindowManagement.WindowManager.IsWindowEligible(this) && !WindowNative.HasMinimizeStyle(Handle()))
                    SuspendRenderer();
            }
            else if (WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
            {
                ActionQueue.QueueManager.RunInUiThreadIfAvailable(() =>
                {
                    if (WindowManagement.WindowManager.GetHandleMap().ContainsKey(Handle()))
                        WindowManagement.WindowManager.GetHandleMap().Remove(Handle());
                }, "Y9VTL", true);
            }
        }

        /// <summary>
        /// Ignored for windows with a parent. A shrunk window is closed through its session's
        /// CloseWindow(); any other window gets message 16, then the manager refreshes.
        /// </summary>
        public void CloseWindow(bool askRunAsAdmin = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.CloseWindow, "close window", true, 0, askRunAsAdmin, null, null);
                return;
            }

            if (ParentWindow() != null)
                return;

            if (IsShrunk())
                ShrinkSession()?.CloseWindow();
            else
                NativeMethods.PostMessage(Handle(), 16, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE

            WindowManagement.WindowManager.RefreshIfActive();
        }

        /// <summary>
        /// Ignored for windows with a parent. A shrunk window goes through its session's Unshrink(true,
        /// true, true); any other window gets ShowWindow with 6, then the manager refreshes.
        /// </summary>
        public void MinimizeWindow(bool askRunAsAdmin = true)
        {
            if (!HasElevatedAccess())
            {
                RequestElevation(IpcMessages.CommandType.MinimizeWindow, "minimize window", true, 0, askRunAsAdmin, null, null);
                return;
            }

            if (ParentWindow() != null)
                return;

            if (IsShrunk() && ShrinkSession() != null)
                ShrinkSession()?.Unshrink(true, true, true);
            else
                NativeMethods.ShowWindow(Handle(), 6);

            WindowManagement.WindowManager.RefreshIfActive();
        }

        /// <summary>
        /// For windows with a parent, calls SetForegroundWindow on the handle that the toolbar popup's RUj()
        /// returns.
        /// </summary>
        public void ActivateParentWindow()
        {
            if (ParentWindow() != null)
                NativeMethods.SetForegroundWindow(BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup().Handle);
        }

        /// <summary>
        /// Requires activation. Settings edits are bracketed by xnj() before and ino() after.
        /// Shrink options come from the parent's session, so they are saved only for windows with a
        /// parent. A new entry is added to the store, an existing one is saved. Afterwards either a
        /// toast is shown or a ToolbarEventArgs snapshot of this window's state is sent through the
        /// toolbar helper.
        /// </summary>
        public void SaveWindowConfig()
        {
            ShellApplication.GetActivationManager().RefreshActivation();
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            BriroTix.Settings.DisableSaving();
            Settings().FeaturesSettings.SetTop.Enable = IsSetTop();
            Settings().FeaturesSettings.SetTop.DisableWhenMaximized = IsDisabledWhenMaximized();
            // Anchoring is saved as on only when it is both enabled and pinned.
            Settings().FeaturesSettings.Anchor.Enable = IsAnchored() && IsAnchorPinned();
            Settings().FeaturesSettings.DarkMode.Enable = IsDarkModeActive();
            Settings().FeaturesSettings.DarkMode.AutoDisable = AutoDisableDarkMode();
            Settings().FeaturesSettings.DarkMode.FilterImagesV2 = FilterImages();
            Settings().FeaturesSettings.DarkMode.FixColors = FixColors();
            Settings().FeaturesSettings.GlassMode.Enable = IsGlassMode();
            Settings().FeaturesSettings.GlassMode.BackgroundLevel = BackgroundLevel();
            Settings().FeaturesSettings.GlassMode.BlurLevel = BlurLevel();
            Settings().FeaturesSettings.GlassMode.ImagesLevel = ImagesLevel();
            Settings().FeaturesSettings.GlassMode.TextsLevel = TextsLevel();
            Settings().FeaturesSettings.GlassMode.FilterImages = GlassModeFilterImages;

            if (ParentWindow()?.ShrinkSession() != null)
            {
                var session = ParentWindow().ShrinkSession();
                Settings().FeaturesSettings.ShrinkMode.KeepResizeRatio = session.IsAspectRatioLocked();
                Settings().FeaturesSettings.ShrinkMode.EnableLivePreview = session.IsLivePreview();
                Settings().FeaturesSettings.ShrinkMode.EnableMouseInteract = session.IsInteractive();
                Settings().FeaturesSettings.ShrinkMode.EnableSmartDrag = session.IsDragOnNonTextEnabled();
                Settings().FeaturesSettings.ShrinkMode.EnableInteractReadMode = session.IsInteractReadMode();
                // UpdatePipGeometry() is called before the PiP geometry values are read.
                session.UpdatePipGeometry();
                Settings().FeaturesSettings.ShrinkMode.PipTop = session.GetPipTop();
                Settings().FeaturesSettings.ShrinkMode.PipLeft = session.GetPipLeft();
                Settings().FeaturesSettings.ShrinkMode.PipWidth = session.GetPipWidth();
                Settings().FeaturesSettings.ShrinkMode.PipHeight = session.GetPipHeight();
                Settings().FeaturesSettings.ShrinkMode.IsCropEnabled = session.IsCropped();
                // Crop edges are written only when cropping is on, so earlier saved edges stay
                // otherwise.
                if (session.IsCropped())
                {
                    Settings().FeaturesSettings.ShrinkMode.CropLeft = session.GetCropLeft();
                    Settings().FeaturesSettings.ShrinkMode.CropTop = session.GetCropTop();
                    Settings().FeaturesSettings.ShrinkMode.CropRight = session.GetCropRight();
                    Settings().FeaturesSettings.ShrinkMode.CropBottom = session.GetCropBottom();
                }
            }

            Settings().FeaturesSettings.Opacity.Enable = IsOpacityEnabled();
            Settings().FeaturesSettings.Opacity.OpacityLevel = OpacityLevel();
            Settings().FeaturesSettings.Opacity.EnableClickThrough = IsClickThroughEnabled();
            Settings().FeaturesSettings.Opacity.DisableWhenMouseAbove = DisableOpacityWhenMouseAbove();
            BriroTix.Settings.EnableSaving();

            if (BriroTix.Settings.Instance.GetWindowSettings(AppKey()) == null)
                BriroTix.Settings.Instance.AddWindowSettings(Settings());
            else
                BriroTix.Settings.Save();

            SetHasSavedSettings(true);
            if (WindowManagement.WindowManager.GetToolbarHelper() == null)
            {
                ShellApplication.GetNotifier().ShowSuccess(string.Format(Tx.T("Configuration saved for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
                return;
            }

            var args = new BriroTix.ToolBar.ToolbarEventArgs
            {
                WindowHandle = Handle(),
                SetTopEnable = IsSetTop(),
                DarkModeEnable = IsDarkModeActive(),
                DarkModeAutoDisable = AutoDisableDarkMode(),
                DarkModeFilterImagesV2 = FilterImages(),
                DarkModeFixColors = FixColors(),
                GlassModeEnable = IsGlassMode(),
                GlassModeBackgroundLevel = BackgroundLevel(),
                GlassModeBlurLevel = BlurLevel(),
                GlassModeImagesLevel = ImagesLevel(),
                GlassModeTextsLevel = TextsLevel(),
                GlassModeFilterImages = GlassModeFilterImages,
                OpacityEnable = IsOpacityEnabled(),
                OpacityLevel = OpacityLevel(),
                OpacityEnableClickThrough = IsClickThroughEnabled(),
                OpacityDisableWhenMouseAbove = DisableOpacityWhenMouseAbove()
            };
            // The shrink flags in the toolbar message come from this window's own session, not the
            // parent's.
            if (ShrinkSession() != null)
            {
                args.ShrinkModeKeepResizeRatio = ShrinkSession().IsAspectRatioLocked();
                args.ShrinkModeEnableLivePreview = ShrinkSession().IsLivePreview();
            }

            WindowManagement.WindowManager.GetToolbarHelper().SendCommand(args, false);
        }

        /// <summary>
        /// Does nothing without a saved entry. It removes the entry, clears the saved flag and
        /// reloads features so global values apply again; effects that are already running stay on.
        /// Then it shows a toast or sends a ToolbarEventArgs with DeleteConfig set through the toolbar
        /// helper.
        /// </summary>
        public void DeleteWindowConfig()
        {
            if (!HasSavedSettings())
                return;

            BriroTix.Settings.Instance.RemoveWindowSettings(AppKey());
            SetHasSavedSettings(false);
            LoadFeatureSettings();
            if (WindowManagement.WindowManager.GetToolbarHelper() == null)
            {
                ShellApplication.GetNotifier().ShowInformation(string.Format(Tx.T("Configuration deleted for window X"), QuotedTitleAndKey()), "BriroTix", null, null, null);
                return;
            }

            WindowManagement.WindowManager.GetToolbarHelper().SendCommand(new BriroTix.ToolBar.ToolbarEventArgs { WindowHandle = Handle(), DeleteConfig = true }, false);
        }

        /// <summary>
        /// Opacity level shared per AppKey through the manager's map; it starts at the global
        /// default level when created and is updated by RequestOpacityLevel only while opacity is
        /// on.
        /// </summary>
        public class OpacityState
        {
            public byte Level() => level;

            public void SetLevel(byte value)
            {
                level = value;
            }

            private byte level = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel;
        }
    }
}
