/*
 * Lays a semi-transparent overlay over a target window, or over the shrink box that shows it, and
 * lets the user mark a rectangle by drawing, thumb resizing, dragging, arrow-key nudging or
 * right-clicking a highlighted mapped element. The selection is kept in cropLeft, cropTop,
 * cropWidth and cropHeight as DIPs relative to the overlay. Every change ends in
 * UpdateCropSelector, which moves the framed popup, rebuilds the window region and repositions the
 * toolbar. GetRealCrop turns the selection into raw target pixels, and ApplyCrop writes them into
 * the PipSession, shrinking the window first when the overlay sits over the real window. Closing
 * releases subscriptions, regions and handle mappings and restores the crop origin unless an apply
 * cleared restoreOnClose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ModernWpf.Controls;

using BriroTix;
using Logging;
using Interop2;
using NativePoint = Interop2.NativeMethods.NativePoint;
using AppCore;
using PictureInPicture;
using WindowManagement;
using ElementMapping;
using ElementRegions;
using WpfExtensions;
using Wpf.Helpers;
using Platform;
using ActionQueue;
using UnclassifiedSharedLibrary.Win32;

namespace BriroTix.Features.ShrinkBox
{
    /// <summary>
    /// Interaction logic for ShrinkCropBox.xaml
    /// </summary>
    public partial class ShrinkCropBox : Window
    {
        #region Logger
        private static readonly AppLogger Log = new AppLogger("VKHFI");

        // Extended window style constants
        private const uint WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// Initialize removes this bit while adding WS_EX_TOOLWINDOW, so the overlay is treated as
        /// a tool window with no taskbar entry of its own.
        /// </summary>
        private const uint WS_EX_APPWINDOW = 0x00040000;
        #endregion

        #region Restore
        /// <summary>
        /// Starts true. OnFinishApplied and the non-shrunk preview path set it false before
        /// closing, so Window_Closing then leaves the newly applied crop in place instead of
        /// restoring cropOrigin.
        /// </summary>
        public bool IsRestoreOnClose() => restoreOnClose;
        public void SetRestoreOnClose(bool value) => restoreOnClose = value;
        #endregion

        #region State
        /// <summary>
        /// Set once in Initialize from EnsureHandle, before the window is shown, so styles, parent
        /// mapping and regions can use the native handle from the start.
        /// </summary>
        private IntPtr windowHandle;
        private bool isShuttingDown;
        private bool restoreOnClose = true;
        /// <summary>
        /// Set when the left button goes down inside the crop frame and cleared on release;
        /// Window_MouseMove and DragTimer_Tick only move the selection while it is set.
        /// </summary>
        private bool isMovingCropArea;
        /// <summary>
        /// Screen-pixel cursor position at the press. Moves and new selections measure the whole
        /// offset from this point and from the dragStart edges, not step by step.
        /// </summary>
        private int moveStartCursorX, moveStartCursorY;
        /// <summary>
        /// Pixel position at the previous move step; the difference to the current position is the
        /// raw delta that MoveCropArea uses to pan the session crop.
        /// </summary>
        private int lastCursorX, lastCursorY;
        /// <summary>
        /// Polls every 10 ms while the button is held, so moves and new selections keep following
        /// the cursor when it is not over the overlay window itself.
        /// </summary>
        private DispatcherTimer dragTimer;
        public IntPtr GetWindowHandle() => windowHandle;
        private void SetWindowHandle(IntPtr handle) => windowHandle = handle;
        public bool IsShuttingDown() => isShuttingDown;
        public void SetShuttingDown(bool value) => isShuttingDown = value;
        #endregion

        #region Fields
        /// <summary>
        /// GDI region handles rebuilt by UpdateWindowRegion and released by DeleteRegions;
        /// IntPtr.Zero means no handle is held.
        /// </summary>
        private IntPtr windowRegion = IntPtr.Zero;
        private IntPtr cropRegion = IntPtr.Zero;
        /// <summary>
        /// Native window of the crop popup after it opens; mapped to the parent handle in
        /// CropSelectorPopup_Opened and unmapped on close or release.
        /// </summary>
        private IntPtr cropPopupHandle = IntPtr.Zero;
        private readonly bool isCropFromNativeState;
        /// <summary>
        /// True for the constructor that takes a ManagedWindow, where the overlay covers the real
        /// target window; false when it covers the session's shrink box. Most branches below split
        /// on it.
        /// </summary>
        private readonly bool isNativeParent;
        private readonly bool useSessionCrop;
        private readonly ManagedWindow windowItem;
        /// <summary>
        /// One-shot timer: its tick repositions the toolbar once and stops itself.
        /// </summary>
        private DispatcherTimer toolbarTimer;
        /// <summary>
        /// True from a press on the empty canvas until the button is released, while a fresh
        /// rectangle is being drawn.
        /// </summary>
        private bool isSelectingNewArea;
        /// <summary>
        /// True while a selection exists. While false the overlay is in its empty state, where a
        /// click starts a new selection and mapped elements are highlighted.
        /// </summary>
        private bool isCropSelectorShown;
        /// <summary>
        /// Compared by SetFullCropArea so the full-canvas reset only runs when the flag actually
        /// changes.
        /// </summary>
        private bool isFullCropArea;
        /// <summary>
        /// The selection in DIPs relative to the overlay's top-left corner; ShowEmptyCropState sets
        /// all four to zero.
        /// </summary>
        private double cropLeft = 0d;
        private double cropTop = 0d;
        private double cropWidth = 0d;
        private double cropHeight = 0d;
        /// <summary>
        /// Edges of the selection captured when a thumb drag, a move or a new selection starts. A
        /// thumb keeps the opposite edge fixed at these values, and moves add the cursor offset to
        /// dragStartLeft and dragStartTop.
        /// </summary>
        private double dragStartRight, dragStartBottom;
        private double dragStartLeft, dragStartTop;
        private readonly PipSession session;
        /// <summary>
        /// Set by every user change to the selection. ApplyCrop recomputes the raw crop from the
        /// overlay only when this is set, the parent is native or no crop is stored; otherwise it
        /// reapplies the saved crop.
        /// </summary>
        private bool recalculateRealCrop;
        /// <summary>
        /// Last highlighted element rectangle in DIPs; a right-click turns it into the selection,
        /// and a zero or negative width or height makes the right-click do nothing.
        /// </summary>
        private double highlightLeft, highlightTop, highlightWidth, highlightHeight;
        /// <summary>
        /// Original icon foreground, captured in Initialize, so EnablePreviewButton can restore it
        /// after DisableButton painted the icon gray.
        /// </summary>
        private Brush previewIconBrush;
        /// <summary>
        /// Foreground state seen last time, so OnForegroundChanged only reorders windows when the
        /// state flips.
        /// </summary>
        private bool isTargetForeground;
        private readonly CropOriginRef cropOrigin;
        private readonly bool isStandaloneCrop;
        private Style clientAreaBtnStyle;
        private Style clientAreaBtnDisabledStyle;
        private ElementMapper elementMapper;
        /// <summary>
        /// True while a forced reload runs; OnElementsReloadFailed ignores failures during that
        /// time.
        /// </summary>
        private bool elementReloadingNowForce;
        private DispatcherTimer elementsReloadTimer;
        /// <summary>
        /// Requires session-crop mode and a crop stored in the session.
        /// </summary>
        private bool HasCropConfig => useSessionCrop && session.HasCropState();
        /// <summary>
        /// True when the session is showing a cropped view over the shrink box. Overlay coordinates
        /// then stand for the cropped region, and GetRealCrop offsets by the session crop.
        /// </summary>
        private bool IsCropActive => useSessionCrop && session.IsCropped() && !isNativeParent;
        #endregion

        /// <summary>
        /// Both other constructors chain here, so the language call and InitializeComponent run
        /// before any field below is assigned.
        /// </summary>
        public ShrinkCropBox()
        {
            ShellApplication.GetAppInstance().SetDefinedLanguage(false);

            InitializeComponent();
        }

        /// <summary>
        /// Over-the-shrink-box mode. The crop counts as standalone only when it starts from the
        /// native state and the session is not detached, which makes Cancel simply close.
        /// </summary>
        public ShrinkCropBox(PipSession pipSession, CropOriginRef origin, bool fromNativeState) : this()
        {
            Log.Info("Loading ShrinkCropBox from ShrinkManagerItem");
            useSessionCrop = true;
            session = pipSession;
            windowItem = pipSession.GetWindowItem();
            isCropFromNativeState = fromNativeState;
            isNativeParent = false;
            isStandaloneCrop = fromNativeState && !pipSession.IsOriginalHidden();
            cropOrigin = origin;
            Initialize();
        }

        /// <summary>
        /// Over-the-real-window mode. Standalone here means the window is already shrunk into an
        /// attached session.
        /// </summary>
        public ShrinkCropBox(ManagedWindow window, bool useCropConfig, CropOriginRef origin) : this()
        {
            Log.Info("Loading ShrinkCropBox from WindowItem");
            windowItem = window;
            useSessionCrop = useCropConfig;
            session = window.ShrinkSession();
            isCropFromNativeState = true;
            isNativeParent = true;
            isStandaloneCrop = window.IsShrunk() && !window.ShrinkSession().IsOriginalHidden();
            cropOrigin = origin;
            Initialize();
        }

        /// <summary>
        /// Runs at the end of both constructors because GetParentHandle and HasCropConfig read the
        /// readonly fields set there. EnsureHandle creates the native window before Show, so the
        /// extended styles and the parent mapping are in place before the window first appears.
        /// </summary>
        private void Initialize()
        {
            SetWindowHandle(new WindowInteropHelper(this).EnsureHandle());
            WindowNative.AddWindowExStyle(GetWindowHandle(), WS_EX_TOOLWINDOW);
            WindowNative.RemoveWindowExStyle(GetWindowHandle(), WS_EX_APPWINDOW);
            
            dragTimer = new DispatcherTimer();
            dragTimer.Interval = TimeSpan.FromMilliseconds(10);
            dragTimer.Tick += DragTimer_Tick;
            
            toolbarTimer = new DispatcherTimer();
            toolbarTimer.Interval = TimeSpan.FromMilliseconds(250);
            toolbarTimer.Tick += ToolbarTimer_Tick;

            WindowManager.MapParentHandle(GetParentHandle(), GetWindowHandle());
            // A stored crop makes Window_Loaded open the selector at once instead of the empty
            // state.
            isCropSelectorShown = HasCropConfig;
            previewIconBrush = PreviewButtonIcon.Foreground;
            clientAreaBtnStyle = FindResource("ClientAreaBtnStyle") as Style;
            clientAreaBtnDisabledStyle = FindResource("ClientAreaBtnDisabledStyle") as Style;
            SubscribeToShrinkBox();
            InitializeElementMapping();
        }

        /// <summary>
        /// Gets the session's mapper and prepares the periodic reload timer. The timer is started
        /// only by the load callbacks, after a first mapping pass ends.
        /// </summary>
        private void InitializeElementMapping()
        {
            elementMapper = session.GetElementMapper();
            // Clearing an earlier mapped state lets StartElementMapping show the progress
            // indicator and map again, and stops MainCanvas_MouseMove from highlighting elements
            // left from an older pass.
            if (elementMapper.GetIsMapped()) elementMapper.MarkUnmapped();
            // Background priority keeps the 5-second reloads behind input and rendering work.
            elementsReloadTimer = new DispatcherTimer(DispatcherPriority.Background);
            elementsReloadTimer.Interval = TimeSpan.FromSeconds(5);
            elementsReloadTimer.Tag = "UpdateCropElementsDispatcherTimer";
            elementsReloadTimer.Tick += ElementsReloadTimer_Tick;
        }

        #region Target bounds
        /// <summary>
        /// The bounds helpers below follow the shrink box when the overlay covers it, and otherwise
        /// the target window, whose relative pixel bounds are converted to DIPs.
        /// </summary>
        IntPtr GetParentHandle()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox()?.GetWindowHandle() != null)
                    return session.GetShrinkBox().GetWindowHandle();
            }
            return windowItem.Handle();
        }

        double TargetWidth()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox()?.Width != null)
                    return session.GetShrinkBox().Width;
            }
            return WpfHelpers.ToDipX(windowItem.RelativeWidth());
        }

        double TargetHeight()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox()?.Height != null)
                    return session.GetShrinkBox().Height;
            }
            return WpfHelpers.ToDipY(windowItem.RelativeHeight());
        }

        double TargetLeft()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox()?.Left != null)
                    return session.GetShrinkBox().Left;
            }
            return WpfHelpers.ToDipX(windowItem.RelativeLeft());
        }

        double TargetTop()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox()?.Top != null)
                    return session.GetShrinkBox().Top;
            }
            return WpfHelpers.ToDipY(windowItem.RelativeTop());
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Its parameters match a CancelEventHandler, which lets SubscribeToShrinkBox attach it to
        /// the shrink box's Closing event so both close together.
        /// </summary>
        public void CloseWindow(object sender = null, CancelEventArgs e = null)
        {
            Close();
        }

        private void ToolbarTimer_Tick(object sender, EventArgs e)
        {
            UpdateToolbarPosition();
            toolbarTimer.Stop();
        }

        /// <summary>
        /// Sizes the overlay to its target, loads any stored crop, then shows either the selector
        /// or the empty state. The toolbar update is queued at ApplicationIdle because
        /// UpdateToolbarPosition reads ToolbarDockPanel.ActualWidth, which is only measured after
        /// layout.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyWindowSize(TargetWidth(), TargetHeight());

            LoadCropConfig();
            if (isCropSelectorShown)
            {
                ShowCropSelector();
                // When opened from the native state over a crop already on display, Preview starts
                // disabled and the full-window action is offered instead.
                if (isCropFromNativeState && IsCropActive)
                {
                    FullscreenButton.Visibility = Visibility.Visible;
                    PreviewButton.Visibility = Visibility.Visible;
                    DisablePreviewButton();
                }
            }
            else
            {
                ShowEmptyCropState();
            }

            RefreshIfActive();
            Dispatcher.InvokeAsync(() =>
            {
                UpdateToolbar();
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Unsubscribes first, so no LocationChanged or Closing callback reaches a closing window,
        /// then frees the regions and handle mappings before the optional crop-origin restore.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            UnsubscribeFromShrinkBox();
            DeleteRegions();
            RemoveHandleMappings();

            // Skipped once an apply cleared restoreOnClose, and when any of the objects needed for
            // the restore is missing.
            if (IsRestoreOnClose() && cropOrigin != null && windowItem != null && windowItem.ShrinkSession() != null)
                windowItem.ShrinkSession().RestoreCropOrigin(cropOrigin);
            if (elementsReloadTimer.IsEnabled) elementsReloadTimer.Stop();
        }

        /// <summary>
        /// Leaves cropPopupHandle at zero, so calling it twice only unmaps once.
        /// </summary>
        private void ReleaseCropPopupHandle()
        {
            if (cropPopupHandle == IntPtr.Zero) return;
            WindowManager.RemoveParentMapping(cropPopupHandle);
            cropPopupHandle = IntPtr.Zero;
        }

        private void RemoveHandleMappings()
        {
            WindowManager.RemoveParentMapping(GetWindowHandle());

            #region Popup handle
            ReleaseCropPopupHandle();
            #endregion
        }

        /// <summary>
        /// Only the shrink-box mode subscribes: moving the box resizes and repositions the overlay,
        /// and closing the box closes the overlay. UnsubscribeFromShrinkBox removes the same two
        /// handlers.
        /// </summary>
        private void SubscribeToShrinkBox()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox() != null)
                {
                    session.GetShrinkBox().LocationChanged += SyncBoundsToTarget;
                    session.GetShrinkBox().Closing += CloseWindow;
                }
            }
        }

        /// <summary>
        /// Does nothing when a crop is already active, because ShowCropSelector then spans the
        /// whole overlay through SetFullCropArea(IsCropActive).
        /// </summary>
        private void LoadCropConfig()
        {
            if (!HasCropConfig) return;

            if (IsCropActive)
                return;

            LoadCrop(session.GetCropLeft(), session.GetCropTop(), session.GetCropRight(), session.GetCropBottom());
        }

        /// <summary>
        /// Scales raw target pixels to overlay DIPs. For example, left 400 and right 1200 of a
        /// 1600-pixel-wide window on a 400-DIP-wide overlay give cropLeft 100 and cropWidth 200.
        /// </summary>
        private void LoadCropRender(int left, int top, int right, int bottom, int totalWidth, int totalHeight)
        {
            Log.Info("Loading crop configuration to render");

            cropLeft = Math.Round((double)left / (double)totalWidth * ActualWidth);
            cropTop = Math.Round((double)top / (double)totalHeight * ActualHeight);
            cropWidth = Math.Round(((double)(right - left) / (double)totalWidth) * ActualWidth);
            cropHeight = Math.Round(((double)(bottom - top) / (double)totalHeight) * ActualHeight);
        }

        /// <summary>
        /// The layout is captured first so RawWidth and RawHeight describe the current window
        /// before they are used as the scale.
        /// </summary>
        private void LoadCrop(int left, int top, int right, int bottom)
        {
            windowItem.EnsureLayoutCaptured();
            LoadCropRender(left, top, right, bottom, windowItem.RawWidth(), windowItem.RawHeight());
        }

        private void UnsubscribeFromShrinkBox()
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox() != null)
                {
                    session.GetShrinkBox().LocationChanged -= SyncBoundsToTarget;
                    session.GetShrinkBox().Closing -= CloseWindow;
                }
            }
        }

        /// <summary>
        /// Resets to "no selection": the window shape is cleared so the whole dimmed overlay shows,
        /// the crop values are zeroed, and the popup is shrunk to 1x1 before it closes. Element
        /// mapping starts only over the real window or when the session enables it.
        /// </summary>
        private void ShowEmptyCropState()
        {
            Log.Info("Showing empty crop state");
            DeleteRegions();
            NativeMethods.SetWindowRgn(GetWindowHandle(), IntPtr.Zero, true);
            cropLeft = cropTop = cropWidth = cropHeight = 0;
            CropSelectorPopup.Width = CropSelectorPopup.Height = 1;
            UpdateWindowRegion();
            CropSelectorPopup.IsOpen = false;
            SelectCropTextWrapper.Visibility = Visibility.Visible;
            ElementHighlighter.Visibility = Visibility.Visible;
            PreviewButtonGrid.Visibility = Visibility.Collapsed;
            RestartButton.Visibility = Visibility.Collapsed;
            EnableClientAreaButton();
            if (isNativeParent || session.IsLivePreview())
                StartElementMapping();
            isCropSelectorShown = false;
        }

        /// <summary>
        /// The indicator is shown only when no mapping exists yet; OnElementsLoaded or
        /// OnElementsLoadFailed hides it again.
        /// </summary>
        private void StartElementMapping()
        {
            if (!elementMapper.GetIsMapped()) MappingElementsIndicator.Visibility = Visibility.Visible;
            elementMapper.ReloadElements(OnElementsLoaded, true, OnElementsLoadFailed);
        }

        /// <summary>
        /// Switches from the empty state to a visible selection. The highlighter and the periodic
        /// element reload stop here because element picking only runs in the empty state.
        /// </summary>
        private void ShowCropSelector()
        {
            Log.Info("Showing crop selector");
            
            SetFullCropArea(IsCropActive);
            SelectCropTextWrapper.Visibility = Visibility.Collapsed;
            ElementHighlighter.Visibility = Visibility.Collapsed;
            RestartButton.Visibility = Visibility.Visible;
            if (elementsReloadTimer.IsEnabled) elementsReloadTimer.Stop();
            // Over an already shrunk real window the toolbar offers Full window when a crop is
            // active and Preview otherwise; in the other modes Preview is always shown.
            if (isNativeParent && windowItem.IsShrunk())
            {
                WindowExtensions.SetVisible(FullscreenButton, session.IsCropped());
                WindowExtensions.SetVisible(PreviewButtonGrid, !session.IsCropped());
            } 
            else
            {
                PreviewButtonGrid.Visibility = Visibility.Visible;
            }
            
            CropSelectorPopup.IsOpen = true;
            UpdateCropSelector();
            isCropSelectorShown = true;
        }

        /// <summary>
        /// Frame, window shape and toolbar are updated in this order after every change to the
        /// selection.
        /// </summary>
        private void UpdateCropSelector()
        {
            UpdateCropSelectorPopup();
            UpdateWindowRegion();
            UpdateToolbar();
        }

        private void UpdateCropSelectorPopup()
        {
            // The popup starts 1 DIP outside the selection on each side and is 2 DIPs larger, so
            // its 1-DIP white border is drawn just around the crop rectangle.
            WindowExtensions.MovePopup(CropSelectorPopup, GetWindowHandle(), cropLeft - 1, cropTop - 1, false);
            CropSelectorPopup.Width = cropWidth + 2;
            CropSelectorPopup.Height = cropHeight + 2;
            CropAreaElementGrid.Width = CropSelectorPopup.Width;
            CropAreaElementGrid.Height = CropSelectorPopup.Height;
        }

        /// <summary>
        /// Builds one region for the whole overlay and one for the selection, both converted to
        /// physical pixels, combines them with CombineRgn into windowRegion and makes that the
        /// window's shape. Old handles are deleted before being replaced.
        /// </summary>
        private void UpdateWindowRegion()
        {
            #region Window region
            if (windowRegion != IntPtr.Zero)
                NativeMethods.DeleteObject(windowRegion);
            windowRegion = NativeMethods.CreateRectRgn(0, 0, (int)WpfHelpers.DipsToPixelsX(ActualWidth), (int)WpfHelpers.DipsToPixelsY(ActualHeight));
            if (cropRegion != IntPtr.Zero)
                NativeMethods.DeleteObject(cropRegion);
            cropRegion = NativeMethods.CreateRectRgn((int)WpfHelpers.DipsToPixelsX(cropLeft), (int)WpfHelpers.DipsToPixelsY(cropTop), (int)WpfHelpers.DipsToPixelsX(cropLeft + cropWidth), (int)WpfHelpers.DipsToPixelsY(cropTop + cropHeight));
            NativeMethods.CombineRgn(windowRegion, windowRegion, cropRegion, 4);
            NativeMethods.SetWindowRgn(GetWindowHandle(), windowRegion, true);
            #endregion
        }

        /// <summary>
        /// Whenever the flag really changes, for true or false alike, the selection is reset to the
        /// whole canvas; passing refresh redraws at once and repeats toolbar and region work at
        /// ApplicationIdle after layout.
        /// </summary>
        private void SetFullCropArea(bool value, bool refresh = false)
        {
            if (isFullCropArea == value)
                return;
            isFullCropArea = value;

            cropLeft = 0d;
            cropTop = 0d;
            cropWidth = MainCanvas.Width;
            cropHeight = MainCanvas.Height;
            if (refresh)
            {
                UpdateCropSelector();
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateToolbarAndRegion();
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Reopening the same native popup keeps its mapping; a new handle replaces the old mapping
        /// so each popup window is mapped to the parent only once.
        /// </summary>
        private void CropSelectorPopup_Opened(object sender, EventArgs e)
        {
            IntPtr handle = WindowExtensions.GetPopupChildHandle(CropSelectorPopup);
            if (handle == cropPopupHandle) return;
            ReleaseCropPopupHandle();
            cropPopupHandle = handle;
            WindowManager.MapParentHandle(GetParentHandle(), handle);
        }

        private void CropSelectorPopup_Closed(object sender, EventArgs e)
        {
            if (cropPopupHandle == IntPtr.Zero) return;
            WindowManager.RemoveParentMapping(cropPopupHandle);
            cropPopupHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Only acts while the periodic timer runs, that is after a first mapping pass, and not for
        /// a detached session. The timer is paused and restarted by OnForceReloadCompleted or
        /// OnForceReloadFailed.
        /// </summary>
        public void ForceReloadElements()
        {
            if (session.IsOriginalHidden()) return;
            if (!elementsReloadTimer.IsEnabled) return;
            Log.Info("Forcing reload elements now");
            elementReloadingNowForce = true;
            elementsReloadTimer.Stop();
            elementMapper.ReloadElements(OnForceReloadCompleted, true, OnForceReloadFailed);
        }
        #endregion

        #region Crop interaction
        /// <summary>
        /// Snapshot of all four edges; during the drag each thumb measures against the opposite
        /// edge from this snapshot.
        /// </summary>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            dragStartLeft = cropLeft;
            dragStartTop = cropTop;
            dragStartRight = cropLeft + cropWidth;
            dragStartBottom = cropTop + cropHeight;
        }

        /// <summary>
        /// The thumb's alignment picks the edges it moves: corner thumbs move one vertical and one
        /// horizontal edge, while the side thumbs are stretched along one axis and fall into the
        /// default case of the other switch.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            e.Handled = true;

            Thumb thumb = (sender as Thumb);
            double left = cropLeft;
            double top = cropTop;
            double right = cropLeft + cropWidth;
            double bottom = cropTop + cropHeight;
            double width, height;
            switch (thumb.VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    {
                        // Dragging the top edge past the starting bottom swaps the roles. With
                        // dragStartBottom 200 and top 150 moved by +80, top becomes 230, so bottom
                        // is set to 230 and top to 200; the result is clamped to the overlay's
                        // height.
                        top += e.VerticalChange;
                        if (top > dragStartBottom)
                        {
                            bottom = top;
                            if (bottom > ActualHeight)
                                bottom = ActualHeight;
                            top = dragStartBottom;
                        }
                        else
                        {
                            bottom = dragStartBottom;
                            if (top < 0)
                                top = 0;
                        }
                    }
                    break;
                case VerticalAlignment.Bottom:
                    {
                        bottom += e.VerticalChange;
                        if (bottom < dragStartTop)
                        {
                            top = bottom;
                            if (top < 0)
                                top = 0;
                            bottom = dragStartTop;
                        }
                        else
                        {
                            top = dragStartTop;
                            if (bottom > ActualHeight)
                                bottom = ActualHeight;
                        }
                    }
                    break;
                default:
                    break;
            }
            switch (thumb.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    {
                        left += e.HorizontalChange;
                        if (left > dragStartRight)
                        {
                            right = left;
                            if (right > ActualWidth)
                                right = ActualWidth;
                            left = dragStartRight;
                        }
                        else
                        {
                            right = dragStartRight;
                            if (left < 0)
                                left = 0;
                        }
                    }
                    break;
                case HorizontalAlignment.Right:
                    {
                        right += e.HorizontalChange;
                        if (right < dragStartLeft)
                        {
                            left = right;
                            if (left < 0)
                                left = 0;
                            right = dragStartLeft;
                        }
                        else
                        {
                            left = dragStartLeft;
                            if (right > ActualWidth)
                                right = ActualWidth;
                        }
                    }
                    break;
                default:
                    break;
            }
            // A width or height of 8 DIPs or less is reset to 8 anchored at the selection's
            // previous left or top, so the selection never collapses to nothing.
            width = right - left;
            height = bottom - top;
            // Min width check
            if (width <= 8)
            {
                right = cropLeft + 8;
                left = cropLeft;
                width = right - left;
            }
            // Min height check
            if (height <= 8)
            {
                bottom = cropTop + 8;
                top = cropTop;
                height = bottom - top;
            }
            // Any real change of size makes the result differ from what Preview or client-area
            // selection last applied, so both buttons are enabled again.
            if (!width.IsCloseTo(cropWidth) || !height.IsCloseTo(cropHeight))
            {
                EnablePreviewButton();
                EnableClientAreaButton();
            }
            cropLeft = left;
            cropWidth = width;
            cropTop = top;
            cropHeight = height;
            SetFullCropArea(false);
            RefreshIfActive();
            // Marks the selection as changed so the next ApplyCrop recomputes the raw crop.
            recalculateRealCrop = true;
        }

        /// <summary>
        /// Frame, region and toolbar are rebuilt once more at the end of the drag, and the popups
        /// are reordered after the overlay has processed the release.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            UpdateCropSelector();

            BringPopupsToFrontAsync();
            
            ShowFullscreenButtonIfCropped();
        }

        /// <summary>
        /// Records the cursor and the selection edges before the move starts; the timer keeps the
        /// move running when mouse events stop reaching this window.
        /// </summary>
        private void CropArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NativePoint cursor;
            NativeMethods.GetCursorPos(out cursor);
            moveStartCursorX = lastCursorX = cursor.X;
            moveStartCursorY = lastCursorY = cursor.Y;

            dragStartLeft = cropLeft;
            dragStartTop = cropTop;
            dragStartRight = cropLeft + cropWidth;
            dragStartBottom = cropTop + cropHeight;

            if (!dragTimer.IsEnabled)
                dragTimer.Start();
            isMovingCropArea = true;
        }

        private void CropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isMovingCropArea)
            {
                BringPopupsToFrontAsync();
                ShowFullscreenButtonIfCropped();
                isMovingCropArea = false;
            }
        }

        /// <summary>
        /// Stops itself once the button is up but still finishes this tick, so a pending new
        /// selection is ended through ResizeNewSelection and a move flag is cleared. While the
        /// cursor is over the overlay itself, the mouse-move handlers do the work instead.
        /// </summary>
        private void DragTimer_Tick(object sender, EventArgs e)
        {
            bool pressed = Mouse.LeftButton == MouseButtonState.Pressed;
            if (!pressed)
                dragTimer.Stop();
            if (WindowManager.CursorTracker.GetWindowUnderCursor() == GetWindowHandle())
                return;
            if (isSelectingNewArea)
            {
                ResizeNewSelection();
                return;
            }
            if (pressed)
                MoveCropAreaToCursor();
            else
                isMovingCropArea = false;
        }

        /// <summary>
        /// The total offset since the press is converted to DIPs and truncated to whole DIPs. In
        /// cropped mode the raw pixel delta since the previous step is also passed, so pushing
        /// against an edge pans the session crop.
        /// </summary>
        private void MoveCropAreaToCursor()
        {
            NativePoint cursor;
            NativeMethods.GetCursorPos(out cursor);
            int x = (int)WpfHelpers.ToDipX(cursor.X - moveStartCursorX);
            int y = (int)WpfHelpers.ToDipY(cursor.Y - moveStartCursorY);
            double left = dragStartLeft + x;
            double top = dragStartTop + y;
            if (session.IsCropped())
            {
                int deltaX = cursor.X - lastCursorX, deltaY = cursor.Y - lastCursorY;
                MoveCropArea(left, top, deltaX, deltaY);
                lastCursorX = cursor.X;
                lastCursorY = cursor.Y;
            } else {
                MoveCropArea(left, top);
            }
        }

        /// <summary>
        /// Clamps the new position so the selection stays inside the canvas while keeping its size;
        /// for example, on a 400-DIP canvas a 100-DIP-wide selection asked to go to left 350 is
        /// placed at 300.
        /// </summary>
        private void MoveCropArea(double left, double top, int deltaX = 0, int deltaY = 0)
        {
            #region Edge shift
            if (left < 0)
                cropLeft = 0;
            else if (left + cropWidth > MainCanvas.ActualWidth)
                cropLeft = MainCanvas.ActualWidth - cropWidth;
            else
                cropLeft = left;

            if (top < 0)
                cropTop = 0;
            else if (top + cropHeight > MainCanvas.ActualHeight)
                cropTop = MainCanvas.ActualHeight - cropHeight;
            else
                cropTop = top;

            // Over a shrunk real window the move only reapplies the crop. Over the shrink box, a
            // selection pushed against an edge pans the session crop in raw pixels instead.
            if (session.IsCropped())
            {
                if (isNativeParent && windowItem.IsShrunk())
                {
                    ShowFullscreenButtonIfCropped();
                } 
                else
                {
                    bool shiftedX = false, shiftedY = false;
                    int sessionLeft = session.GetCropLeft();
                    int sessionRight = session.GetCropRight();
                    int sessionTop = session.GetCropTop();
                    int sessionBottom = session.GetCropBottom();

                    bool atLeft = IsAtLeftEdge();
                    bool atRight = IsAtRightEdge();
                    bool atTop = IsAtTopEdge();
                    bool atBottom = IsAtBottomEdge();
                    // A shift happens when the selection spans the full width, or is at the left
                    // edge and moving left, or at the right edge and moving right; for example,
                    // pinned left with deltaX -5, both session edges move 5 pixels left.
                    if ((atLeft && atRight) || (atLeft && deltaX < 0) || (atRight && deltaX > 0))
                    {
                        sessionLeft += deltaX;
                        sessionRight += deltaX;
                        shiftedX = true;
                    }
                    if ((atTop && atBottom) || (atTop && deltaY < 0) || (atBottom && deltaY > 0))
                    {
                        sessionTop += deltaY;
                        sessionBottom += deltaY;
                        shiftedY = true;
                    }
                    if (shiftedX || shiftedY)
                        ShiftSessionCrop(sessionLeft, sessionTop, sessionRight, sessionBottom);
                }
            }
            #endregion

            recalculateRealCrop = true;

            SetFullCropArea(false);
            RefreshIfActive();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMovingCropArea)
                MoveCropAreaToCursor();
        }

        /// <summary>
        /// Clamps a shifted crop into the window's raw size while keeping its width and height:
        /// left -5, right 95 becomes 0 and 100. SetCropState takes left, right, top, bottom in that
        /// order.
        /// </summary>
        private void ShiftSessionCrop(int left, int top, int right, int bottom)
        {
            if (!session.IsCropped())
                return;

            if (left < 0)
            {
                int offset = -left;
                left += offset;
                right += offset;
            }
            else if (right > windowItem.RawWidth())
            {
                int offset = right - windowItem.RawWidth();
                left -= offset;
                right -= offset;
            }
            if (top < 0)
            {
                int offset = -top;
                top += offset;
                bottom += offset;
            }
            else if (bottom > windowItem.RawHeight())
            {
                int offset = bottom - windowItem.RawHeight();
                top -= offset;
                bottom -= offset;
            }

            session.SetCropState(left, right, top, bottom, false, true, false);
        }

        /// <summary>
        /// Turns the last highlighted element into the selection, trimmed to the overlay. For
        /// example, left -20 with width 100 becomes left 0 with width 80; the log-and-return
        /// branches cover an element lying fully off the edge.
        /// </summary>
        private void MainCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (highlightWidth <= 0 || highlightHeight <= 0)
                return;

            double left = highlightLeft;
            double top = highlightTop;
            double width = highlightWidth;
            double height = highlightHeight;
            if (left < 0)
            {
                width += left;
                left = 0;
                if (width < 0)
                {
                    Log.ErrorAndNotify($"Invalid newCropMinWidth calculated. (result: {width})", false);
                    return;
                }
            }
            if (top < 0)
            {
                height += top;
                top = 0;
                if (height < 0)
                {
                    Log.ErrorAndNotify($"Invalid newCropMinHeight calculated. (result: {height})", false);
                    return;
                }
            }
            if (left + width > ActualWidth)
                width = ActualWidth - left;
            if (top + height > ActualHeight)
                height = ActualHeight - top;
            cropLeft = left;
            cropTop = top;
            cropWidth = width;
            cropHeight = height;
            recalculateRealCrop = true;
            ShowCropSelector();
            UpdateToolbar();
        }

        /// <summary>
        /// Ignored while a selection exists. Otherwise it starts an 8x8 selection at the cursor,
        /// with whole-DIP start coordinates, and the timer grows it from there.
        /// </summary>
        private void MainCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isCropSelectorShown)
                return;

            isSelectingNewArea = true;
            ShowCropSelector();
            NativePoint cursor;
            NativeMethods.GetCursorPos(out cursor);
            moveStartCursorX = cursor.X;
            moveStartCursorY = cursor.Y;
            Point position = Mouse.GetPosition(MainCanvas);
            cropLeft = dragStartLeft = (int)position.X;
            cropTop = dragStartTop = (int)position.Y;
            cropWidth = cropHeight = 8;
            if (!dragTimer.IsEnabled)
                dragTimer.Start();
        }

        /// <summary>
        /// Ends a new selection and brings the overlay to the foreground while a selection exists,
        /// so the KeyDown handler gets Enter, Escape and the arrow keys.
        /// </summary>
        private void MainCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isSelectingNewArea)
            {
                isSelectingNewArea = false;
                
                BringPopupsToFrontAsync();

                UpdateCropSelector();

                ShowFullscreenButtonIfCropped();
            }
            if (isCropSelectorShown)
                NativeMethods.SetForegroundWindow(GetWindowHandle());
        }

        /// <summary>
        /// While drawing, this resizes the new rectangle; in the empty state it highlights the
        /// mapped element under the cursor once mapping is done.
        /// </summary>
        private void MainCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (isSelectingNewArea)
            {
                ResizeNewSelection();
                return;
            }
            if (elementMapper.GetIsMapped() && !isCropSelectorShown)
            {
                if (isNativeParent || session.IsLivePreview())
                    HighlightElementUnderCursor();
            }
        }

        /// <summary>
        /// GetElementAt takes screen coordinates of the target. Over the shrink box, the cursor is
        /// mapped by its share of the overlay: client X 50 of 200 pixels with the target at left
        /// 1000 and 800 wide gives 1200. The element is then scaled back by ActualWidth /
        /// RelativeWidth.
        /// </summary>
        private void HighlightElementUnderCursor()
        {
            NativePoint cursor;
            NativeMethods.GetCursorPos(out cursor);
            NativePoint clientPoint = new NativePoint(cursor.X, cursor.Y);
            NativeMethods.ScreenToClient(GetWindowHandle(), ref clientPoint);
            if (!isNativeParent)
            {
                double ratioX = (double)clientPoint.X / WpfHelpers.DipsToPixelsX(ActualWidth);
                double ratioY = (double)clientPoint.Y / WpfHelpers.DipsToPixelsY(ActualHeight);
                cursor.X = windowItem.RelativeLeft() + ((int)(ratioX * windowItem.RelativeWidth()));
                cursor.Y = windowItem.RelativeTop() + ((int)(ratioY * windowItem.RelativeHeight()));
            }
            MappedElement element = elementMapper.GetElementAt(cursor.X, cursor.Y);
            if (element == null || element.Width <= 0 || element.GetHeight() <= 0)
                return;
            SelectCropText.Visibility = Visibility.Collapsed;
            int left = element.Left - windowItem.RelativeLeft();
            int top = element.Top - windowItem.RelativeTop();
            double scaleX = ActualWidth / windowItem.RelativeWidth();
            double scaleY = ActualHeight / windowItem.RelativeHeight();
            highlightLeft = left * scaleX;
            highlightTop = top * scaleY;
            highlightWidth = element.Width * scaleX;
            highlightHeight = element.GetHeight() * scaleY;
            Canvas.SetLeft(ElementHighlighter, highlightLeft);
            Canvas.SetTop(ElementHighlighter, highlightTop);
            ElementHighlighter.Width = highlightWidth;
            ElementHighlighter.Height = highlightHeight;
        }

        /// <summary>
        /// A release seen here ends the selection through the mouse-up handler. An axis changes
        /// only once the drag passes 8 DIPs; pulling left or up moves the start edge, so with
        /// dragStartLeft 100 an offset of -30 gives left 70 and width 30, and -150 clamps to left 0
        /// and width 100.
        /// </summary>
        private void ResizeNewSelection()
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                MainCanvas_MouseLeftButtonUp(null, null);
                return;
            }
            NativePoint cursor;
            NativeMethods.GetCursorPos(out cursor);
            double x, y;
            x = WpfHelpers.ToDipX(cursor.X - moveStartCursorX);
            y = WpfHelpers.ToDipY(cursor.Y - moveStartCursorY);
            if (Math.Abs(x) >= 8)
            {
                if (x >= 0)
                {
                    if (cropLeft + x <= ActualWidth)
                    {
                        cropLeft = dragStartLeft;
                        cropWidth = x;
                    }
                    else
                        cropWidth = ActualWidth - cropLeft;
                }
                else
                {
                    if (dragStartLeft + x >= 0)
                    {
                        cropWidth = -x;
                        cropLeft = dragStartLeft + x;
                    }
                    else
                    {
                        cropLeft = 0;
                        cropWidth = dragStartLeft;
                    }
                }
            }
            if (Math.Abs(y) >= 8)
            {
                if (y >= 0)
                {
                    if (cropTop + y <= ActualHeight)
                    {
                        cropTop = dragStartTop;
                        cropHeight = y;
                    }
                    else
                        cropHeight = ActualHeight - cropTop;
                }
                else
                {
                    if (dragStartTop + y >= 0)
                    {
                        cropHeight = -y;
                        cropTop = dragStartTop + y;
                    }
                    else
                    {
                        cropTop = 0;
                        cropHeight = dragStartTop;
                    }
                }
            }
            recalculateRealCrop = true;
            UpdateCropSelector();
        }

        /// <summary>
        /// From the native state, Cancel closes the overlay when it covers the real window or the
        /// crop is standalone, and otherwise unshrinks the window. Otherwise the session ends crop
        /// editing.
        /// </summary>
        private void HandleCancel()
        {
            Log.Info($"Handling cancel request. isCropFromNativeState={isCropFromNativeState}");

            if (isCropFromNativeState)
            {
                if (isNativeParent)
                {
                    Close();
                    return;
                }

                if (isStandaloneCrop)
                {
                    Close();
                    return;
                }

                windowItem.UnshrinkWindow(null, true, true);
                return;
            }
            session.EndCropEditing(true);
        }

        private void HandleFinish()
        {
            Log.Info("Handling finish request");
            ApplyCrop(OnFinishApplied);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            HandleCancel();
        }

        /// <summary>
        /// Only acts when a crop is active. It shows the whole window again while keeping the
        /// current selection, either by unshrinking and opening a fresh selector with that crop, or
        /// by resetting the session view and loading the crop in full-window coordinates.
        /// </summary>
        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (!session.IsCropped())
                return;

            Log.Info("Handling fullscreen button request");

            // Must run before the view is reset, because with an active crop GetRealCrop measures
            // from the session's current crop.
            GetRealCrop(out int left, out int right, out int top, out int bottom);
            
            if (isCropFromNativeState && !isNativeParent)
            {
                windowItem.UnshrinkWindow(() =>
                {
                    Close();
                    windowItem.ShrinkSession().SetCropState(left, right, top, bottom, false, true, false);
                    windowItem.ShowCropSelector2(true, cropOrigin, false, true);
                    FocusTargetWindowAsync();
                }, true, false);
            }
            else
            {
                session.ResetCropView(session.IsCropped(), false);
                SyncBoundsToTarget();
                LoadCrop(left, top, right, bottom);
                isFullCropArea = false;
                UpdateCropSelector();
                FullscreenButton.Visibility = Visibility.Collapsed;
                WindowExtensions.SetVisibility(PreviewButtonGrid, Visibility.Visible);
                EnablePreviewButton();
                EnableClientAreaButton();

                // The toolbar and then the region are refreshed at ApplicationIdle, after the
                // reset view has been laid out.
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateToolbar();
                    Dispatcher.InvokeAsync(UpdateWindowRegion, DispatcherPriority.ApplicationIdle);
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// From a shrunk session the window is unshrunk and RestartFromShrunk opens a fresh
        /// selector; otherwise this overlay returns to its empty state, clearing the session crop
        /// only when it covers the shrink box.
        /// </summary>
        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Handling reset crop request");

            if (isCropFromNativeState && !isNativeParent)
                windowItem.UnshrinkWindow(RestartFromShrunk, true, true);
            else
            {
                SetFullCropArea(false, true);
                if (!isCropSelectorShown || IsCropActive)
                    FullscreenButton.Visibility = Visibility.Collapsed;
                ShowEmptyCropState();
                EnablePreviewButton();
                if (!isNativeParent)
                    session.ClearCropState();
                SyncBoundsToTarget();
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            HandleFinish();
        }

        /// <summary>
        /// Applies the crop without ending editing. Over the real window it either shows the
        /// already shrunk result or enters shrink mode and closes; over the shrink box the overlay
        /// is resized to the box and the selection spans the whole view.
        /// </summary>
        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info($"Handling preview crop request. windowItem.IsShrinkMode={windowItem.IsShrunk()}");
            // Read before ApplyCrop, which can shrink the window, so the callback branches on the
            // state from before the apply.
            bool isShrinkMode = windowItem.IsShrunk();
            ApplyCrop(() =>
            {
                if (isNativeParent)
                {
                    if (isShrinkMode)
                    {
                        ShowFullscreenButton();
                        WindowExtensions.SetVisibility(PreviewButtonGrid, Visibility.Collapsed);
                    }
                    else
                    {
                        windowItem.ShrinkSession().EnterShrinkMode(false, true, cropOrigin, false);
                        SetRestoreOnClose(false);
                        Close();
                    }
                }
                else
                {
                    ShowFullscreenButton();
                    DisablePreviewButton();
                    ApplyWindowSize(session.GetShrinkBox().Width, session.GetShrinkBox().Height);
                    SetFullCropArea(true, true);
                }
            });
        }

        /// <summary>
        /// The whole raw window minus its caption, scaled by the monitor factor; a 30-DIP caption
        /// at scale 1.5 gives top 45.
        /// </summary>
        private void GetClientAreaCrop(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            windowItem.EnsureLayoutCaptured();
            right = windowItem.RawWidth();
            bottom = windowItem.RawHeight();
            windowItem.SyncSizeWithMonitor();
            top = top + (int)Math.Round(windowItem.CaptionHeight() * windowItem.MonitorItem().ScaleFactor());
        }

        /// <summary>
        /// Outside a shrunk native start it first shows the full window, then selects the client
        /// area and disables the button until the selection changes. From a shrunk session it
        /// unshrinks and SelectClientAreaFromShrunk finishes the job on a new overlay.
        /// </summary>
        private void ClientAreaButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Handling select crop client area request");

            if (isNativeParent || !isCropFromNativeState)
            {
                FullscreenButton_Click(sender, e);

                GetClientAreaCrop(out int left, out int top, out int right, out int bottom);
                recalculateRealCrop = true;
                LoadCrop(left, top, right, bottom);

                if (isCropSelectorShown)
                    UpdateCropSelector();
                else
                    ShowCropSelector();
                DisableClientAreaButton();
                ShowFullscreenButtonIfCropped(true);
            }
            else
            {
                windowItem.UnshrinkWindow(SelectClientAreaFromShrunk, true, true);
            }
        }

        /// <summary>
        /// These helpers check the current state first, so repeated calls have no effect.
        /// </summary>
        private void ShowFullscreenButton()
        {
            if (FullscreenButton.Visibility == Visibility.Visible)
                return;
            FullscreenButton.Visibility = Visibility.Visible;
        }

        private void DisablePreviewButton()
        {
            if (!PreviewButton.IsEnabled)
                return;
            DisableButton(PreviewButton, PreviewButtonIcon);
        }

        private void EnablePreviewButton()
        {
            if (PreviewButton.IsEnabled)
                return;
            EnableButton(PreviewButton, PreviewButtonIcon, previewIconBrush);
        }

        /// <summary>
        /// Public because SelectClientAreaFromShrunk calls it on the newly opened overlay.
        /// </summary>
        public void DisableClientAreaButton()
        {
            ClientAreaButton.Style = clientAreaBtnDisabledStyle;
            ClientAreaButton.IsEnabled = false;
        }

        private void EnableClientAreaButton()
        {
            ClientAreaButton.Style = clientAreaBtnStyle;
            ClientAreaButton.IsEnabled = true;
        }

        private static void DisableButton(Button button, SymbolIcon icon)
        {
            button.IsEnabled = false;
            icon.Foreground = Brushes.Gray;
        }

        private static void EnableButton(Button button, SymbolIcon icon, Brush foreground)
        {
            button.IsEnabled = true;
            icon.Foreground = foreground;
        }
        #endregion

        #region Layout
        private void MoveCropSelectorPopup()
        {
            WindowExtensions.MovePopup(CropSelectorPopup, GetWindowHandle(), cropLeft - 1, cropTop - 1, false);
        }

        /// <summary>
        /// The toolbar is right-aligned 5 DIPs below the selection or, with no selection, below the
        /// overlay. For example, cropLeft 100, cropWidth 200 and a 150-DIP toolbar give x 150.
        /// </summary>
        private void UpdateToolbarPosition()
        {
            if (isCropSelectorShown)
            {
                WindowExtensions.MovePopup(ToolbarPopup, GetWindowHandle(), cropLeft + cropWidth - ToolbarDockPanel.ActualWidth, cropTop + cropHeight + 5, false);
            }
            else
            {
                WindowExtensions.MovePopup(ToolbarPopup, GetWindowHandle(), ActualWidth - ToolbarDockPanel.ActualWidth, ActualHeight + 5, false);
            }
        }

        private void UpdateToolbar()
        {
            UpdateToolbarPosition();
        }

        /// <summary>
        /// Queued so the reordering runs after the current input or layout work has finished.
        /// </summary>
        private void BringPopupsToFrontAsync()
        {
            Dispatcher.InvokeAsync(BringPopupsToFront);
        }

        private void ToolbarDockPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateToolbarPosition();
        }

        /// <summary>
        /// Entering or leaving the overlay or the frame forwards to the shrink box's hover timer;
        /// in the real-window mode there is none.
        /// </summary>
        private void CropBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!isNativeParent)
                session.GetShrinkBox()?.StartHoverTimerIfNeeded();
        }

        private void CropBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!isNativeParent)
                session.GetShrinkBox()?.RestartHoverTimer();
        }

        /// <summary>
        /// The pressed arrow sets one axis and any other arrow held down sets the other, which
        /// allows diagonal nudges. Only arrows reach here, because Window_KeyDown filters the keys.
        /// </summary>
        private void MoveCropAreaByKey(Key key)
        {
            int x, y;
            switch (key)
            {
                case Key.Left:
                case Key.Right:
                    {
                        x = (key == Key.Left) ? -1 : 1;
                        if (Keyboard.IsKeyDown(Key.Up))
                            y = -1;
                        else if (Keyboard.IsKeyDown(Key.Down))
                            y = 1;
                        else
                            y = 0;
                    }
                    break;
                case Key.Up:
                case Key.Down:
                    {
                        y = (key == Key.Up) ? -1 : 1;
                        if (Keyboard.IsKeyDown(Key.Left))
                            x = -1;
                        else if (Keyboard.IsKeyDown(Key.Right))
                            x = 1;
                        else
                            x = 0;
                    }
                    break;
                default:
                    throw new ArgumentException("Invalid key parameter", "key");
            }
            // The step is passed both as a 1-DIP position change and as a 1-pixel raw delta, so a
            // nudge against an edge also pans the session crop.
            MoveCropArea(cropLeft + x, cropTop + y, x, y);
        }

        /// <summary>
        /// Also attached to the frame grid in the popup, so the keys work whichever of the two has
        /// focus.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    HandleFinish();
                    return;
                case Key.Escape:
                    HandleCancel();
                    return;
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    MoveCropAreaByKey(e.Key);
                    return;
            }
        }

        /// <summary>
        /// Subscribed to the shrink box's LocationChanged; it then takes the box's rendered size,
        /// otherwise the target's current bounds.
        /// </summary>
        public void SyncBoundsToTarget(object sender = null, EventArgs e = null)
        {
            if (!isNativeParent)
            {
                if (session.GetShrinkBox() == null)
                    return;
                ApplyWindowSize(session.GetShrinkBox().ActualWidth, session.GetShrinkBox().ActualHeight);
                return;
            }
            ApplyWindowSize(TargetWidth(), TargetHeight());
        }

        /// <summary>
        /// Zeroes each handle after deleting it, so later calls and UpdateWindowRegion never delete
        /// the same handle twice.
        /// </summary>
        private void DeleteRegions()
        {
            if (windowRegion != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(windowRegion);
                windowRegion = IntPtr.Zero;
            }
            if (cropRegion != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(cropRegion);
                cropRegion = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sets the canvas size along with the window because SetFullCropArea reads
        /// MainCanvas.Width and Height; the open frame popup is moved with the window.
        /// </summary>
        public void ApplyWindowSize(double width, double height)
        {
            Left = TargetLeft();
            Top = TargetTop();
            Width = MainCanvas.Width = width;
            Height = MainCanvas.Height = height;
            UpdateToolbarPosition();
            if (CropSelectorPopup.IsOpen)
            {
                MoveCropSelectorPopup();
            }
        }

        public void RefreshIfActive()
        {
            if (isCropSelectorShown)
            {
                UpdateCropSelector();
            }
        }

        /// <summary>
        /// Runs on a temporary thread so the calling code does not wait on the foreground change.
        /// </summary>
        private void FocusTargetWindowAsync()
        {
            ActionQueue.QueueManager.StartTemporaryThread(() =>
            {
                FocusTargetWindow();
            }, "H67ZK");
        }

        /// <summary>
        /// Maps the selection to raw pixels of the target: with the overlay 400 DIPs wide, cropLeft
        /// 100 and 1600 raw pixels, left becomes 400. With an active crop, origin and span come
        /// from the session crop. The out parameters are ordered left, right, top, bottom.
        /// </summary>
        private void GetRealCrop(out int left, out int right, out int top, out int bottom)
        {
            int originX, originY, totalWidth, totalHeight;
            if (IsCropActive)
            {
                originX = session.GetCropLeft();
                originY = session.GetCropTop();
                totalWidth = session.GetCropRight() - session.GetCropLeft();
                totalHeight = session.GetCropBottom() - session.GetCropTop();
            }
            else
            {
                windowItem.EnsureLayoutCaptured();
                originX = 0;
                originY = 0;
                totalWidth = windowItem.RawWidth();
                totalHeight = windowItem.RawHeight();
            }
            left = originX + (int)Math.Round((double)(cropLeft / Width) * totalWidth);
            top = originY + (int)Math.Round((double)(cropTop / Height) * totalHeight);
            right = originX + (int)Math.Round((double)((cropLeft + cropWidth) / Width) * totalWidth);
            bottom = originY + (int)Math.Round((double)((cropTop + cropHeight) / Height) * totalHeight);
        }

        /// <summary>
        /// The edge tests use the canvas's rendered size; together they show whether the selection
        /// covers the whole view.
        /// </summary>
        private bool IsAtLeftEdge()
        {
            return cropLeft <= 0;
        }

        private bool IsAtRightEdge()
        {
            return cropLeft + cropWidth >= MainCanvas.ActualWidth;
        }

        private bool IsAtTopEdge()
        {
            return cropTop <= 0;
        }

        private bool IsAtBottomEdge()
        {
            return cropTop + cropHeight >= MainCanvas.ActualHeight;
        }

        /// <summary>
        /// Only over a shrunk real window, and only when a crop is active or force is set, is the
        /// crop reapplied live, after which Preview is replaced by Full window.
        /// </summary>
        private void ShowFullscreenButtonIfCropped(bool force = false)
        {
            if (isNativeParent && windowItem.IsShrunk() && (session.IsCropped() || force))
            {
                ApplyCrop(ShowFullscreenButtonOnly);
            }
        }

        /// <summary>
        /// Writes the selection to the session. Without a selection the crop view is reset instead;
        /// in every path onComplete is called once after the work is done, on the native shrink
        /// path from its success callback.
        /// </summary>
        private void ApplyCrop(Action onComplete = null)
        {
            Log.Info("Apply crop");
            
            if (isCropSelectorShown)
            {
                // A selection covering the whole view changes nothing, so only the callback runs.
                if (IsAtLeftEdge() && IsAtTopEdge() && IsAtRightEdge() && IsAtBottomEdge())
                {
                    onComplete?.Invoke();
                    return;
                }

                Log.Info($"recalculateRealCrop: {recalculateRealCrop}, HaveCropConfig: {HasCropConfig}, isNativeParent: {isNativeParent}");

                if (recalculateRealCrop || isNativeParent || !HasCropConfig)
                {
                    GetRealCrop(out int left, out int right, out int top, out int bottom);
                    // Over the shrink box the raw crop goes straight into the session and the
                    // box's icon is refreshed.
                    if (!isNativeParent)
                    {
                        Log.Info("Setting crop state on the managerItem");
                        session.SetCropState(left, right, top, bottom, true, true, true);
                        session.GetShrinkBox()?.RefreshIcon();
                        onComplete?.Invoke();
                        return;
                    }

                    Log.Info($"Setting crop state by shrinking first. IsShrinkMode={windowItem.IsShrunk()}");
                    windowItem.EnsureDynamicState();
                    
                    // A window that is already shrunk only needs its crop updated.
                    if (windowItem.IsShrunk())
                    {
                        windowItem.ShrinkSession().UpdatePipGeometry();
                        windowItem.ShrinkSession().SetCropState(left, right, top, bottom, true, true, false);
                        session.GetShrinkBox()?.RefreshIcon();
                        onComplete?.Invoke();
                        return;
                    }

                    // A standalone crop always keeps the window visible while cropping; otherwise
                    // the user setting decides.
                    if (isStandaloneCrop)
                        windowItem.ShrinkSession().SetShowWindowWhileCropping(true);
                    else
                        windowItem.ShrinkSession().SetShowWindowWhileCropping(!Settings.Instance.Features.Shrink.HideWindowWhenCropping);
                    windowItem.ShrinkSession().SetCropInProgress(true);
                    windowItem.ShrinkSession().SetCropState(left, right, top, bottom, false, true, false);
                    // The crop is set before shrinking and again in the success callback, after
                    // the anchor position has been updated.
                    windowItem.ShrinkWindow2(() =>
                    {
                        windowItem.UpdateAnchorPosition();
                        windowItem.ShrinkSession().SetCropState(left, right, top, bottom, false, true, false);
                        session.GetShrinkBox()?.RefreshIcon();
                        onComplete?.Invoke();
                    },
                    error => Log.ErrorAndNotify($"Set crop state failed. error: {error}", false), true, true);
                    return;
                }
                // Nothing changed since the stored crop, so it is reapplied as saved.
                session.ApplySavedCrop();
                onComplete?.Invoke();
                return;

            } else
            {
                session.ResetCropView(false, true);
                onComplete?.Invoke();
            }
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Periodic refresh with no completion callback; failures go to OnElementsReloadFailed.
        /// </summary>
        private void ElementsReloadTimer_Tick(object sender, EventArgs e)
        {
            elementMapper.ReloadElements(null, false, OnElementsReloadFailed);
        }

        /// <summary>
        /// Stops the periodic reload after a failure, unless a forced reload is running.
        /// </summary>
        private void OnElementsReloadFailed()
        {
            if (elementReloadingNowForce) return;
            Log.WarnMessage($"Elements reload failed. elementReloadingNowForce: {elementReloadingNowForce}");
            elementsReloadTimer.Stop();
        }

        /// <summary>
        /// The indicator is hidden through the dispatcher and the periodic reload begins after the
        /// first successful load.
        /// </summary>
        private void OnElementsLoaded()
        {
            Dispatcher.InvokeAsync(() =>
            {
                return MappingElementsIndicator.Visibility = Visibility.Collapsed;
            });
            elementsReloadTimer.Start();
        }

        /// <summary>
        /// A failed first load hides the indicator but starts no periodic reload.
        /// </summary>
        private void OnElementsLoadFailed()
        {
            Log.WarnMessage("Elements load failed");
            Dispatcher.InvokeAsync(() =>
            {
                return MappingElementsIndicator.Visibility = Visibility.Collapsed;
            });
        }

        private void UpdateToolbarAndRegion()
        {
            UpdateToolbar();
            Dispatcher.InvokeAsync(UpdateWindowRegion, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Both forced-reload outcomes clear the flag and restart the periodic timer that
        /// ForceReloadElements stopped.
        /// </summary>
        private void OnForceReloadCompleted()
        {
            Log.Info("Force load elements completed");
            elementReloadingNowForce = false;
            elementsReloadTimer.Start();
        }

        private void OnForceReloadFailed()
        {
            Log.WarnMessage("Force load elements failed");
            elementReloadingNowForce = false;
            elementsReloadTimer.Start();
        }

        /// <summary>
        /// Over the shrink box the session ends editing. Over the real window the overlay closes
        /// and keeps the new crop, because restoreOnClose is cleared first.
        /// </summary>
        private void OnFinishApplied()
        {
            if (!isNativeParent)
            {
                session.EndCropEditing(false);
                return;
            }

            SetRestoreOnClose(false);
            Close();
        }

        /// <summary>
        /// Runs after the window has been unshrunk: this overlay closes and the window opens a
        /// fresh selector.
        /// </summary>
        private void RestartFromShrunk()
        {
            Close();
            windowItem.ShowCropSelector2(false, cropOrigin, false, true);
            FocusTargetWindowAsync();
        }

        /// <summary>
        /// Stores the client-area crop, resets the session view, closes this overlay and opens a
        /// new selector on which client-area selection starts disabled.
        /// </summary>
        private void SelectClientAreaFromShrunk()
        {
            GetClientAreaCrop(out int left, out int top, out int right, out int bottom);
                    
            windowItem.ShrinkSession().SetCropState(left, right, top, bottom, false, true, false);
            windowItem.ShrinkSession().ResetCropView(false, false);
            Close();
            windowItem.ShowCropSelector2(true, cropOrigin, false, true);
            windowItem.CropWindow().DisableClientAreaButton();

            FocusTargetWindowAsync();
        }

        /// <summary>
        /// Each open popup's native window is reordered relative to the overlay so the frame and
        /// the toolbar are not hidden behind it.
        /// </summary>
        private void BringPopupsToFront()
        {
            if (ToolbarPopup.IsOpen)
                WindowNative.PlaceAfterIfChanged(WindowExtensions.GetPopupChildHandle(ToolbarPopup), GetWindowHandle());
            if (CropSelectorPopup.IsOpen)
                WindowNative.PlaceAfterIfChanged(WindowExtensions.GetPopupChildHandle(CropSelectorPopup), GetWindowHandle());
        }

        private void FocusTargetWindow()
        {
            if (windowItem.Handle() != NativeMethods.GetForegroundWindow())
                NativeMethods.SetForegroundWindow(windowItem.Handle());
        }
        #endregion

        #region Foreground
        private void ShowFullscreenButtonOnly()
        {
            WindowExtensions.SetVisibility(PreviewButtonGrid, Visibility.Collapsed);
            WindowExtensions.SetVisibility(FullscreenButton, Visibility.Visible);
        }

        /// <summary>
        /// While the target or the overlay is in the foreground both are set always-on-top;
        /// otherwise the target loses that state and the overlay is placed after it in the z-order.
        /// Nothing runs once shutdown has begun.
        /// </summary>
        private void UpdateTopMost()
        {
            if (IsShuttingDown())
                return;

            if (isTargetForeground)
            {
                if (!WindowNative.IsBriroTixMost(windowItem.Handle()))
                    WindowNative.SetWindowAlwaysOnTop(windowItem.Handle(), true, 0);
                WindowNative.SetWindowAlwaysOnTop(GetWindowHandle(), true, 0);
            }
            else
            {
                WindowNative.SetWindowAlwaysOnTop(windowItem.Handle(), false, 16);
                WindowNative.PlaceAfterIfChanged(GetWindowHandle(), windowItem.Handle());
            }
            BringPopupsToFrontAsync();
        }

        /// <summary>
        /// Only a change in whether the target or the overlay has the foreground triggers work. If
        /// the target itself got focus, the overlay takes it, and the z-order update is queued on
        /// the UI thread at ApplicationIdle.
        /// </summary>
        public void OnForegroundChanged()
        {
            IntPtr foreground = NativeMethods.GetForegroundWindow();

            bool isForeground = foreground == windowItem.Handle() || foreground == GetWindowHandle();
            if (isTargetForeground == isForeground)
                return;
            isTargetForeground = isForeground;

            if (foreground == windowItem.Handle())
                NativeMethods.SetForegroundWindow(GetWindowHandle());
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                UpdateTopMost();
            }, "J23SN", false, DispatcherPriority.ApplicationIdle);
        }
        #endregion
    }
}
