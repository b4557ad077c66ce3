using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SharpDxHelperMethods = Interop2.NativeMethods;

namespace BriroTix
{
    public partial class HoverPreviewItem : Window
    {
        /// <summary>
        /// Bit flags for dwFlags of the thumbnail properties; only the fields whose flag is set are
        /// applied by DwmUpdateThumbnailProperties.
        /// </summary>
        private const int DWM_TNP_RECTDESTINATION = 0x1;
        private const int DWM_TNP_RECTSOURCE = 0x2;
        private const int DWM_TNP_OPACITY = 0x4;
        private const int DWM_TNP_VISIBLE = 0x8;
        private const int DWM_TNP_SOURCECLIENTAREAONLY = 0x10;

        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
        private const uint PreviewWindowExStyles = 0x08000088;

        private static readonly Logging.AppLogger logger = new Logging.AppLogger("CBBGK");
        private static HoverPreviewItem __instance = null;

        private bool _isShown;
        public bool IsShown
        {
            get { return _isShown; }
            private set { _isShown = value; }
        }

        public bool ShowMousePreview
        {
            get { return IsShown ? RefPreviewItemSettings?.ShowMousePreview ?? false : false; }
        }

        private UI.Features.HoverPreview.HoverCropRectPreview _MousePreview;
        public UI.Features.HoverPreview.HoverCropRectPreview MousePreview
        {
            get { return _MousePreview; }
            private set { _MousePreview = value; }
        }

        private UI.Features.HoverPreview.HoverCropRectPreviewWindow _CropPreview;
        public UI.Features.HoverPreview.HoverCropRectPreviewWindow CropPreview
        {
            get { return _CropPreview; }
            private set { _CropPreview = value; }
        }

        private IntPtr _dwmControlWindowHandle;
        public IntPtr DwmControlWindowHandle
        {
            get { return _dwmControlWindowHandle; }
            private set { _dwmControlWindowHandle = value; }
        }


        public static HoverPreviewItem Instance
        {
            get { return __instance != null ? __instance : __instance = new HoverPreviewItem(); }
        }

        private IntPtr DwmPreviewWindowHandle = IntPtr.Zero;

        public int PreviewSize;
        private Preview.IPreviewItem RefPreviewItemSettings;

        private Thread PreviewOpenTickThread;
        private Interop2.NativeMethods.POINT CurrentMousePosition;
        /// <summary>
        /// RECTSOURCE is left out here and is set or cleared on each show, depending on whether
        /// cropping is on. Because fSourceClientAreaOnly is false, the thumbnail includes the
        /// window frame.
        /// </summary>
        private Interop2.NativeMethods.DwmThumbnailProperties DwmThumbnailProps = new Interop2.NativeMethods.DwmThumbnailProperties()
        {
            dwFlags = DWM_TNP_RECTDESTINATION | DWM_TNP_OPACITY | DWM_TNP_VISIBLE | DWM_TNP_SOURCECLIENTAREAONLY,
            fVisible = true,
            fSourceClientAreaOnly = false,
        };
        private Stopwatch DwmPreviewOpenStopwatch;

        private HoverPreviewItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hooked once for this window. Returning -1 (HTTRANSPARENT) for WM_NCHITTEST sends clicks
        /// to the window underneath. Marking the activation messages handled stops WPF from
        /// processing them.
        /// </summary>
        private IntPtr WinMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Swallow activation messages
                case 0x0006: // WM_ACTIVATE
                case 0x001C: // WM_ACTIVATEAPP
                    handled = true;
                    break;

