using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppCore;
using AutoMove;
using Capture;
using ElementMapping;
using ElementRegions;
using WindowManagement;
using Interop2;
using Logging;
using Directions;
using PictureInPicture;
using Locations;
using Platform;
using Preview;
using BriroTix.UI.Features.ShrinkBox;
using ActionQueue;
using BriroTix.ToolBar;
using Wpf.Helpers;

namespace ShrinkBox {
    public partial class ShrinkBoxWindow : Window, Monitors.IMonitorPreference, IPreviewItem {
        private static readonly AppLogger Logger = new AppLogger("G8C84");
        /// <summary>
        /// Last point on the original window that a forwarded mouse message mapped to, in screen
        /// coordinates. The fields are volatile because element-mapper callbacks read them later on
        /// the dispatcher, so they re-apply the cursor at the newest point rather than at the point
        /// that was current when the reload began.
        /// </summary>
        private volatile int lastTargetX;
        private volatile int lastTargetY;
        /// <summary>
        /// DWM thumbnail registration that links this box to the original window. Zero means none
        /// is registered, and UpdateThumbnailProperties then reports success without doing
        /// anything.
        /// </summary>
        private nint thumbnailHandle;
        /// <summary>
        /// BeginDrag restarts this on each press; a release at the same position within 500 ms
        /// counts as a click.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch clickStopwatch;
        /// <summary>
        /// Aspect ratios used by the locked-resize branch of WndProc. Both start at 1.0 and are
        /// recomputed by SetRatios from the box size.
        /// </summary>
        private double widthToHeightRatio;
        private double heightToWidthRatio;
        /// <summary>
        /// Cached box size. After ShowShrinkBox, after activation and after aspect-locked sizing,
        /// these hold pixel sizes taken from the window rectangle or from the adjusted placement.
        /// </summary>
        private int windowHeight;
        private int windowWidth;
        /// <summary>
        /// Box position as integer DIPs, captured when a press begins. Comparing it with Left/Top
        /// on release separates a click from a drag.
        /// </summary>
        private int windowLeft;
        private int briroTix;
        /// <summary>
        /// Size last written back during aspect-locked sizing; a new proposal with exactly this
        /// size is left untouched.
        /// </summary>
        private NativeMethods.WindowPlacement lastWindowPos;
        /// <summary>
        /// Sizing edge taken from wParam when an aspect-locked resize starts. Zero means no locked
        /// resize is in progress, and the placement handler then does nothing.
        /// </summary>
        private long sizingEdge;
        /// <summary>
        /// Low word of lParam from the last message of the 32 kind. Input is forwarded to the
        /// original window only while this equals 1, which is also its starting value.
        /// </summary>
        private int lastHitTest;
        private int initialWidth;
        private ShrinkBoxContextMenu contextMenuController;
        private System.Diagnostics.Stopwatch mapperRefreshStopwatch;
        /// <summary>
        /// Native handle of the title bar popup, captured each time the bar is shown; it stays zero
        /// until the first show.
        /// </summary>
        private nint titleBarHandle;
        /// <summary>
        /// Pixel width of the title bar, measured at idle priority. FitTitleBarToMonitor uses it to
        /// work out how much of the bar would fall off the monitor.
        /// </summary>
        private int titleBarWidth;
        private nint windowHandle;
        /// <summary>
        /// Box rectangle in pixels, refreshed by UpdateCurrentMonitor and by FitTitleBarToMonitor.
        /// </summary>
        private NativeMethods.NativeRect windowRect;
        private nint currentMonitorHandle;
        /// <summary>
        /// True from the start of a drag or resize until the next message of the 32 kind. While
        /// set, it also stops timer-driven title bar visibility changes.
        /// </summary>
        private bool isDragging;
        private bool isWindowChanging;
        private bool isOverTitleBar;
        /// <summary>
        /// Image of the box captured just before it is minimized. It backs the taskbar thumbnails
        /// whenever the original window cannot be captured live, and it is disposed on restore and
        /// on closing.
        /// </summary>
        private System.Drawing.Bitmap minimizedSnapshot;
        private List<Direction> directionPriorities;
        private readonly NativeMethods.MonitorInfo monitorInfo;
        private ElementMapper elementMapper;
        private bool isMoveModeInitialized;
        private bool isLiveMoving;
        private bool isTextSelecting;
        private readonly DispatcherTimer titleBarTimer;
        private readonly PipSession session;
        private bool isMonitorResolved;
        private bool isAppIdSet;
        /// <summary>
        /// Extended style kept in step with the native window, so bits can be added or cleared
        /// without reading the style back each time.
        /// </summary>
        private uint exStyle;
        /// <summary>
        /// Size of the box's extended frame bounds at the moment it is minimized. The live-preview
        /// bitmap is scaled to this size, and a zero value leaves the request unhandled.
        /// </summary>
        private int livePreviewWidth;
        private int livePreviewHeight;
        private ImageSource defaultIcon;
        private ImageSource pipIcon;
        private ImageSource cropIcon;
        /// <summary>
        /// Set while OnBoxStateChanged shifts the box one DIP and back, so WndProc ignores the move
        /// messages that this causes.
        /// </summary>
        private bool isNudging;

        public int DwmCropLeftOffsetFix => this.GetState().GetDwmCropLeftOffsetFix();

        public int DwmCropTopOffsetFix => this.GetState().GetDwmCropTopOffsetFix();

        public int GetWindowLeft() {
            return this.windowLeft;
        }

        private void SetWindowLeft(int value) {
            this.windowLeft = value;
        }

        public int GetBriroTixPosition() {
            return this.briroTix;
        }

        private void SetBriroTix(int value) {
            this.briroTix = value;
        }

        public int GetWindowWidth() {
            return this.windowWidth;
        }

        private void SetWindowWidth(int value) {
            this.windowWidth = value;
        }

        public int GetWindowHeight() {
            return this.windowHeight;
        }

        private void SetWindowHeight(int value) {
            this.windowHeight = value;
        }

        /// <summary>
        /// Dragging is never allowed during a text selection. Otherwise it is allowed when the box
        /// is a plain thumbnail (not interactive, or not big-offset), when the cursor is over the
        /// title bar, or when drag-on-non-text is enabled and the cursor is not the text I-beam.
        /// </summary>
        private bool CanDrag() => !this.isTextSelecting && (!this.GetState().IsLivePreview() || !this.GetState().IsInteractive() || this.isOverTitleBar || (this.GetState().IsDragOnNonTextEnabled() && !((object)this.Cursor == (object)Cursors.IBeam)));

        /// <summary>
        /// A live capture of the original is used unless the original is hidden in
        /// non-live-preview mode, or the original is minimized; in those cases the stored snapshot
        /// is used instead.
        /// </summary>
        private bool CanCaptureLive() => (!this.GetState().IsOriginalHidden() || this.GetState().IsLivePreview()) && !this.WindowItem.IsMinimized();

        public PipSession GetState() {
            return this.session;
        }

        public int OriginalWindowXSize => this.GetState().GetOriginalWidth();

        public int OriginalWindowYSize => this.GetState().GetOriginalHeight();

        public bool PreviewWithBigOffset => this.GetState().IsInteractive();

        /// <summary>
        /// The mouse preview needs interactive mode, the big-offset preview and the mouse-preview
        /// setting all to be on. TrackWithMouse is simply its inverse.
        /// </summary>
        public bool ShowMousePreview => this.GetState().IsInteractive() && this.GetState().IsLivePreview() && this.GetState().IsInteractReadMode();

        public bool ShowCropPreview => this.GetState().IsCropPreviewEnabled();

        public int CropLeft => this.GetState().GetCropLeft();

        public int CropTop => this.GetState().GetCropTop();

        public int CropRight => this.GetState().GetCropRight();

        public int CropBottom => this.GetState().GetCropBottom();

        public bool TrackWithMouse => !this.ShowMousePreview;

        public nint CurrentMonitorHandle {
            get {
                return this.currentMonitorHandle;
            }
            private set {
                this.currentMonitorHandle = value;
            }
        }

        public bool GetIsMonitorResolved() {
            return this.isMonitorResolved;
        }

        private void SetIsMonitorResolved(bool value) {
            this.isMonitorResolved = value;
        }

        public NativeMethods.NativeRect GetWindowRect() {
            return this.windowRect;
        }

        public nint GetWindowHandle() {
            return this.windowHandle;
        }

        private void SetWindowHandle(nint value) {
            this.windowHandle = value;
        }

        public NativeMethods.MonitorInfo CurrentMonitorInfoEx => this.monitorInfo;

        public Window PreviewItemWpfWindow => this;

        public nint PreviewItemHwnd => this.GetWindowHandle();

        public ManagedWindow WindowItem => this.GetState().GetWindowItem();

        public nint TargetMonitorHandle => this.GetState().GetWindowItem().MonitorHandle();

        public NativeMethods.MonitorInfo TargetMonitorInfoEx => this.GetState().GetWindowItem().MonitorItem().Info;

        public PreferredSide PreferredLocation => PreferredSide.None;

        public List<Direction> DirectionPriorities {
            get {
                return this.directionPriorities;
            }
            private set {
                this.directionPriorities = value;
            }
        }

        public bool MinMoveMode => false;

        public int Priority => 1;

        public bool IsLiveMoving() {
            return this.isLiveMoving;
        }

        private void SetIsLiveMoving(bool value) {
            this.isLiveMoving = value;
        }