                // Let the mouse pass through
                case 0x0084: // WM_NCHITTEST
                    return new IntPtr(-1);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Calculates the position of the hover preview item so it always stays
        /// on screen, and adjusts its size depending on the available screen area.
        /// </summary>
        /// <param name="mousePosition">The current mouse position.</param>
        /// <param name="x">Outputs the calculated X coordinate for the preview item</param>
        /// <param name="y">Outputs the calculated Y coordinate for the preview item</param>
        /// <param name="w">Outputs the calculated width for the preview item</param>
        /// <param name="h">Outputs the calculated height for the preview item</param>
        /// <param name="forceLeftRight">Keeps the preview on the right side of the anchor window.</param>
        /// <returns>True if the positions could be calculated successfully, else false.</returns>
        private bool CalculatePosition(Interop2.NativeMethods.POINT mousePosition, out int x, out int y, out int w, out int h, bool forceLeftRight = false)
        {
            // Out values must be assigned before the early return. They stay 0 when the original
            // window size is not positive, which is the only false result.
            x = y = w = h = 0;

            // If the preview size is not set, the position is invalid.
            if (RefPreviewItemSettings.OriginalWindowXSize <= 0 || RefPreviewItemSettings.OriginalWindowYSize <= 0)
                return false;

            // Set width
            w = PreviewSize;
            // Calculate height from width
            h = (int)((double)w / RefPreviewItemSettings.OriginalWindowXSize * RefPreviewItemSettings.OriginalWindowYSize);

            // At first the position is calculated by just using the mouse's position
            if (RefPreviewItemSettings.TrackWithMouse)
            {
                // In both tracking branches only one corner of the preview is tested against the
                // monitor. For example, with w 400, offset 5 and the cursor at x 300 on a monitor
                // starting at 0, the left spot would start at -105, so the preview flips to x 305.
                int offsetFromMouse = RefPreviewItemSettings.PreviewWithBigOffset ? 40 : 5;

                if (IsPreviewNotOnCurrentMonitor(mousePosition.x - offsetFromMouse - w, mousePosition.y - offsetFromMouse))
                    x = mousePosition.x + offsetFromMouse;
                else x = mousePosition.x - w - offsetFromMouse;

                if (IsPreviewNotOnCurrentMonitor(mousePosition.x - offsetFromMouse, mousePosition.y - offsetFromMouse - h))
                    y = mousePosition.y + offsetFromMouse;
                else y = mousePosition.y - h - offsetFromMouse;
            }
            // Alternatively, the position might be calculated to be outside the target window
            else
            {
                // WPF Left/Width/Top/Height are logical units. They are converted to device pixels
                // so they can be compared with rcMonitor.
                int AnchorWindowLeft = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(RefPreviewItemSettings.PreviewItemWpfWindow.Left);

                // A 25 px gap separates the preview from the anchor window on every side.
                x = AnchorWindowLeft - w - 25;

                // If position at left of window is invalid, try right
                if (IsPreviewNotOnCurrentMonitor(x, RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Top))
                {
                    int AnchorWindowWidth = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(RefPreviewItemSettings.PreviewItemWpfWindow.Width);

                    x = AnchorWindowLeft + AnchorWindowWidth + 25;

                    // Try right again
                    if (IsPreviewNotOnCurrentMonitor(x + w, RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Top))
                    {
                        // The free space on the right is compared with the anchor's raw left
                        // coordinate, not with the space measured from rcMonitor.Left.
                        // forceLeftRight skips this choice and keeps the right side.
                        int SpaceOnRightAsPixels = RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Right - AnchorWindowLeft - AnchorWindowWidth;

                        // Right has more space, keep right position
                        if (forceLeftRight || SpaceOnRightAsPixels >= AnchorWindowLeft)
                        {
                            // Set to fit in monitor, width may change later
                            x = RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Right - w;

                            // The same 25 px gap is subtracted, so a preview that is too wide is
                            // shrunk to end exactly at rcMonitor.Right.
                            int SpaceOnRightOfAnchor = RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Right - (AnchorWindowLeft + AnchorWindowWidth) - 25;

                            // Preview might be too big for right side space
                            if (w > SpaceOnRightOfAnchor)
                            {
                                // Adjust position to fit right side
                                x = (AnchorWindowLeft + AnchorWindowWidth) + 25;

                                // Adjust size to fit in available space
                                int SizeFixWidth = (int)((RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Right - x));
                                // The shrunk height keeps the aspect ratio. For example, 300 px of
                                // free width for an 800x600 window gives 225.
                                int SizeFixHeight = (int)(((int)(SizeFixWidth / (double)RefPreviewItemSettings.OriginalWindowXSize * RefPreviewItemSettings.OriginalWindowYSize)));
                                w = SizeFixWidth;
                                h = SizeFixHeight;
                            }
                        }
                        // Left has more space
                        else
                        {
                            // Space between the monitor's left edge and the anchor window
                            int SpaceOnLeft = AnchorWindowLeft - RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Left - 25;

                            // Preview might be too big for left side space
                            if (w > SpaceOnLeft)
                            {
                                // Since SpaceOnLeft = AnchorWindowLeft - rcMonitor.Left - 25, x
                                // lands on rcMonitor.Left, and the preview fills the space up to
                                // the gap.
                                x = AnchorWindowLeft - SpaceOnLeft - 25;

                                // Adjust size to fit in available space
                                int SizeFixWidth = (int)((SpaceOnLeft));
                                int SizeFixHeight = (int)(((int)(SizeFixWidth / (double)RefPreviewItemSettings.OriginalWindowXSize * RefPreviewItemSettings.OriginalWindowYSize)));
                                w = SizeFixWidth;
                                h = SizeFixHeight;
                            }
                        }
                    }
                }

                // y is computed after x because h may have been reduced by the width fitting
                // above.
                int AnchorBriroTix = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(RefPreviewItemSettings.PreviewItemWpfWindow.Top);

                // Above the anchor window
                y = AnchorBriroTix - h - 25;

                // If position above the window is invalid, try below
                if (IsPreviewNotOnCurrentMonitor(RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Left, y))
                {
                    // When there is no room below either, the preview is aligned to the monitor
                    // bottom and may overlap the anchor window.
                    y = AnchorBriroTix + (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(RefPreviewItemSettings.PreviewItemWpfWindow.Height) + 25;

                    // Below doesn't fit either, align to the monitor's bottom
                    if (IsPreviewNotOnCurrentMonitor(RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Left, y + h))
                        y = RefPreviewItemSettings.CurrentMonitorInfoEx.rcMonitor.Bottom - h;
                }
            }

            return true;
        }

        /// <summary>
        /// MONITOR_DEFAULTTONULL yields no monitor for points in gaps or off screen. Those points
        /// therefore count as not being on the current monitor.
        /// </summary>
        private bool IsPreviewNotOnCurrentMonitor(int x, int y)
        {
            return Interop2.NativeMethods.MonitorFromPoint(new Interop2.NativeMethods.POINT(x, y), Interop2.NativeMethods.MonitorDefault.MONITOR_DEFAULTTONULL)
                != RefPreviewItemSettings.CurrentMonitorHandle;
        }

        private void RecalculateScreenSizes()
        {
            CropPreview.Width = Width;
            CropPreview.Height = Height;

            // The crop is measured against the target window's current rectangle rather than the
            // size stored in the settings.
            Interop2.NativeMethods.NativeRect pos = default(Interop2.NativeMethods.NativeRect);
            Interop2.NativeMethods.GetWindowRect(RefPreviewItemSettings.WindowItem.Handle(), ref pos);

            DwmCropRectWidth = pos.Right - pos.Left;
            DwmCropRectHeight = pos.Bottom - pos.Top;

            // Account for weird cases that may break the calculation below
            if (DwmCropRectWidth <= 0)
                DwmCropRectWidth = RefPreviewItemSettings.OriginalWindowXSize;

            // An empty rectangle falls back to the original size, because the ratios below divide
            // by it. For example, CropLeft 100 on an 800 px wide window maps to 50 on a 400 wide
            // preview.
            if (DwmCropRectHeight <= 0)
                DwmCropRectHeight = RefPreviewItemSettings.OriginalWindowYSize;

            // Update screen location
            CropPreview.UpdateCropRect((double)RefPreviewItemSettings.CropLeft / DwmCropRectWidth * Wpf.Helpers.WpfHelpers.DipsToPixelsX(Width),
                (double)RefPreviewItemSettings.CropTop / DwmCropRectHeight * Wpf.Helpers.WpfHelpers.DipsToPixelsY(Height),
                (double)RefPreviewItemSettings.CropRight / DwmCropRectWidth * Wpf.Helpers.WpfHelpers.DipsToPixelsX(Width),
                (double)RefPreviewItemSettings.CropBottom / DwmCropRectHeight * Wpf.Helpers.WpfHelpers.DipsToPixelsY(Height));
            CropPreview.UpdateLocation();
        }

        /// <summary>
        /// Set by RecalculateScreenSizes and read when building rcSource, so that call must come
        /// first.
        /// </summary>
        private int DwmCropRectWidth;
        private int DwmCropRectHeight;

        /// <summary>
        /// Shows the preview with the settings given by the parameter.
        /// The preview size must be greater than 0.
        /// </summary>
        /// <param name="previewSettings">The settings used for this preview.</param>
        /// <param name="previewSize">The preview size. Must be greater than 0.</param>
        public void DwmPreviewShow(Preview.IPreviewItem previewSettings, int previewSize)
        {
            // Showing again while shown does nothing; DwmPreviewClose has to run first.
            if (IsShown)
                return;

            // Stored before any check because CalculatePosition and
            // IsUiSizeGreaterThanPercentThreshold read it.
            this.RefPreviewItemSettings = previewSettings;

            // If preview size is not valid
            if (previewSize <= 0)
            {
                logger.Info($"Invalid preview size ({previewSize}), falling back to 2");
                previewSize = 2;
            }

            // Preview size is interpreted as width, height is calculated from width
            PreviewSize = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(previewSize);

            Interop2.NativeMethods.GetCursorPos(out CurrentMousePosition);

            // The locals Width and Height shadow the window's properties, which is why the window
            // size is set through this.Width and this.Height.
            if (!CalculatePosition(CurrentMousePosition, out int x, out int y, out int Width, out int Height, false))
            {
                logger.ErrorAndNotify("CalculatePosition failed", false);

                // Don't show preview
                return;
            }

            // Don't show a preview that isn't notably bigger than the anchor window
            if (!IsUiSizeGreaterThanPercentThreshold(Width, Height))
                return;

            Show();
            // IsShown stays true until DwmPreviewClose resets it.
            _isShown = true;

            // Update and register thumbnail
            int result;

            // The window is only hidden, never closed, so its handle, ex styles and message hook
            // are set up once and reused for later shows.
            if (DwmControlWindowHandle == IntPtr.Zero)
            {
                DwmControlWindowHandle = new WindowInteropHelper(this).EnsureHandle();
                Platform.WindowNative.SetWindowExStyle(DwmControlWindowHandle, PreviewWindowExStyles);
                var hwndSource = HwndSource.FromHwnd(DwmControlWindowHandle);
                hwndSource?.AddHook(WinMessage);
            }

            // The thumbnail is drawn into this window and is registered for each show;
            // DwmPreviewClose unregisters it.
            result = Interop2.NativeMethods.RegisterThumbnailWithWindows(DwmControlWindowHandle, previewSettings.WindowItem.Handle(), out DwmPreviewWindowHandle);

            if (result != 0) // S_OK
            {
                logger.ErrorAndNotify($"DwmRegisterThumbnail failed with error {result}", false);

                // Don't show preview
                return;
            }

            // Position and size the preview window
            Left = Wpf.Helpers.WpfHelpers.ToDipX(x);
            Top = Wpf.Helpers.WpfHelpers.ToDipY(y);
            this.Width = Wpf.Helpers.WpfHelpers.ToDipX(Width);
            this.Height = Wpf.Helpers.WpfHelpers.ToDipY(Height);

            // Prepare thumbnail properties
            DwmThumbnailProps.rcDestination = new Interop2.NativeMethods.NativeRect(0, 0, Width, Height);

            // The thumbnail starts fully transparent, and the tick thread fades it in.
            DwmThumbnailProps.opacity = 0;

            // Mouse preview overlay
            if (RefPreviewItemSettings.ShowMousePreview)
            {
                if (MousePreview == null)
                    MousePreview = new UI.Features.HoverPreview.HoverCropRectPreview(this);

                MousePreview.ShowAreaPreview();
                MousePreview.FollowOwner();
            }

            if (RefPreviewItemSettings.ShowCropPreview)
            {
                if (CropPreview == null)
                    CropPreview = new UI.Features.HoverPreview.HoverCropRectPreviewWindow(this) { Owner = this };

                CropPreview.Show();
                CropPreview.Opacity = 0;

                // Needs this window's size set above. It fills DwmCropRectWidth and
                // DwmCropRectHeight, which the source rectangle below reads.
                RecalculateScreenSizes();
                CropPreview.UpdateLocation();

                DwmThumbnailProps.dwFlags |= DWM_TNP_RECTSOURCE;

                DwmThumbnailProps.rcSource = new Interop2.NativeMethods.NativeRect(
                    previewSettings.DwmCropLeftOffsetFix,
                    previewSettings.DwmCropTopOffsetFix,
                    previewSettings.DwmCropLeftOffsetFix + DwmCropRectWidth,
                    previewSettings.DwmCropTopOffsetFix + DwmCropRectHeight);
            }
            else
                DwmThumbnailProps.dwFlags &= ~DWM_TNP_RECTSOURCE;

            result = Interop2.NativeMethods.UpdateThumbnailWithProperties(DwmPreviewWindowHandle, ref DwmThumbnailProps);
            if (result != 0)
            {
                logger.ErrorAndNotify($"DwmUpdateThumbnailProperties failed with error {result}", false);

                // Don't show preview
                return;
            }

            FrontPreviewUpdateVisibility();

            // Start fade animation
            DwmPreviewOpenStopwatch = Stopwatch.StartNew();

            // The loop runs while this is the current preview thread; DwmPreviewClose clears the
            // reference, which stops it.
            PreviewOpenTickThread = new Thread(DwmFadeAnimationThread)
            {
                Name = $"Hover preview thread for window {RefPreviewItemSettings?.WindowItem}"
            };
            PreviewOpenTickThread.Start();
        }

        /// <summary>
        /// The preview area must exceed 1.25 times the anchor area in logical units. For example, a
        /// 200x100 anchor (20000) needs more than 25000, so 200x150 (30000) passes.
        /// </summary>
        private bool IsUiSizeGreaterThanPercentThreshold(int width, int height)
        {
            double AnchorWindowArea = RefPreviewItemSettings.PreviewItemWpfWindow.ActualWidth
                * RefPreviewItemSettings.PreviewItemWpfWindow.ActualHeight;
            return Wpf.Helpers.WpfHelpers.ToDipX(width) * Wpf.Helpers.WpfHelpers.ToDipY(height) / AnchorWindowArea
                > 1.25;
        }

        private void DwmFadeAnimationThread()
        {
            while (PreviewOpenTickThread == Thread.CurrentThread)
            {
                ActionQueue.QueueManager.EnsureRunInUiThread(
                new Action(DwmAnimationTick),
                "W2OHA",
                true,
                DispatcherPriority.Render);

                // Ticks roughly every 10 ms plus the dispatcher call time.
                Thread.Sleep(10);
            }
        }

        public void FrontPreviewUpdateVisibility()
        {
            Platform.WindowNative.MakeTopMost(DwmControlWindowHandle);

            if (RefPreviewItemSettings.ShowMousePreview)
                MousePreview.ShowInFront();
        }

        public void DwmPreviewClose()
        {
            // Closing pieces while skipping those never created lets this run safely when the
            // preview is not fully open.
            if (MousePreview?.AreaPreviewShown ?? false)
            {
                MousePreview.HideAreaPreview();
            }

            // Additional pieces that might cause issues
            if (CropPreview != null)
            {
                CropPreview.Close();

                // Remove reference until reassignment to prevent issues
                CropPreview = null;
            }

            // Main preview thread, which ends its loop once the reference is cleared
            if (PreviewOpenTickThread != null)
            {
                PreviewOpenTickThread = null;
            }

            // Main window thumbnail
            if (DwmPreviewWindowHandle != IntPtr.Zero)
            {
                // The handle is zeroed so a second close does not unregister it again.
                Interop2.NativeMethods.UnregisterThumbnail(DwmPreviewWindowHandle);
                DwmPreviewWindowHandle = IntPtr.Zero;
            }

            // Hidden rather than closed so the singleton and its window handle can be reused.
            Hide();
            _isShown = false;
        }

        /// <summary>
        /// Performs one tick of the fade animation for the preview item.
        /// Requires DwmRegisterThumbnailProperties to be called before.
        /// This additionally performs required checks and resizing operations.
        /// </summary>
        private void DwmAnimationTick()
        {
            Interop2.NativeMethods.GetCursorPos(out CurrentMousePosition);

            if (!CalculatePosition(CurrentMousePosition, out int x, out int y, out int width, out int height, false))
                return;

            // If the preview isn't notably bigger than the anchor window, place it on the right
            if (!IsUiSizeGreaterThanPercentThreshold(width, height))
            {
                // Repositions to the right of the anchor. The result of this second call is not
                // checked.
                CalculatePosition(CurrentMousePosition, out x, out y, out width, out height, true);
            }

            // Only update size if the preview is placed beside the anchor window
            if (!RefPreviewItemSettings.TrackWithMouse)
            {
                double UiWidth = Wpf.Helpers.WpfHelpers.ToDipX(width);
                double UiHeight = Wpf.Helpers.WpfHelpers.ToDipY(height);
                // The window and thumbnail are resized only when the size actually changes,
                // avoiding a DWM update on every tick.
                if (Math.Abs(UiWidth - this.Width) > 0.01 || Math.Abs(UiHeight - this.Height) > 0.01)
                {
                    this.Width = UiWidth;
                    this.Height = UiHeight;

                    // Update destination size
                    DwmThumbnailProps.rcDestination.Right = width;
                    // Left and Top of the destination stay 0, so only the extent changes.
                    DwmThumbnailProps.rcDestination.Bottom = height;
                    Interop2.NativeMethods.UpdateThumbnailWithProperties(DwmPreviewWindowHandle, ref DwmThumbnailProps);

                    // Recalculate crop preview size
                    if (CropPreview != null)
                        RecalculateScreenSizes();
                }
            }

            Left = Wpf.Helpers.WpfHelpers.ToDipX(x);
            Top = Wpf.Helpers.WpfHelpers.ToDipY(y);

            // Update mouse crop too, in case it changed because the window resized
            CropPreview?.UpdateLocation();

            if (RefPreviewItemSettings.ShowMousePreview)
                MousePreview.FollowOwner();

            // Close when the mouse button is up and the mouse has left the target window
            bool MouseIsDown = Mouse.LeftButton == MouseButtonState.Pressed;

            // While the left button is held, the preview stays open even after the pointer leaves
            // the target window.
            if (!MouseIsDown
                && !Platform.WindowNative.IsWindowAtPoint(RefPreviewItemSettings.PreviewItemHwnd, new Interop2.NativeMethods.NativePoint(CurrentMousePosition.x, CurrentMousePosition.y)))
            {
                DwmPreviewClose();
                return;
            }
            // Fade preview in, opacity goes from 0 to 255 within 500ms
            else if (DwmPreviewOpenStopwatch.IsRunning)
            {
                // Opacity grows linearly, for example 250 ms gives (byte)127.5 = 127. Past 500 ms
                // it is pinned to 255 and the stopwatch stops, so later ticks skip this branch.
                if (DwmPreviewOpenStopwatch.ElapsedMilliseconds > 500)
                {
                    DwmThumbnailProps.opacity = 255;

                    CropPreview?.PaintRect();

                    DwmPreviewOpenStopwatch.Stop();
                    // The preview is raised to the top again once it is fully opaque.
                    FrontPreviewUpdateVisibility();
                }
                else DwmThumbnailProps.opacity = (byte)(((double)DwmPreviewOpenStopwatch.ElapsedMilliseconds / 500) * 255);

                Interop2.NativeMethods.UpdateThumbnailWithProperties(DwmPreviewWindowHandle, ref DwmThumbnailProps);
            }
        }
    }
}