        /// <summary>
        /// Hook added in ShowShrinkBox. The top-level cases update the box's own state, while the
        /// default branch may forward mouse and key input to the original window. Returning zero
        /// without setting handled leaves WPF's normal processing in place; only the minimized case
        /// 16 and the two bitmap requests set handled.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
            switch (msg) {
                case 16:
                    // While the box is minimized this message is consumed, and the original window
                    // is unshrunk in its place.
                    if (this.WindowState == WindowState.Minimized) {
                        handled = true;
                        this.WindowItem.UnshrinkWindow(null, true, true);
                    }
                    break;
                case 3:
                    // Moves are ignored while minimized and during the one-DIP nudge made after a
                    // restore, so neither one reaches OnBoundsChanged.
                    if (this.WindowState == WindowState.Minimized || this.isNudging) {
                        return IntPtr.Zero;
                    }
                    this.isWindowChanging = true;
                    if (!this.GetState().IsTitleBarPinned()) {
                        this.titleBarTimer.Stop();
                    }
                    // Keeps an open title bar popup ordered directly after the box as the box
                    // moves.
                    if (this.TitleBarPopup.IsOpen && this.titleBarHandle != IntPtr.Zero) {
                        WindowNative.PlaceAfterIfChanged(this.titleBarHandle, this.GetWindowHandle());
                    }
                    this.GetState().OnBoundsChanged();
                    break;
                case 28:
                    // In interactive big-offset mode the overlay is hidden, and auto-move is
                    // re-enabled, before the session is notified.
                    if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                        this.GetState().SetOverlayVisible(false);
                    }
                    if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                        this.GetState().AutoMover.SetEnabled(true);
                    }
                    this.GetState().OnAppActivated();
                    break;
                case 6:
                    // A zero wParam hides an unpinned title bar, unless the cursor is over the box
                    // or the bar itself. Any other value refreshes the monitor and the cached
                    // pixel size.
                    if (wParam.ToInt64() == 0L) {
                        if (!this.GetState().IsTitleBarPinned() && this.TitleBarPopup.IsOpen) {
                            nint windowUnderCursor = WindowManager.CursorTracker.GetWindowUnderCursor();
                            if (windowUnderCursor != this.GetWindowHandle() && windowUnderCursor != this.titleBarHandle) {
                                this.HideTitleBar();
                            }
                        }
                    }
                    else {
                        this.UpdateCurrentMonitor();
                        this.SetWindowWidth(this.windowRect.Right - this.windowRect.Left);
                        this.SetWindowHeight(this.windowRect.Bottom - this.windowRect.Top);
                    }
                    break;
                case 532:
                    // A locked box skips all sizing bookkeeping and is left to default handling.
                    if (this.GetState().IsCropWindowOpen()) {
                        return IntPtr.Zero;
                    }
                    this.isWindowChanging = true;
                    // Auto-move is switched off once per drag or resize; the 32 case turns it back
                    // on when the operation ends.
                    if (!this.isDragging) {
                        this.isDragging = true;
                        if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                            this.GetState().AutoMover.SetEnabled(false);
                        }
                    }
                    this.GetState().OnBoundsChanged();
                    // Without the aspect lock the edge is not recorded, so the placement handler
                    // below stays inactive.
                    if (!this.GetState().IsAspectRatioLocked()) {
                        return IntPtr.Zero;
                    }
                    this.sizingEdge = wParam.ToInt64();
                    break;
                case 70:
                    // Adjusts the proposed size so the box keeps its width-to-height ratio. The
                    // placement is read from lParam, changed, and written back in place.
                    if (!this.GetState().IsAspectRatioLocked() || this.sizingEdge == 0L) {
                        return IntPtr.Zero;
                    }
                    NativeMethods.WindowPlacement windowPos = (NativeMethods.WindowPlacement)Marshal.PtrToStructure(lParam, typeof(NativeMethods.WindowPlacement));
                    // The size matches the last adjustment, so the proposal is already consistent
                    // and is left alone.
                    if (windowPos.Cx == this.lastWindowPos.Cx && windowPos.Cy == this.lastWindowPos.Cy) {
                        return IntPtr.Zero;
                    }
                    switch (this.sizingEdge) {
                        // For this edge the width follows the height, and X is moved so the right
                        // edge stays put. With ratio 1.6, Cy 200 gives Cx 320; a box at 100 px
                        // that is 400 px wide then gets X = 100 + 400 − 320 = 180. A result
                        // narrower than MinWidth snaps to both minimum values.
                        case 4:
                            windowPos.Cx = (int)((double)windowPos.Cy * this.widthToHeightRatio);
                            if (windowPos.Cx < base.MinWidth) {
                                windowPos.Cx = (int)base.MinWidth;
                                windowPos.Cy = (int)base.MinHeight;
                            }
                            windowPos.X = (int)((double)WpfHelpers.DipsToPixelsX(base.Left) + WpfHelpers.DipsToPixelsX(base.Width) - (double)windowPos.Cx);
                            break;
                        case 3:
                        // These edges derive the width from the height and keep the proposed X.
                        case 5:
                        case 6:
                            windowPos.Cx = (int)((double)windowPos.Cy * this.widthToHeightRatio);
                            break;
                        case 1:
                        // These edges derive the height from the width, e.g. Cx 320 with ratio
                        // 0.625 gives Cy 200.
                        case 2:
                        case 7:
                        case 8:
                            windowPos.Cy = (int)((double)windowPos.Cx * this.heightToWidthRatio);
                            break;
                    }
                    // The cached width and height now hold the adjusted pixel size, and the
                    // monitor is re-resolved for it.
                    this.lastWindowPos = windowPos;
                    this.SetWindowWidth(windowPos.Cx);
                    this.SetWindowHeight(windowPos.Cy);
                    this.UpdateCurrentMonitor();
                    Marshal.StructureToPtr<NativeMethods.WindowPlacement>(windowPos, lParam, true);
                    break;
                case 71:
                    this.isWindowChanging = false;
                    // Once the change ends, the title bar timer restarts if the cursor is on the
                    // bar or on the box, so the bar reappears after 500 ms.
                    if (this.GetState().IsTitleBarEnabled() && !this.GetState().IsTitleBarPinned() && !this.TitleBarPopup.IsOpen && (this.isOverTitleBar || this.IsLiveMoving())) {
                        this.titleBarTimer.Start();
                    }
                    break;
                case 32:
                    if (this.GetState().IsCropWindowOpen()) {
                        return IntPtr.Zero;
                    }
                    // This message ends any drag or resize recorded above: auto-move comes back
                    // on, the sizing edge is cleared and the hit-test value is stored.
                    if (this.isDragging) {
                        this.isDragging = false;
                        if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                            this.GetState().AutoMover.SetEnabled(true);
                        }
                    }
                    this.sizingEdge = 0L;
                    this.lastHitTest = NativeMethods.LoWord(lParam);
                    break;
                case 803:
                    // Taskbar thumbnail and live-preview requests. handled reports whether a
                    // bitmap was actually supplied to DWM.
                    handled = this.OnIconicThumbnailRequested(lParam);
                    return IntPtr.Zero;
                case 806:
                    handled = this.OnLivePreviewRequested();
                    return IntPtr.Zero;
                default:
                    // forward controls whether the message goes on to the original window after
                    // the per-message handling. sendClick makes that delivery a synthesized
                    // press-and-release instead of the release alone.
                    bool forward = true;
                    bool sendClick = false;
                    switch (msg) {
                        case 513:
                            if (this.GetState().IsCropWindowOpen()) {
                                return IntPtr.Zero;
                            }
                            // Pressing the box hides any open hover preview at once.
                            if (BriroTix.HoverPreviewItem.Instance.IsVisible) {
                                BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
                            }
                            // A press that may drag starts the click/drag tracking and is not
                            // forwarded. Otherwise, in text-aware interactive mode, the press
                            // begins a text selection that blocks dragging until the release.
                            if (this.CanDrag()) {
                                this.BeginDrag();
                                forward = false;
                                break;
                            }
                            else if (this.GetState().IsLivePreview() && this.GetState().IsInteractive() && this.GetState().IsDragOnNonTextEnabled() == true) {
                                this.isTextSelecting = true;
                            }
                            break;
                        case 514:
                            this.isWindowChanging = false;
                            if (this.GetState().IsCropWindowOpen()) {
                                return IntPtr.Zero;
                            }
                            // A release at the same position as the press is a click. In
                            // interactive big-offset mode that click is sent to the original
                            // window. Otherwise, a click within 500 ms that is not on the title
                            // bar unshrinks the original when it is hidden, or forces a
                            // refresh when it is not.
                            if (this.CanDrag()) {
                                base.ResizeMode = ResizeMode.CanResize;
                                if (this.GetWindowLeft() == (int)base.Left && this.GetBriroTixPosition() == (int)base.Top) {
                                    if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                                        sendClick = true;
                                    }
                                    else if (!this.isOverTitleBar && this.clickStopwatch.Elapsed.TotalMilliseconds <= 500.0) {
                                        if (this.GetState().IsOriginalHidden()) {
                                            this.WindowItem.UnshrinkWindow(null, true, true);
                                        }
                                        else {
                                            this.WindowItem.ForceRefresh();
                                        }
                                    }
                                }
                                else {
                                    // After a real drag, the new position becomes the reference
                                    // for the next click test.
                                    this.SetWindowLeft((int)base.Left);
                                    this.SetBriroTix((int)base.Top);
                                }
                            }
                            else if (this.isTextSelecting) {
                                this.isTextSelecting = false;
                            }
                            // In interactive mode with the original hidden, focus goes back
                            // to the original window after every release.
                            if (this.GetState().IsLivePreview() && this.GetState().IsOriginalHidden() && this.GetState().IsInteractive()) {
                                NativeMethods.FocusWindow(this.WindowItem.Handle());
                            }
                            break;
                        case 512:
                            if (this.GetState().IsCropWindowOpen()) {
                                return IntPtr.Zero;
                            }
                            // Hover handlers are only called when the session has some registered.
                            if (this.GetState().HasHoverHandlers()) {
                                this.GetState().OnHoverStarted();
                            }
                            // Any mouse move marks the cursor as over the box until the leave
                            // message clears it.
                            this.SetIsLiveMoving(true);
                            if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                                this.GetState().SetOverlayVisible(false);
                            }
                            // With wParam equal to 1 and dragging allowed, the box is moved with
                            // DragMove, which runs until the button is released. WPF throws
                            // InvalidOperationException if the button is already up, and that
                            // exception is ignored here.
                            if (this.CanDrag() && wParam.ToInt64() == 1L) {
                                if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                                    this.GetState().AutoMover.SetEnabled(false);
                                }
                                try {
                                    this.Activate();
                                    this.DragMove();
                                }
                                catch (InvalidOperationException) {
                                }
                                // After the drag the monitor and bounds are refreshed, and
                                // auto-move is switched back on.
                                this.isDragging = true;
                                this.UpdateCurrentMonitor();
                                this.GetState().OnBoundsChanged();
                                if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                                    this.GetState().AutoMover.SetEnabled(true);
                                }
                            }
                            break;
                        case 675:
                            if (this.GetState().IsCropWindowOpen()) {
                                return IntPtr.Zero;
                            }
                            // On leave, auto-move resumes and hover handlers end. In interactive
                            // mode the big-offset overlay is shown again and the session is told
                            // the mouse left.
                            if (this.GetState().IsAutoMoveEnabled() && this.GetState().AutoMover != null) {
                                this.GetState().AutoMover.SetEnabled(true);
                            }
                            if (this.GetState().HasHoverHandlers()) {
                                this.GetState().OnHoverEnded();
                            }
                            this.SetIsLiveMoving(false);
                            if (this.GetState().IsLivePreview()) {
                                if (this.GetState().IsInteractive()) {
                                    this.GetState().SetOverlayVisible(true);
                                }
                                this.GetState().OnMouseLeft();
                            }
                            break;
                    }
                    // Forwarding needs all of the following: an interactive big-offset box, the
                    // message not consumed by a drag, the box not locked, a last hit test of 1,
                    // and no toolbar popup shown.
                    if (forward && this.GetState().IsLivePreview() && this.GetState().IsInteractive() && !this.GetState().IsCropWindowOpen() && this.lastHitTest == 1 && !ToolBarHoverController.ToolBarPopup().ToolbarShown) {
                        switch (msg) {
                            case 132:
                            case 160:
                            case 161:
                            case 162:
                            case 163:
                            case 164:
                            case 165:
                            case 166:
                            case 167:
                            case 168:
                            case 169:
                            case 172:
                            case 173:
                            case 512:
                            case 513:
                            case 514:
                            case 515:
                            case 516:
                            case 517:
                            case 518:
                            case 519:
                            case 520:
                            case 521:
                            case 522:
                            case 523:
                            case 524:
                            case 525:
                            case 526:
                            case 673:
                                // Maps the cursor to the original window. First the cursor is
                                // turned into a fraction of the box's pixel size. For example,
                                // client point (50, 75) in a 200×150 px box gives 0.25 and 0.5,
                                // which on an uncropped 800×600 target becomes (200, 300) relative
                                // to its rectangle.
                                NativeMethods.NativePoint cursorPoint;
                                NativeMethods.GetCursorPos(out cursorPoint);
                                NativeMethods.ScreenToClient(this.GetWindowHandle(), ref cursorPoint);
                                double relativeX = (double)cursorPoint.X / WpfHelpers.DipsToPixelsX(base.ActualWidth);
                                double relativeY = (double)cursorPoint.Y / WpfHelpers.DipsToPixelsY(base.ActualHeight);
                                NativeMethods.NativeRect targetRect;
                                targetRect = new NativeMethods.NativeRect();
                                NativeMethods.GetWindowRect(this.GetState().GetWindowItem().Handle(), ref targetRect);
                                // With a crop, the fraction is taken of the crop size scaled by
                                // ScaleY and offset by the scaled crop origin. Crop 100..500 by
                                // 50..350 at scale 1.5 with fractions 0.25 and 0.5 gives (150 +
                                // 150, 225 + 75) = (300, 300).
                                if (this.GetState().IsCropped()) {
                                    cursorPoint.X = (int)((double)(this.GetState().GetCropRight() - this.GetState().GetCropLeft()) * this.GetState().GetWindowItem().ScaleY() * relativeX);
                                    cursorPoint.Y = (int)((double)(this.GetState().GetCropBottom() - this.GetState().GetCropTop()) * this.GetState().GetWindowItem().ScaleY() * relativeY);
                                    cursorPoint.X += (int)((double)this.GetState().GetCropLeft() * this.GetState().GetWindowItem().ScaleY());
                                    cursorPoint.Y += (int)((double)this.GetState().GetCropTop() * this.GetState().GetWindowItem().ScaleY());
                                }
                                else {
                                    cursorPoint.X = (int)((double)(targetRect.Right - targetRect.Left) * relativeX);
                                    cursorPoint.Y = (int)((double)(targetRect.Bottom - targetRect.Top) * relativeY);
                                }
                                // The cursor overlay on the shared preview window is placed at the
                                // same fraction of its size. In the cropped case that fraction is
                                // taken against the target rectangle, e.g. 300 of 800 px gives
                                // 0.375 of the width.
                                if (BriroTix.HoverPreviewItem.Instance.ShowMousePreview == true) {
                                    if (this.GetState().IsCropped()) {
                                        BriroTix.HoverPreviewItem.Instance.MousePreview.LeftPadding = BriroTix.HoverPreviewItem.Instance.Width * ((double)cursorPoint.X / (double)(targetRect.Right - targetRect.Left));
                                        BriroTix.HoverPreviewItem.Instance.MousePreview.TopPadding = BriroTix.HoverPreviewItem.Instance.Height * ((double)cursorPoint.Y / (double)(targetRect.Bottom - targetRect.Top));
                                    }
                                    else {
                                        BriroTix.HoverPreviewItem.Instance.MousePreview.LeftPadding = BriroTix.HoverPreviewItem.Instance.Width * relativeX;
                                        BriroTix.HoverPreviewItem.Instance.MousePreview.TopPadding = BriroTix.HoverPreviewItem.Instance.Height * relativeY;
                                    }
                                }
                                // The layout is captured first, because the target point below is
                                // built from RelativeLeft/Top/Width/Height.
                                this.GetState().GetWindowItem().EnsureLayoutCaptured();
                                NativeMethods.NativePoint targetPoint;
                                // Screen point on the original window. When cropped it is the
                                // window's relative origin plus the mapped offset; otherwise it is
                                // the origin plus the fraction of the relative size.
                                targetPoint = new NativeMethods.NativePoint(this.GetState().GetWindowItem().RelativeLeft(), this.GetState().GetWindowItem().RelativeTop());
                                if (this.GetState().IsCropped()) {
                                    targetPoint.X += cursorPoint.X;
                                    targetPoint.Y += cursorPoint.Y;
                                }
                                else {
                                    targetPoint.X += (int)(relativeX * this.GetState().GetWindowItem().RelativeWidth());
                                    targetPoint.Y += (int)(relativeY * this.GetState().GetWindowItem().RelativeHeight());
                                }
                                this.lastTargetX = targetPoint.X;
                                this.lastTargetY = targetPoint.Y;
                                if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                                    // A 522 message always forces an element reload. The callback
                                    // re-applies the cursor on the UI thread at the latest target
                                    // point, which may have moved since the reload began.
                                    if (msg == 522) {
                                        this.elementMapper?.ReloadElements(() => {
                                            base.Dispatcher.BeginInvoke(new Action(() => {
                                                if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                                                    this.UpdateCursorAt(this.lastTargetX, this.lastTargetY);
                                                }
                                            }));
                                        }, true, null);
                                    }
                                    else {
                                        this.UpdateCursorAt(targetPoint.X, targetPoint.Y);
                                        // Other messages update the cursor right away, and start a
                                        // non-forced element reload at most once every 500 ms.
                                        if (this.mapperRefreshStopwatch == null) {
                                            this.mapperRefreshStopwatch = new System.Diagnostics.Stopwatch();
                                        }
                                        if (!this.mapperRefreshStopwatch.IsRunning || this.mapperRefreshStopwatch.Elapsed.TotalMilliseconds >= 500) {
                                            this.elementMapper?.ReloadElements(() => {
                                                base.Dispatcher.BeginInvoke(new Action(() => {
                                                    if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                                                        this.UpdateCursorAt(this.lastTargetX, this.lastTargetY);
                                                    }
                                                }));
                                            }, false, null);
                                            this.mapperRefreshStopwatch.Restart();
                                        }
                                    }
                                }
                                nint targetHandle = this.GetState().GetWindowItem().Handle();
                                // Windows that cover the target point are made to let input
                                // through only when the original window is not hidden, and
                                // only for press, release, 522 messages or synthesized clicks.
                                bool hideCoveringWindows = false;
                                if (!this.GetState().IsOriginalHidden()) {
                                    hideCoveringWindows = sendClick || msg == 513 || msg == 514 || msg == 522;
                                }
                                Dictionary<nint, uint> changedExStyles = new Dictionary<nint, uint>();
                                try {
                                    nint hitWindow;
                                    if (hideCoveringWindows == true) {
                                        // Walks the top-level windows found at the target point.
                                        // Each one that is not the original gets two extra
                                        // extended-style bits, and its old style is recorded. The
                                        // walk stops when the original's root is reached, when
                                        // nothing is found, or when a window already changed comes
                                        // up again, which prevents an endless loop.
                                        while (true) {
                                            nint pointedWindow = NativeMethods.WindowFromPoint(targetPoint);
                                            if (pointedWindow == IntPtr.Zero) {
                                                break;
                                            }
                                            nint rootWindow = NativeMethods.GetAncestor(pointedWindow, 2U);
                                            if (rootWindow == this.WindowItem.Handle() || changedExStyles.ContainsKey(rootWindow)) {
                                                break;
                                            }
                                            uint oldExStyle = NativeMethods.GetWindowLong(rootWindow, -20);
                                            changedExStyles.Add(rootWindow, oldExStyle);
                                            NativeMethods.SetWindowLongPtr(rootWindow, -20, (IntPtr)(long)(oldExStyle | 32U | 524288U));
                                        }
                                        // The point is hit-tested again once the covering windows
                                        // have been changed.
                                        hitWindow = NativeMethods.WindowFromPoint(targetPoint);
                                    }
                                    else if (this.GetState().IsOriginalHidden()) {
                                        hitWindow = NativeMethods.WindowFromPoint(targetPoint);
                                    }
                                    else {
                                        // When the original is not kept visible and nothing was
                                        // changed, the hit test searches the target's child
                                        // windows at the mapped point.
                                        hitWindow = NativeMethods.ChildWindowFromPointEx(targetHandle, cursorPoint, 7U);
                                    }
                                    // The hit window replaces the target only when it is a
                                    // different window whose root ancestor is the target.
                                    if (hitWindow != IntPtr.Zero && hitWindow != targetHandle && NativeMethods.GetAncestor(hitWindow, 2U) == targetHandle) {
                                        targetHandle = hitWindow;
                                    }
                                    // A 522 message carries the screen point. Every other message
                                    // gets the point converted to the hit window's client
                                    // coordinates.
                                    if (msg == 522) {
                                        lParam = NativeMethods.MakeLParam(targetPoint.X, targetPoint.Y);
                                    }
                                    else {
                                        cursorPoint.X = targetPoint.X;
                                        cursorPoint.Y = targetPoint.Y;
                                        NativeMethods.ScreenToClient(targetHandle, ref cursorPoint);
                                        lParam = NativeMethods.MakeLParam(cursorPoint.X, cursorPoint.Y);
                                    }
                                    // The receiving window is brought to the foreground before the
                                    // message is delivered.
                                    if (targetHandle != NativeMethods.GetForegroundWindow()) {
                                        NativeMethods.SetForegroundWindow(targetHandle);
                                    }
                                    if (changedExStyles.Any()) {
                                        // The handle that GetWindow returns for the original is
                                        // remembered, so after delivery the original can be placed
                                        // after it again.
                                        nint nextWindow = NativeMethods.GetWindow(this.WindowItem.Handle(), 2U);
                                        Dictionary<nint, uint> exStylesToRestore = changedExStyles.ToDictionary(x => x.Key, x => x.Value);
                                        // The local dictionary is emptied so the finally block
                                        // does not restore the styles early. The copied styles are
                                        // instead restored by the watcher-thread helper, through
                                        // the delegate passed to it.
                                        changedExStyles.Clear();
                                        ActionQueue.QueueManager.StartWatcherThread(() => {
                                            if (sendClick) {
                                                // Delivery here is synchronous with a 2000 ms
                                                // timeout, so it runs on a watcher thread and not on
                                                // the UI thread.
                                                ShrinkBoxWindow.SendClick(targetHandle, wParam, lParam);
                                            }
                                            else {
                                                WindowNative.SendMessageWithTimeout(targetHandle, msg, wParam, lParam, 2000U);
                                            }
                                            if (nextWindow != IntPtr.Zero) {
                                                WindowNative.PlaceAfterIfChanged(this.WindowItem.Handle(), nextWindow);
                                            }
                                        }, "VCDHF", () => ShrinkBoxWindow.RestoreExStyles(exStylesToRestore), 4000, true);
                                    }
                                    else if (sendClick) {
                                        // A synthesized click also runs on a watcher thread,
                                        // because SendClick sleeps between press and release.
                                        ActionQueue.QueueManager.StartWatcherThread(() => ShrinkBoxWindow.SendClick(targetHandle, wParam, lParam), "5SV7L", null, 4000, true);
                                    }
                                    else {
                                        // Plain forwarding posts the message and returns at once.
                                        NativeMethods.PostMessage(targetHandle, msg, wParam, lParam);
                                    }
                                }
                                finally {
                                    // Restores any styles that were not handed to the watcher
                                    // thread, including when an exception occurs.
                                    ShrinkBoxWindow.RestoreExStyles(changedExStyles);
                                }
                                break;
                            case 256:
                            case 257:
                                // Key messages are posted unchanged to the original window; no
                                // coordinate mapping applies to them.
                                NativeMethods.PostMessage(this.GetState().GetWindowItem().Handle(), msg, wParam, lParam);
                                break;
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sends a press and then a release to the same window with the same wParam and lParam, 50
        /// ms apart. Each send waits up to 2000 ms, so this blocks its thread for at least 50 ms.
        /// </summary>
        private static void SendClick(nint hwnd, nint wParam, nint lParam) {
            WindowNative.SendMessageWithTimeout(hwnd, 513, wParam, lParam, 2000U);
            System.Threading.Thread.Sleep(50);
            WindowNative.SendMessageWithTimeout(hwnd, 514, wParam, lParam, 2000U);
        }

        /// <summary>
        /// Writes each recorded extended style back to its window. An empty dictionary does
        /// nothing.
        /// </summary>
        private static void RestoreExStyles(Dictionary<nint, uint> ex_styles) {
            foreach (KeyValuePair<nint, uint> entry in ex_styles) {
                NativeMethods.SetWindowLongPtr(entry.Key, -20, (IntPtr)(long)entry.Value);
            }
        }

        private bool OnIconicThumbnailRequested(nint iconicThumbnailRequestData) {
            // The requested thumbnail size is packed into lParam, with the width in the high word
            // and the height in the low word. If either is zero, nothing is drawn and the request
            // stays unhandled.
            int maxWidth = NativeMethods.HiWord(iconicThumbnailRequestData);
            int maxHeight = NativeMethods.LoWord(iconicThumbnailRequestData);
            if (maxWidth <= 0 || maxHeight <= 0) {
                return false;
            }
            nint hBitmap = IntPtr.Zero;
            System.Drawing.Bitmap bitmap = null;
            System.Drawing.Bitmap scaledBitmap = null;
            try {
                // The original is captured live when possible and cropped with the DWM offset fix
                // added to the crop origin. For example, crop left 100 with fix 8 starts at x 108
                // and is right − left wide. The uncropped capture is disposed as soon as the crop
                // exists.
                if (this.CanCaptureLive()) {
                    bitmap = ImageCapture.CaptureWindow(this.WindowItem.Handle());
                    if (bitmap == null) {
                        return false;
                    }
                    if (this.GetState().IsCropped()) {
                        System.Drawing.Bitmap uncropped = bitmap;
                        bitmap = ImageCapture.CropBitmap(uncropped, this.GetState().GetCropLeft() + this.DwmCropLeftOffsetFix, this.GetState().GetCropTop() + this.DwmCropTopOffsetFix, this.GetState().GetCropRight() - this.GetState().GetCropLeft(), this.GetState().GetCropBottom() - this.GetState().GetCropTop());
                        uncropped.Dispose();
                    }
                    scaledBitmap = new System.Drawing.Bitmap(bitmap, maxWidth, maxHeight);
                }
                else {
                    // The fallback is the snapshot taken when the box was minimized, stretched to
                    // the requested size.
                    scaledBitmap = new System.Drawing.Bitmap(this.minimizedSnapshot, maxWidth, maxHeight);
                }
                // GDI bitmap handle handed to DWM. The finally block deletes it together with both
                // managed bitmaps, on every path.
                hBitmap = scaledBitmap.GetHbitmap();
                if (hBitmap == IntPtr.Zero) {
                    return false;
                }
                // A non-zero HRESULT is only logged, and the request still counts as handled.
                int result = NativeMethods.DwmSetIconicThumbnail(this.GetWindowHandle(), hBitmap, 1U);
                if (result != 0) {
                    ShrinkBoxWindow.Logger.WarnMessage(string.Format("DwmSetIconicThumbnail failed: 0x{0:X8}", result));
                }
            }
            finally {
                if (hBitmap != IntPtr.Zero) {
                    NativeMethods.DeleteObject(hBitmap);
                }
                bitmap?.Dispose();
                scaledBitmap?.Dispose();
                // When live capture is possible, the iconic bitmaps are invalidated, so a later
                // request captures afresh instead of reusing this image.
                if (this.CanCaptureLive()) {
                    NativeMethods.DwmInvalidateIconicBitmaps(this.GetWindowHandle());
                }
            }
            return true;
        }

        /// <summary>
        /// Same flow as the thumbnail handler, but the bitmap is sized to the frame bounds recorded
        /// in EnterPipMode, and the crop uses the live-preview variant.
        /// </summary>
        private bool OnLivePreviewRequested() {
            if (this.livePreviewWidth <= 0 || this.livePreviewHeight <= 0) {
                return false;
            }
            nint hBitmap = IntPtr.Zero;
            System.Drawing.Bitmap bitmap = null;
            System.Drawing.Bitmap scaledBitmap = null;
            try {
                if (this.CanCaptureLive()) {
                    bitmap = ImageCapture.CaptureWindow(this.WindowItem.Handle());
                    if (bitmap == null) {
                        return false;
                    }
                    if (this.GetState().IsCropped()) {
                        System.Drawing.Bitmap uncropped = bitmap;
                        bitmap = ImageCapture.CropBitmapForLivePreview(uncropped, this.GetState().GetCropLeft() + this.DwmCropLeftOffsetFix, this.GetState().GetCropTop() + this.DwmCropTopOffsetFix, this.GetState().GetCropRight() - this.GetState().GetCropLeft(), this.GetState().GetCropBottom() - this.GetState().GetCropTop());
                        uncropped.Dispose();
                    }
                    scaledBitmap = new System.Drawing.Bitmap(bitmap, this.livePreviewWidth, this.livePreviewHeight);
                }
                else {
                    scaledBitmap = new System.Drawing.Bitmap(this.minimizedSnapshot, this.livePreviewWidth, this.livePreviewHeight);
                }
                hBitmap = scaledBitmap.GetHbitmap();
                if (hBitmap == IntPtr.Zero) {
                    return false;
                }
                // No offset point and no flags are passed with the live-preview bitmap.
                int result = NativeMethods.DwmSetIconicLivePreviewBitmap(this.GetWindowHandle(), hBitmap, IntPtr.Zero, 0U);
                if (result != 0) {
                    ShrinkBoxWindow.Logger.WarnMessage(string.Format("DwmSetIconicLivePreviewBitmap failed: 0x{0:X8}, pipSize={1}x{2}", result, this.livePreviewWidth, this.livePreviewHeight));
                }
            }
            finally {
                if (hBitmap != IntPtr.Zero) {
                    NativeMethods.DeleteObject(hBitmap);
                }
                bitmap?.Dispose();
                scaledBitmap?.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Resizing is disabled for the length of the press so a drag cannot turn into a resize;
        /// the release handler turns it back on. The position and click timer are recorded for the
        /// click test on release.
        /// </summary>
        private void BeginDrag() {
            base.ResizeMode = ResizeMode.NoResize;
            this.SetWindowLeft((int)base.Left);
            this.SetBriroTix((int)base.Top);
            this.clickStopwatch.Restart();
        }

        /// <summary>
        /// Only sets up defaults here; the native handle, hook and thumbnail are created later by
        /// ShowShrinkBox.
        /// </summary>
        public ShrinkBoxWindow(PipSession session) {
            this.thumbnailHandle = IntPtr.Zero;
            this.clickStopwatch = new System.Diagnostics.Stopwatch();
            this.widthToHeightRatio = 1.0;
            this.heightToWidthRatio = 1.0;
            this.lastHitTest = 1;
            this.mapperRefreshStopwatch = new System.Diagnostics.Stopwatch();
            this.titleBarHandle = IntPtr.Zero;
            this.monitorInfo = new NativeMethods.MonitorInfo();
            this.titleBarTimer = new DispatcherTimer();
            this.windowHandle = IntPtr.Zero;
            ShellApplication.GetAppInstance().SetDefinedLanguage(false);
            this.InitializeComponent();
            this.defaultIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/toolbar_ui/default/pip.png"));
            // If the configured default size is smaller than either designed dimension, the box
            // becomes a square of that size. For example, a setting of 300 with a designed 400×250
            // gives 300×300.
            if ((double)BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize < base.Width || (double)BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize < base.Height) {
                base.Width = base.Height = (double)BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize;
            }
            this.session = session;
            // The window icon is only shown when the title bar is enabled or pinned.
            if (session.IsTitleBarEnabled() || session.IsTitleBarPinned()) {
                this.ShowWindowIcon();
            }
            // The timer fires once per start, 500 ms later, because its tick handler stops it.
            this.titleBarTimer.Tick += new EventHandler(this.OnTitleBarTimerTick);
            this.titleBarTimer.Interval = TimeSpan.FromMilliseconds(500.0);
        }

        /// <summary>
        /// Refreshes the title bar icon, and also the taskbar icon while minimized, for example
        /// after the crop state changes.
        /// </summary>
        public void RefreshIcon() {
            if (this.GetState().IsTitleBarEnabled() || this.GetState().IsTitleBarPinned()) {
                this.ShowWindowIcon();
            }
            if (this.WindowState == WindowState.Minimized) {
                base.Icon = this.GetMinimizedIcon();
            }
        }

        /// <summary>
        /// Does nothing while the original has no image. A cropped box shows the original's icon
        /// with the crop badge on it.
        /// </summary>
        private void ShowWindowIcon() {
            if (this.WindowItem.ImageSource() == null) {
                return;
            }
            this.WindowIcon.Visibility = Visibility.Visible;
            this.WindowIcon.Source = this.GetState().IsCropped() ? this.GetCropIcon() : this.WindowItem.ImageSource();
        }

        private ImageSource GetPipIcon() {
            return this.GetOverlayIcon(ref this.pipIcon, "pack://application:,,,/Resources/toolbar_ui/default/pip.png");
        }

        private ImageSource GetCropIcon() {
            return this.GetOverlayIcon(ref this.cropIcon, "pack://application:,,,/Resources/toolbar_ui/default/crop.png");
        }

        /// <summary>
        /// Builds the original's icon with the given badge drawn over it, once per cache field. If
        /// the original has no image yet, null is returned and nothing is cached, so a later call
        /// tries again.
        /// </summary>
        private ImageSource GetOverlayIcon(ref ImageSource buffer, string path) {
            if (buffer != null) {
                return buffer;
            }
            ImageSource windowImage = this.WindowItem.ImageSource();
            if (windowImage == null) {
                return windowImage;
            }
            BitmapImage overlayImage = new BitmapImage(new Uri(path));
            buffer = ImageCapture.OverlayIcon(this.WindowItem.ImageSource(), overlayImage);
            return buffer;
        }

        /// <summary>
        /// A box that is not topmost is activated once it has loaded.
        /// </summary>
        private void OnBoxLoaded(object sender, RoutedEventArgs e) {
            if (base.Topmost == false) {
                base.Activate();
            }
        }

        private void OnBoxClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            this.DisposeSnapshot();
        }

        /// <summary>
        /// Puts the original's handle on the box as a named window property, so the pair can be
        /// looked up from the box's handle with GetParentWindowProperty.
        /// </summary>
        private void SetParentWindowProperty() {
            NativeMethods.SetProp(this.GetWindowHandle(), "PROP_BRIROTIX_PARENT_WIN_HWND", this.WindowItem.Handle());
        }

        public static nint GetParentWindowProperty(nint hwndPiP) {
            return NativeMethods.GetProp(hwndPiP, "PROP_BRIROTIX_PARENT_WIN_HWND");
        }

        public void TryShowTitleBar() {
            if (this.GetState().IsTitleBarPinned()) {
                this.ShowTitleBar();
            }
        }

        public void OnTitleBarExit() {
            this.HideTitleBar();
        }

        public void ShowTitleBarIfEnabled() {
            if (!this.GetState().IsTitleBarEnabled()) {
                return;
            }
            this.ShowTitleBar();
        }

        public void OnPreviewExit() {
            this.HideTitleBar();
        }

        /// <summary>
        /// Only measures when the popup width is automatic (NaN). The measurement is queued at idle
        /// priority, so it reads the popup's pixel width after it has been laid out.
        /// </summary>
        private void MeasureTitleBarWidth() {
            if (!double.IsNaN(this.TitleBarPopup.Width)) {
                return;
            }
            ActionQueue.QueueManager.EnsureRunInUiThread(delegate {
                if (this.titleBarHandle == IntPtr.Zero) {
                    return;
                }
                NativeMethods.NativeRect titleBarRect;
                titleBarRect = new NativeMethods.NativeRect();
                NativeMethods.GetWindowRect(this.titleBarHandle, ref titleBarRect);
                this.titleBarWidth = titleBarRect.Right - titleBarRect.Left;
            }, "65341", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Does nothing while a context submenu is open. Otherwise it hides overlays, opens the
        /// popup with the current title and orders the popup after the box.
        /// </summary>
        private void ShowTitleBar() {
            if (this.titleBarTimer.IsEnabled) {
                this.titleBarTimer.Stop();
            }
            if (this.contextMenuController?.ShrinkContextMenu.IsSubmenuOpen == true) {
                return;
            }
            ToolBarHoverController.ResetHover();
            string title = this.GetState().GetWindowItem().GetTitle();
            this.TitleBarPopup.IsOpen = true;
            this.WindowName.Text = title;
            this.WindowName.ToolTip = title;
            // The popup's handle comes from its HwndSource. If none exists, the z-order and width
            // steps are skipped.
            this.titleBarHandle = (((PresentationSource.FromVisual(this.TitleBarPopup.Child) as HwndSource) != null) ? ((PresentationSource.FromVisual(this.TitleBarPopup.Child) as HwndSource).Handle) : (IntPtr.Zero));
            if (this.titleBarHandle == IntPtr.Zero) {
                return;
            }
            WindowNative.PlaceAfterIfChanged(this.titleBarHandle, this.GetWindowHandle());
            this.MeasureTitleBarWidth();
        }

        /// <summary>
        /// Closing also stops the timer, so a pending tick cannot reopen the bar.
        /// </summary>
        private void HideTitleBar() {
            this.TitleBarPopup.IsOpen = false;
            this.titleBarTimer.Stop();
        }

        /// <summary>
        /// Called from the timer. It does nothing during a drag or resize, opens the bar when the
        /// cursor is over the box, and hides it otherwise.
        /// </summary>
        private void UpdateTitleBarVisibility() {
            if (this.isWindowChanging || this.isDragging) {
                return;
            }
            if (WindowManager.CursorTracker.GetHoveredWindow() == this.GetWindowHandle()) {
                if (!this.TitleBarPopup.IsOpen) {
                    this.ShowTitleBar();
                }
            }
            else {
                this.HideTitleBar();
            }
        }

        /// <summary>
        /// Sets the box cursor to that of the mapped element at the point, or to the arrow if there
        /// is none. If the mapper throws, the failure is logged and the overlay is left unchanged;
        /// otherwise the overlay copies the cursor while the mouse preview is shown.
        /// </summary>
        private void UpdateCursorAt(int x, int y) {
            if (this.elementMapper != null) {
                try {
                    MappedElement element = this.elementMapper.GetElementAt(x, y);
                    this.Cursor = element != null ? element.GetCursor() : Cursors.Arrow;
                }
                catch (Exception exception) {
                    ShrinkBoxWindow.Logger.WarnMessage("Failure in elementsMapper.GetPIPElementFromPoint(point.X, point.Y). Error: " + exception.Message);
                    return;
                }
            }
            if (BriroTix.HoverPreviewItem.Instance.ShowMousePreview == false) {
                return;
            }
            BriroTix.HoverPreviewItem.Instance.MousePreview.SetCurrentCursor(this.Cursor);
        }

        /// <summary>
        /// Drops the mapper refresh stopwatch along with the dynamic cursor.
        /// </summary>
        private void UseStaticCursor() {
            this.Cursor = Cursors.Arrow;
            this.mapperRefreshStopwatch?.Stop();
            this.mapperRefreshStopwatch = null;
        }

        /// <summary>
        /// The element mapper is created once, on first use, and then reused.
        /// </summary>
        private void UseDynamicCursor() {
            if (this.elementMapper == null) {
                this.elementMapper = this.GetState().GetElementMapper();
            }
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Dynamic cursors are only used for the big-offset preview. If creating the mapper throws,
        /// the user is notified and the static arrow is used instead.
        /// </summary>
        public void RefreshCursor() {
            if (this.GetState().IsInteractive()) {
                try {
                    this.UseDynamicCursor();
                }
                catch (Exception exception) {
                    ShrinkBoxWindow.Logger.ErrorAndNotify("Failed to enable dynamic mouse cursor. Using static cursor instead. Error: " + exception.Message, false);
                    ShellApplication.GetNotifier().ShowError(ShrinkBoxWindow.Logger.GetLastMessage(), null, null, default(TimeSpan?), false);
                    this.UseStaticCursor();
                }
            }
            else {
                this.UseStaticCursor();
            }
        }

        public void SetHandCursor() {
            this.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Any monitor change re-applies the thumbnail properties; the rectangle passed in is not
        /// used.
        /// </summary>
        public void OnMonitorRectChanged(NativeMethods.NativeRect uownedWindowRect) {
            this.UpdateThumbnail(false, false);
        }

        public void OnSizeChanged() {
            this.SetRatios(base.Width, base.Height);
        }

        /// <summary>
        /// For example, 400×250 gives 1.6 and 0.625, which the aspect-locked sizing branch in
        /// WndProc uses.
        /// </summary>
        public void SetRatios(double width, double height) {
            this.widthToHeightRatio = width / height;
            this.heightToWidthRatio = height / width;
        }

        /// <summary>
        /// Shows the box at the given DIP bounds and registers the thumbnail. On any failure the
        /// box is hidden again, and the reason is returned in errorMessage.
        /// </summary>
        public bool ShowShrinkBox(double left, double top, double width, double height, out string errorMessage) {
            ShrinkBoxWindow.Logger.Info("Showing shrink box");
            // One-time native setup on the first show: create the handle, publish the parent
            // property when an IPC client exists, hook WndProc and add the extended-style bits.
            if (this.GetWindowHandle() == IntPtr.Zero) {
                this.SetWindowHandle(new WindowInteropHelper(this).EnsureHandle());
                if (ShellApplication.HasIpcClient()) {
                    this.SetParentWindowProperty();
                }
                HwndSource.FromHwnd(this.GetWindowHandle())?.AddHook(new HwndSourceHook(this.WndProc));
                this.exStyle = WindowNative.GetWindowExStyle(this.GetWindowHandle());
                // The added bits include 128, which EnterPipMode clears and OnBoxStateChanged sets
                // again.
                this.exStyle |= 134217856U;
                WindowNative.SetWindowExStyle(this.GetWindowHandle(), this.exStyle);
                NativeMethods.NativeRect boxRect;
                boxRect = new NativeMethods.NativeRect();
                NativeMethods.GetWindowRect(this.GetWindowHandle(), ref boxRect);
                this.initialWidth = boxRect.Right - boxRect.Left;
            }
            base.Width = width;
            base.Height = height;
            base.Left = left;
            base.Top = top;
            this.SetWindowLeft((int)left);
            this.SetBriroTix((int)top);
            this.SetWindowWidth((int)width);
            this.SetWindowHeight((int)height);
            this.OnSizeChanged();
            // The original's opacity is copied onto the box only when syncing is on and the
            // original has opacity enabled.
            if (this.GetState().IsOpacitySynced() && this.WindowItem.IsOpacityEnabled()) {
                WindowNative.SetWindowOpacity(this.GetWindowHandle(), this.WindowItem.OpacityLevel());
            }
            base.Show();
            if (this.UpdateCurrentMonitor() == false) {
                this.HideShrinkBox();
                errorMessage = "UpdateCurrentRectAndMonitor() failed";
                return false;
            }
            // The cached size switches from the requested DIPs to the actual pixel rectangle
            // measured after showing.
            this.SetWindowWidth(this.windowRect.Right - this.windowRect.Left);
            this.SetWindowHeight(this.windowRect.Bottom - this.windowRect.Top);
            if (this.RegisterThumbnail(out errorMessage) == false) {
                this.HideShrinkBox();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hiding a visible box also closes the shared hover preview.
        /// </summary>
        public void HideShrinkBox() {
            if (base.IsVisible) {
                BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
            }
            base.Hide();
        }

        /// <summary>
        /// Unregisters the thumbnail and removes the hook before closing, so no handler runs
        /// against a released registration.
        /// </summary>
        public void Close() {
            if (this.thumbnailHandle != IntPtr.Zero) {
                NativeMethods.DwmUnregisterThumbnail(this.thumbnailHandle);
                this.thumbnailHandle = IntPtr.Zero;
            }
            if (this.GetWindowHandle() != IntPtr.Zero) {
                HwndSource.FromHwnd(this.GetWindowHandle())?.RemoveHook(new HwndSourceHook(this.WndProc));
            }
            BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
            this.contextMenuController?.Close();
            base.Close();
        }

        /// <summary>
        /// Registers a thumbnail of the original into this box. For a cropped box the anchor is
        /// updated first, because the crop source rectangle depends on the window offsets.
        /// </summary>
        private bool RegisterThumbnail(out string errorMessage) {
            errorMessage = null;
            if (this.thumbnailHandle != IntPtr.Zero) {
                NativeMethods.DwmUnregisterThumbnail(this.thumbnailHandle);
                this.thumbnailHandle = IntPtr.Zero;
            }
            int result = NativeMethods.DwmRegisterThumbnail(this.GetWindowHandle(), this.GetState().GetWindowItem().Handle(), out this.thumbnailHandle);
            if (result != 0) {
                errorMessage = "DwmRegisterThumbnail failed with error " + result.ToString();
                return false;
            }
            if (this.GetState().IsCropped()) {
                this.GetState().GetWindowItem().UpdateAnchorPosition();
            }
            int updateError;
            if (this.UpdateThumbnailProperties(out updateError, false, false) == false) {
                errorMessage = "DwmUpdateThumbnailProperties failed with error " + updateError.ToString();
                return false;
            }
            return true;
        }

        public bool UpdateThumbnail(bool forceRegenerate = false, bool forceNotCrop = false) {
            int dwmError;
            return this.UpdateThumbnailProperties(out dwmError, forceRegenerate, forceNotCrop);
        }

        /// <summary>
        /// Re-applies the thumbnail placement. With forceRegenerate the registration is replaced
        /// first. forceNotCrop shows the whole original even while a crop is set.
        /// </summary>
        public bool UpdateThumbnailProperties(out int dwmerror, bool forceRegenerate = false, bool forceNotCrop = false) {
            dwmerror = 0;
            if (this.thumbnailHandle == IntPtr.Zero) {
                return true;
            }
            if (forceRegenerate) {
                NativeMethods.DwmUnregisterThumbnail(this.thumbnailHandle);
                int result = NativeMethods.DwmRegisterThumbnail(this.GetWindowHandle(), this.GetState().GetWindowItem().Handle(), out this.thumbnailHandle);
                if (result != 0) {
                    dwmerror = result;
                    ShrinkBoxWindow.Logger.ErrorAndNotify(string.Format("DwmRegisterThumbnail failed with error {0}", result), false);
                    return false;
                }
            }
            // The destination runs from (1, 1) to the box size minus one DIP, converted to pixels
            // and rounded. For example, 200 DIP at 150% scaling gives a right edge of round(298.5)
            // = 299.
            NativeMethods.ThumbnailProperties properties = new NativeMethods.ThumbnailProperties {
                Flags = 29,
                Destination = new NativeMethods.NativeRect(1, 1, (int)Math.Round(WpfHelpers.DipsToPixelsX(base.Width - 1.0)), (int)Math.Round(WpfHelpers.DipsToPixelsY(base.Height - 1.0))),
                Opacity = 255,
                Visible = true,
                SourceClientAreaOnly = false
            };
            // The crop adds flag 2 and a source rectangle made of the window offset plus the crop.
            // For example, offset 8 with crop 100..500 gives source x 108..508.
            if (this.GetState().IsCropped() && forceNotCrop == false) {
                properties.Flags |= 2;
                properties.Source = new NativeMethods.NativeRect(this.GetState().GetWindowItem().OffsetX() + this.GetState().GetCropLeft(), this.GetState().GetWindowItem().OffsetY() + this.GetState().GetCropTop(), this.GetState().GetWindowItem().OffsetX() + this.GetState().GetCropRight(), this.GetState().GetWindowItem().OffsetY() + this.GetState().GetCropBottom());
            }
            dwmerror = NativeMethods.DwmUpdateThumbnailProperties(this.thumbnailHandle, ref properties);
            return dwmerror == 0;
        }

        /// <summary>
        /// Reads the box rectangle and resolves the nearest monitor with its info. The return value
        /// is false when the rectangle or the monitor info cannot be read.
        /// </summary>
        public bool UpdateCurrentMonitor() {
            if (!NativeMethods.GetWindowRect(this.GetWindowHandle(), ref this.windowRect)) {
                return false;
            }
            this.CurrentMonitorHandle = NativeMethods.MonitorFromRect(ref this.windowRect, NativeMethods.MonitorDefault.DefaultToNearest);
            bool resolved = this.CurrentMonitorHandle != IntPtr.Zero && NativeMethods.GetMonitorInfo(this.CurrentMonitorHandle, this.monitorInfo);
            this.SetIsMonitorResolved(true);
            return resolved;
        }

        /// <summary>
        /// Applies size limits at the current position through ClampBounds.
        /// </summary>
        public void SetSizeLimits(double? width, double? height) {
            this.ClampBounds(base.Left, base.Top, width, height);
        }

        /// <summary>
        /// Fits the requested bounds onto the box's monitor in DIPs. A dimension larger than the
        /// monitor scales both dimensions down and moves the box to that monitor edge. For example,
        /// 800×1200 on a 1920×1080 monitor becomes 720×1080 at the top. The position is then pulled
        /// inside the monitor, e.g. x 1500 with width 720 becomes 1200.
        /// </summary>
        public void ClampBounds(double x, double y, double? width, double? height) {
            this.UpdateCurrentMonitor();
            int monitorLeft = 0;
            int monitorTop = 0;
            int monitorRight = 0;
            int monitorBottom = 0;
            int monitorWidth = 0;
            int monitorHeight = 0;
            if (this.GetIsMonitorResolved()) {
                monitorLeft = (int)WpfHelpers.ToDipX(this.monitorInfo.Monitor.Left);
                monitorTop = (int)WpfHelpers.ToDipY(this.monitorInfo.Monitor.Top);
                monitorRight = (int)WpfHelpers.ToDipX(this.monitorInfo.Monitor.Right);
                monitorBottom = (int)WpfHelpers.ToDipY(this.monitorInfo.Monitor.Bottom);
                monitorWidth = monitorRight - monitorLeft;
                monitorHeight = monitorBottom - monitorTop;
            }
            if (this.GetIsMonitorResolved()) {
                if (height > (double)monitorHeight) {
                    y = (double)monitorTop;
                    double scale = (double)monitorHeight / height.Value;
                    if (!width.HasValue) {
                        width = base.Width;
                    }
                    width *= scale;
                    height *= scale;
                }
                if (width > (double)monitorWidth) {
                    x = (double)monitorLeft;
                    double scale = (double)monitorWidth / width.Value;
                    width *= scale;
                    if (!height.HasValue) {
                        height = base.Height;
                    }
                    height *= scale;
                }
            }
            // If the monitor was not resolved, the bounds stay at zero, so only negative positions
            // are corrected.
            if (x < (double)monitorLeft) {
                x = (double)monitorLeft;
            }
            if (y < (double)monitorTop) {
                y = (double)monitorTop;
            }
            if (this.GetIsMonitorResolved()) {
                if (width.HasValue && x + (double)(int)width.Value > (double)monitorRight) {
                    x = (double)monitorRight - (double)(int)width.Value;
                }
                if (height.HasValue && y + (double)(int)height.Value > (double)monitorBottom) {
                    y = (double)monitorBottom - (double)(int)height.Value;
                }
            }
            base.Left = x;
            base.Top = y;
            // If both sizes are known, a size below the minimum scales both up by the same factor.
            // For example, width 100 with MinWidth 150 scales by 1.5, which keeps the aspect
            // ratio.
            if (width.HasValue && height.HasValue) {
                if (base.MinWidth > 0.0 && width < base.MinWidth) {
                    double scale = base.MinWidth / width.Value;
                    width *= scale;
                    height *= scale;
                }
                if (base.MinHeight > 0.0 && height < base.MinHeight) {
                    double scale = base.MinHeight / height.Value;
                    width *= scale;
                    height *= scale;
                }
            }
            if (width.HasValue) {
                base.Width = width.Value;
            }
            if (height.HasValue) {
                base.Height = height.Value;
            }
            this.GetState().OnBoundsChanged();
        }

        /// <summary>
        /// Every resize re-applies the thumbnail, notifies the session, and moves the anchor for a
        /// cropped box.
        /// </summary>
        private void OnBoxSizeChanged(object sender, SizeChangedEventArgs e) {
            this.UpdateThumbnail(false, false);
            this.GetState().UpdatePipGeometry();
            if (this.GetState().IsCropped()) {
                this.WindowItem.UpdateAnchorPosition();
            }
        }

        private void OnBoxMouseEnter(object sender, MouseEventArgs e) {
            this.GetState().NotifyUserActivity();
            this.ShowHoverPreview();
            this.StartHoverTimerIfNeeded();
        }

        /// <summary>
        /// Opens the shared enlarged preview on hover. It is skipped when a submenu is open, when
        /// the box is locked, when the original has the minimize style, or when neither hover
        /// preview nor mouse preview is enabled.
        /// </summary>
        private void ShowHoverPreview() {
            if (this.contextMenuController?.ShrinkContextMenu.IsSubmenuOpen == true) {
                return;
            }
            if ((!BriroTix.Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover && !this.GetState().IsInteractReadMode()) || this.GetState().IsCropWindowOpen()) {
                return;
            }
            if (WindowNative.HasMinimizeStyle(this.WindowItem.Handle())) {
                return;
            }
            int maxSize;
            int previewSize;
            // In mouse-preview mode the preview is at least 1024 and the size threshold at least
            // 340. Otherwise both come straight from the settings.
            if (this.GetState().IsInteractive() && this.GetState().IsInteractReadMode() == true) {
                previewSize = BriroTix.Settings.Instance.Features.Shrink.ShrinkHoverPreviewSize;
                if (previewSize < 1024) {
                    previewSize = 1024;
                }
                maxSize = ((BriroTix.Settings.Instance.Features.Shrink.MaximumSizeForHoverPreview > 340) ? BriroTix.Settings.Instance.Features.Shrink.MaximumSizeForHoverPreview : 340);
            }
            else {
                maxSize = BriroTix.Settings.Instance.Features.Shrink.MaximumSizeForHoverPreview;
                previewSize = BriroTix.Settings.Instance.Features.Shrink.ShrinkHoverPreviewSize;
            }
            // The preview appears only when the box is at most the threshold in width or in
            // height. For example, a 300×500 box with threshold 340 qualifies.
            if (base.Width <= (double)maxSize || base.Height <= (double)maxSize) {
                BriroTix.HoverPreviewItem.Instance.DwmPreviewShow(this, previewSize);
            }
        }

        /// <summary>
        /// For an unpinned bar, the timer stops if the bar is open; otherwise it starts, and its
        /// tick then decides visibility.
        /// </summary>
        public void StartHoverTimerIfNeeded() {
            if ((this.GetState().IsTitleBarEnabled() || this.GetState().IsCropWindowOpen()) && !this.GetState().IsTitleBarPinned()) {
                if (this.TitleBarPopup.IsOpen) {
                    this.titleBarTimer.Stop();
                }
                else {
                    this.titleBarTimer.Start();
                }
            }
        }

        /// <summary>
        /// The preview closes on leave only if the cursor has really moved off the box; the tracker
        /// is refreshed first so that check is current.
        /// </summary>
        private void OnBoxMouseLeave(object sender, MouseEventArgs e) {
            if (BriroTix.Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover && BriroTix.HoverPreviewItem.Instance.ShowMousePreview == true) {
                WindowManager.CursorTracker.Refresh();
                if (WindowManager.CursorTracker.GetWindowUnderCursor() != this.GetWindowHandle()) {
                    BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
                }
            }
            this.RestartHoverTimer();
        }

        public void RestartHoverTimer() {
            if ((this.GetState().IsTitleBarEnabled() || this.GetState().IsCropWindowOpen()) && !this.GetState().IsTitleBarPinned()) {
                this.titleBarTimer.Start();
            }
        }

        /// <summary>
        /// The context menu controller is created on first use, and any open preview closes before
        /// the menu shows.
        /// </summary>
        private void ShowContextMenu() {
            if (this.contextMenuController == null) {
                this.contextMenuController = new ShrinkBoxContextMenu(this.GetState());
            }
            if (BriroTix.HoverPreviewItem.Instance.IsShown == true) {
                BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
            }
            this.contextMenuController.ShowContextMenu();
        }

        /// <summary>
        /// The tick re-evaluates title bar visibility once, then stops the timer.
        /// </summary>
        private void OnTitleBarTimerTick(object sender, EventArgs e) {
            this.UpdateTitleBarVisibility();
            this.titleBarTimer.Stop();
        }

        /// <summary>
        /// A cropped box uses the crop badge and an uncropped one uses the picture-in-picture
        /// badge. If the original has no icon, the default image is used.
        /// </summary>
        private ImageSource GetMinimizedIcon() {
            ImageSource icon = this.GetState().IsCropped() ? this.GetCropIcon() : this.GetPipIcon();
            if (icon != null) {
                return icon;
            }
            return this.defaultIcon;
        }

        /// <summary>
        /// Sets a per-pair app id on the box's taskbar entry, made from this process id and the
        /// original's process id, e.g. "1200_3400". The flag prevents setting it twice, and a
        /// failure is reported and retried on the next call.
        /// </summary>
        private void EnsureAppUserModelId() {
            if (this.isAppIdSet) {
                return;
            }
            if (!WindowNative.SetAppUserModelId(this.GetWindowHandle(), string.Format("{0}_{1}", ShellApplication.GetProcessId(), this.WindowItem.ProcessId()))) {
                ShrinkBoxWindow.Logger.ErrorAndNotify("Failed to init user mode app id for " + this.WindowItem.DescribeWithHandle(), false);
                return;
            }
            this.isAppIdSet = true;
        }

        /// <summary>
        /// Turns the box into a minimized taskbar entry that stands for the original. The title and
        /// icon come from the original, style bit 128 is cleared and the taskbar button is shown.
        /// </summary>
        public void EnterPipMode() {
            ShrinkBoxWindow.Logger.Info("Setting minimize state while active for window " + this.WindowItem.DescribeWithHandle());
            if (this.TitleBarPopup.IsOpen) {
                this.HideTitleBar();
            }
            base.Title = this.GetState().GetWindowItem().GetTitle();
            this.exStyle = (this.exStyle & 4294967167U);
            WindowNative.SetWindowExStyle(this.GetWindowHandle(), this.exStyle);
            this.EnsureAppUserModelId();
            base.Icon = this.GetMinimizedIcon();
            base.ShowInTaskbar = true;
            NativeMethods.NativeRect frameBounds;
            frameBounds = new NativeMethods.NativeRect();
            WindowNative.GetExtendedFrameBounds(this.GetWindowHandle(), ref frameBounds);
            // Records the frame size that live-preview bitmaps are scaled to.
            this.livePreviewWidth = frameBounds.Right - frameBounds.Left;
            this.livePreviewHeight = frameBounds.Bottom - frameBounds.Top;
            int enabled = 1;
            // Turns on the same two DWM attributes that OnBoxStateChanged turns off again.
            NativeMethods.DwmSetWindowAttribute(this.GetWindowHandle(), 7U, ref enabled, Marshal.SizeOf<int>(enabled));
            NativeMethods.DwmSetWindowAttribute(this.GetWindowHandle(), 10U, ref enabled, Marshal.SizeOf<int>(enabled));
            this.DisposeSnapshot();
            // The snapshot has to be taken before minimizing; it backs the taskbar images whenever
            // live capture is unavailable.
            this.minimizedSnapshot = ImageCapture.CaptureWindow(this.GetWindowHandle());
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Minimizing only keeps the taskbar button. Any other state undoes EnterPipMode: the
        /// taskbar button is hidden, bit 128 is set again, both DWM attributes are cleared and the
        /// snapshot is released.
        /// </summary>
        private void OnBoxStateChanged(object sender, EventArgs e) {
            ShrinkBoxWindow.Logger.Info(string.Format("PiP window state changed: {0}", base.WindowState));
            if (this.WindowState == WindowState.Minimized) {
                base.ShowInTaskbar = true;
                return;
            }
            base.ShowInTaskbar = false;
            this.exStyle |= 128U;
            WindowNative.SetWindowExStyle(this.GetWindowHandle(), this.exStyle);
            int enabled = 0;
            NativeMethods.DwmSetWindowAttribute(this.GetWindowHandle(), 7U, ref enabled, Marshal.SizeOf<int>(enabled));
            NativeMethods.DwmSetWindowAttribute(this.GetWindowHandle(), 10U, ref enabled, Marshal.SizeOf<int>(enabled));
            this.DisposeSnapshot();
            // Moves the box one DIP right and back. isNudging makes WndProc ignore any move
            // messages this raises.
            this.isNudging = true;
            base.Left = base.Left + 1.0;
            base.Left = base.Left - 1.0;
            this.isNudging = false;
            if (this.GetState().IsTitleBarEnabled() && this.GetState().IsTitleBarPinned()) {
                this.ShowTitleBar();
            }
        }

        private void DisposeSnapshot() {
            if (this.minimizedSnapshot == null) {
                return;
            }
            this.minimizedSnapshot.Dispose();
            this.minimizedSnapshot = null;
        }

        /// <summary>
        /// In interactive big-offset mode a right click is left alone rather than opening the menu.
        /// </summary>
        private void OnBoxRightButtonUp(object sender, MouseButtonEventArgs e) {
            if (this.GetState().IsLivePreview() && this.GetState().IsInteractive()) {
                return;
            }
            this.ShowContextMenu();
            e.Handled = true;
        }

        private void OnTitleBarRightButtonUp(object sender, MouseButtonEventArgs e) {
            this.ShowContextMenu();
            e.Handled = true;
        }

        private void OnBoxLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.GetState().NotifyUserActivity();
        }

        private void OnTitleBarMouseEnter(object sender, MouseEventArgs e) {
            this.isOverTitleBar = true;
            this.titleBarTimer.Stop();
        }

        private void OnTitleBarMouseLeave(object sender, MouseEventArgs e) {
            this.isOverTitleBar = false;
            if (this.GetState().IsTitleBarEnabled() && !this.GetState().IsTitleBarPinned()) {
                this.titleBarTimer.Start();
            }
        }

        /// <summary>
        /// Dragging by the title bar uses the same click/drag tracking as a press on the box.
        /// </summary>
        private void OnTitleBarLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.BeginDrag();
            this.Activate();
            this.DragMove();
        }

        private void OnTitleBarClosed(object sender, EventArgs e) {
            this.isOverTitleBar = false;
        }

        private void OnMinimizeButtonClick(object sender, RoutedEventArgs e) {
            this.GetState().Minimize();
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e) {
            this.WindowItem.UnshrinkWindow(null, true, true);
        }

        /// <summary>
        /// Changing the vertical offset and setting it back makes the popup work out its placement
        /// again, so it follows the box after a move.
        /// </summary>
        private void NudgeTitleBar() {
            this.TitleBarPopup.VerticalOffset = 0.0001;
            this.TitleBarPopup.VerticalOffset = 0.0;
        }

        /// <summary>
        /// Narrows the title bar so it stays on the box's monitor, converting pixels to DIPs with
        /// 96/dpi. If neither overhang case applies, the width returns to automatic.
        /// </summary>
        private void FitTitleBarToMonitor() {
            if (this.titleBarHandle == IntPtr.Zero) {
                return;
            }
            NativeMethods.NativeRect titleBarRect;
            titleBarRect = new NativeMethods.NativeRect();
            NativeMethods.GetWindowRect(this.titleBarHandle, ref titleBarRect);
            NativeMethods.GetWindowRect(this.GetWindowHandle(), ref this.windowRect);
            int dpi = NativeMethods.GetDpiForWindow(this.GetWindowHandle());
            // The bar starts on the box's monitor but its measured end is not on it. The visible
            // width is what remains before the monitor's right edge. For example, width 400 at
            // left 1700 on a monitor ending at 1920 keeps 220 px, or 146.7 DIP at 144 dpi.
            if (this.windowRect.Left >= this.CurrentMonitorInfoEx.Monitor.Left && this.windowRect.Right >= this.CurrentMonitorInfoEx.Monitor.Right && NativeMethods.MonitorFromPoint(new NativeMethods.NativePoint(titleBarRect.Left, titleBarRect.Top), NativeMethods.MonitorDefault.DefaultToNull) == this.CurrentMonitorHandle && NativeMethods.MonitorFromPoint(new NativeMethods.NativePoint(this.windowRect.Left + this.titleBarWidth, this.windowRect.Top), NativeMethods.MonitorDefault.DefaultToNull) != this.CurrentMonitorHandle) {
                double visibleWidth = (double)(this.titleBarWidth - (this.windowRect.Left + this.titleBarWidth - this.CurrentMonitorInfoEx.Monitor.Right)) * (96.0 / (double)dpi);
                if (visibleWidth > 0.0) {
                    this.TitleBarPopup.Width = visibleWidth;
                }
            }
            else if (this.windowRect.Right <= this.CurrentMonitorInfoEx.Monitor.Right && NativeMethods.MonitorFromPoint(new NativeMethods.NativePoint(this.windowRect.Right - this.titleBarWidth, this.windowRect.Top), NativeMethods.MonitorDefault.DefaultToNull) == IntPtr.Zero) {
                double visibleWidth = (double)(this.windowRect.Right - this.CurrentMonitorInfoEx.Monitor.Left) * (96.0 / (double)dpi);
                if (visibleWidth > 0.0) {
                    this.TitleBarPopup.Width = visibleWidth;
                }
            }
            else {
                this.TitleBarPopup.Width = double.NaN;
            }
        }

        /// <summary>
        /// Only an open title bar is repositioned and refitted when the box moves.
        /// </summary>
        private void OnBoxLocationChanged(object sender, EventArgs e) {
            if (this.TitleBarPopup.IsOpen == false) {
                return;
            }
            this.NudgeTitleBar();
            this.FitTitleBarToMonitor();
        }

        /// <summary>
        /// Runs once. The auto-mover tries right, then left, then bottom, then top.
        /// </summary>
        public void EnsureInitMoveMode() {
            if (this.isMoveModeInitialized == true) {
                return;
            }
            this.DirectionPriorities = new List<Direction>() {
                Direction.Right,
                Direction.Left,
                Direction.Bottom,
                Direction.Top
            };
            this.isMoveModeInitialized = true;
        }

        public void UnInitAutoMove() {
        }

        /// <summary>
        /// Does nothing unless the bar is open or the box is minimized. The bar text is re-measured
        /// only when it changes, and the taskbar title is only updated while minimized.
        /// </summary>
        public void RefreshTitle() {
            if (this.TitleBarPopup.IsOpen == false && this.WindowState != WindowState.Minimized) {
                return;
            }
            string title = this.WindowItem.GetTitle();
            if (this.TitleBarPopup.IsOpen == true && title != this.WindowName.Text) {
                this.WindowName.Text = title;
                this.MeasureTitleBarWidth();
            }
            if (this.WindowState == WindowState.Minimized && title != base.Title) {
                base.Title = title;
            }
        }

        /// <summary>
        /// Re-asserts topmost order, unless the center-point check on the box or the exclusion
        /// check returns true.
        /// </summary>
        public void ApplyWindowFlags() {
            if (WindowNative.IsCenterPointOnWindow(this.GetWindowHandle()) || WindowManager.IsExcludedHandle(this.GetWindowHandle())) {
                return;
            }
            NativeMethods.SetWindowPos(this.GetWindowHandle(), NativeMethods.HwndTopmost, 0, 0, 0, 0, 19);
        }
    }
}
