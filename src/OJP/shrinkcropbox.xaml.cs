using FoIk;
using Ggu;
using Goaa;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using to61;
using ToolsYZ = lZz.YZ1;
using uoX0;
using VoX4;
using xoC3;
using XwB;

namespace OJP
{
    /// <summary>
    /// Interaction logic for shrinkcropbox.xaml
    /// </summary>
    public partial class VJG : System.Windows.Window
    {
        public IntPtr Handle { get; private set; }

        private static readonly poCo Log = new poCo("VKHFI");

        private IntPtr darkenedRegion = IntPtr.Zero;
        private IntPtr cropHoleRegion = IntPtr.Zero;
        private IntPtr popupHandle = IntPtr.Zero;
        private readonly DispatcherTimer mouseDragTimer;
        private readonly DispatcherTimer waitForCropSelectorClickthroughRefresh;
        private bool cropDragLeftButtonDown; // true only if mouse left button down happens with crop controls visible.
        private int dragStartCursorX;
        private int dragStartCursorY;
        private int lastCursorX;
        private int lastCursorY;
        private readonly vwf briroTix;
        private bool selectingArea;
        private bool cropSelectorVisible;
        private bool previewing;
        private double cropX;
        private double cropY;
        private double cropWidth;
        private double cropHeight;
        private double dragStartRight;
        private double dragStartBottom;
        private double dragStartLeft;
        private double dragStartTop;
        private bool cropChangedByUser;
        private readonly Brush previewButtonIconBrush;
        private readonly Brush clientAreaButtonIconBrush;

        public VJG()
        {
            InitializeComponent();
        }

        public VJG(vwf wt) : this()
        {
            // EnsureHandle creates the native window now, so Handle is ready for roIS and
            // ToolsYZ.Lhm before the window is shown.
            Handle = new WindowInteropHelper(this).EnsureHandle();
            roIS.QoIc(Handle, 128u);
            roIS.YoI4(Handle, 262144u);
            briroTix = wt;
            mouseDragTimer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(10)
            };
            mouseDragTimer.Tick += MouseDragTimer_Tick;
            waitForCropSelectorClickthroughRefresh = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(250)
            };
            waitForCropSelectorClickthroughRefresh.Tick += WaitForCropSelectorClickthroughRefresh_Tick;

            // The overlay closes together with its owner window.
            wt.D2W().Closing += OwnerWindow_Closing;

            ToolsYZ.Lhm(wt.D2W().qT8(), Handle);
            // The selector starts shown only when briroTix.zeO() holds, the same check
            // DisplayProportionedCrop uses.
            cropSelectorVisible = wt.zeO();
            // The original icon brushes are kept so that re-enabled buttons get their colours back
            // after being greyed.
            previewButtonIconBrush = PreviewButtonIcon.Foreground;
            clientAreaButtonIconBrush = ClientAreaButtonIcon.Foreground;

            RegisterEvents();
        }

        /// <summary>
        /// One-shot: shows the toolbar on the first tick and then stops.
        /// </summary>
        private void WaitForCropSelectorClickthroughRefresh_Tick(object _, EventArgs __)
        {
            DisplayCropToolbar();
            waitForCropSelectorClickthroughRefresh.Stop();
        }

        /// <summary>
        /// Sizes the overlay to the owner first, because LoadCrop scales the stored crop by this
        /// window's size. The toolbar is placed again at ApplicationIdle, once ToolbarDockPanel has
        /// been measured.
        /// </summary>
        private void Window_Loaded(object _, RoutedEventArgs __)
        {
            Cmv(briroTix.D2W().Width, briroTix.D2W().Height);
            DisplayProportionedCrop();

            if (cropSelectorVisible)
            {
                ShowCropSelector();
            }
            else
            {
                ShowEmptyCrop();
            }

            Gmc();
            Dispatcher.InvokeAsync(RefreshToolbar, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Unhooks the owner event, then releases both region handles and the click-through
        /// registrations of this window and its popup.
        /// </summary>
        private void Window_Closing(object _, CancelEventArgs e)
        {
            UnregisterEvents();
            DeleteRegions();
            UnregisterClickthrough();
        }

        /// <summary>
        /// Each open may bring a different native popup window. Registration happens once per
        /// handle, and the previous handle is released first, so only one popup is registered at a
        /// time.
        /// </summary>
        private void CropSelectorPopup_Opened(object _, EventArgs __)
        {
            IntPtr popupWindowHandle = Poa6.aoaF(CropSelectorPopup);

            if (popupWindowHandle == popupHandle)
            {
                return;
            }

            UnregisterPopupClickthrough();

            popupHandle = popupWindowHandle;

            ToolsYZ.Lhm(briroTix.D2W().qT8(), popupWindowHandle);
        }

        private void UnregisterPopupClickthrough()
        {
            if (popupHandle == IntPtr.Zero)
            {
                return;
            }

            ToolsYZ.Phw(popupHandle);

            popupHandle = IntPtr.Zero;
        }

        private void UnregisterClickthrough()
        {
            ToolsYZ.Phw(Handle);
            UnregisterPopupClickthrough();
        }

        private void RegisterEvents()
        {
            briroTix.D2W().LocationChanged += Wma;
        }

        private void DisplayProportionedCrop()
        {
            if (!briroTix.zeO())
            {
                return;
            }

            DisplayCrop(briroTix.jeQ(), briroTix.Lew(), briroTix.Weq(), briroTix.Lex());
        }

        /// <summary>
        /// Maps a crop given in captured-image pixels onto overlay coordinates. Example: left 200
        /// with capturedWidth 1000 on a 500-wide overlay gives cropX 100. The division is done in
        /// double, so a zero captured size yields infinity or NaN rather than an exception.
        /// </summary>
        private void LoadCrop(int left, int top, int right, int bottom, int capturedWidth, int capturedHeight)
        {
            Log.Info("Loading crop configuration to render");

            cropX = Math.Round((double)left / capturedWidth * ActualWidth);
            cropY = Math.Round((double)top / capturedHeight * ActualHeight);
            cropWidth = Math.Round((double)(right - left) / capturedWidth * ActualWidth);
            cropHeight = Math.Round((double)(bottom - top) / capturedHeight * ActualHeight);
        }

        private void DisplayCrop(int left, int top, int right, int bottom)
        {
            briroTix.M2C(out int capturedWidth, out int capturedHeight);

            LoadCrop(left, top, right, bottom, capturedWidth, capturedHeight);
        }

        private void UnregisterEvents()
        {
            if (briroTix.D2W() is Vgy window)
            {
                window.LocationChanged -= Wma;
                window.Closing -= OwnerWindow_Closing;
            }
        }

        private void ShowEmptyCrop()
        {
            Log.Info("Showing empty crop state");
            DeleteRegions();

            // Clear canvas
            hoXu.holy(Handle, IntPtr.Zero, true);
            cropX = 0;
            cropY = 0;
            cropWidth = 0;
            cropHeight = 0;

            // Hide popup
            CropSelectorPopup.Width = 1;
            CropSelectorPopup.Height = 1;
            UpdateCropRegion();
            CropSelectorPopup.IsOpen = false;

            // Swap utilization of these 3 ui elements
            SelectCropText.Visibility = Visibility.Visible;
            PreviewButtonGrid.Visibility = Visibility.Hidden;
            RestartButton.Visibility = Visibility.Hidden;

            EnableClientAreaButton();
            cropSelectorVisible = false;
        }

        private void ShowCropSelector()
        {
            Log.Info("Showing crop selector");
            SetPreviewing(false);

            // Swap utilization of these 3 ui elements
            SelectCropText.Visibility = Visibility.Hidden;
            PreviewButtonGrid.Visibility = Visibility.Visible;
            RestartButton.Visibility = Visibility.Visible;
            CropSelectorPopup.IsOpen = true;
            RepositionAllCropUIElements();

            cropSelectorVisible = true;
        }

        private void RepositionAllCropUIElements()
        {
            UpdateCropSelectorPopupPosition();
            UpdateCropRegion();

            RefreshToolbar();
        }

        /// <summary>
        /// The popup sits one unit outside the crop on every side, so its 1-wide white border
        /// frames the hole without covering it. Example: a crop at 100,50 sized 200x100 puts the
        /// popup at 99,49 sized 202x102.
        /// </summary>
        private void UpdateCropSelectorPopupPosition()
        {
            Poa6.xoav(CropSelectorPopup, Handle, cropX - 1, cropY - 1, false);
            CropSelectorPopup.Width = cropWidth + 2;
            CropSelectorPopup.Height = cropHeight + 2;
            CropAreaElementGrid.Width = CropSelectorPopup.Width;
            CropAreaElementGrid.Height = CropSelectorPopup.Height;
        }

        /// <summary>
        /// Rebuilds the window shape as the full-window rectangle minus the crop rectangle. The
        /// previous handles are released through Xolx before being replaced, and darkenedRegion
        /// holds the combined result between calls.
        /// </summary>
        private void UpdateCropRegion()
        {
            if (darkenedRegion != IntPtr.Zero)
            {
                hoXu.Xolx(darkenedRegion);
            }

            darkenedRegion = hoXu.sol0(0, 0, (int)VoX4.noXc.coXd(ActualWidth), (int)VoX4.noXc.zoXm(ActualHeight));

            if (cropHoleRegion != IntPtr.Zero)
            {
                hoXu.Xolx(cropHoleRegion);
            }

            cropHoleRegion = hoXu.sol0((int)VoX4.noXc.coXd(cropX), (int)VoX4.noXc.zoXm(cropY),
                (int)VoX4.noXc.coXd(cropX + cropWidth), (int)VoX4.noXc.zoXm(cropY + cropHeight));

            // Combine the rectangles to cut a hole in the darkened region.
            hoXu.lolV(darkenedRegion, darkenedRegion, cropHoleRegion, 4);

            // Display the window with the completed region
            hoXu.holy(Handle, darkenedRegion, true);
        }

        /// <summary>
        /// Acts only when the preview state actually changes, and then resets the crop to the whole
        /// canvas using MainCanvas.Width and MainCanvas.Height as set by Cmv. With refreshUi false,
        /// the caller must reposition the crop UI itself.
        /// </summary>
        private void SetPreviewing(bool value, bool refreshUi = false)
        {
            if (previewing == value)
            {
                return;
            }

            previewing = value;

            cropX = 0;
            cropY = 0;

            cropWidth = MainCanvas.Width;
            cropHeight = MainCanvas.Height;

            if (!refreshUi)
            {
                return;
            }

            RepositionAllCropUIElements();
            // The toolbar and region are redone again at idle, after layout has caught up with the
            // new size.
            Dispatcher.InvokeAsync(RefreshAfterReset, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The edges at drag start are the fixed anchors DragDelta uses to detect a thumb crossing
        /// the opposite edge.
        /// </summary>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs _)
        {
            dragStartLeft = cropX;
            dragStartTop = cropY;
            dragStartRight = cropX + cropWidth;
            dragStartBottom = cropY + cropHeight;
        }

        /// <summary>
        /// Resizes from one of the eight thumbs. A thumb's alignment tells which edges it moves; a
        /// Stretch alignment matches neither case, so the side thumbs change only one axis.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            e.Handled = true;

            var thumb = sender as Thumb;

            var cropSelectionLeft = cropX;
            var cropSelectionTop = cropY;
            var cropSelectionRight = cropX + cropWidth;
            var cropSelectionBottom = cropY + cropHeight;

            double tempCropSelectionHeight;
            double tempCropSelectionWidth;

            switch (thumb.VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    cropSelectionTop += e.VerticalChange;

                    // If the dragged top edge has crossed the bottom anchor, the edges swap. The
                    // old bottom becomes the top, and the dragged edge becomes the bottom, clamped
                    // to the window height. Example: with anchors at top 100 and bottom 200,
                    // dragging the top to 260 gives top 200 and bottom 260.
                    if (cropSelectionTop <= dragStartBottom)
                    {
                        if (cropSelectionTop < 0)
                        {
                            cropSelectionTop = 0;
                        }

                        cropSelectionBottom = dragStartBottom;
                    }
                    else
                    {
                        cropSelectionBottom = cropSelectionTop <= ActualHeight ? cropSelectionTop : ActualHeight;
                        cropSelectionTop = dragStartBottom;
                    }

                    break;
                case VerticalAlignment.Bottom:
                    cropSelectionBottom += e.VerticalChange;

                    if (cropSelectionBottom >= dragStartTop)
                    {
                        if (cropSelectionBottom > ActualHeight)
                        {
                            cropSelectionBottom = ActualHeight;
                        }

                        cropSelectionTop = dragStartTop;
                    }
                    else
                    {
                        cropSelectionTop = cropSelectionBottom >= 0 ? cropSelectionBottom : 0;
                        cropSelectionBottom = dragStartTop;
                    }

                    break;
            }

            switch (thumb.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    cropSelectionLeft += e.HorizontalChange;

                    if (cropSelectionLeft <= dragStartRight)
                    {
                        if (cropSelectionLeft < 0)
                        {
                            cropSelectionLeft = 0;
                        }

                        cropSelectionRight = dragStartRight;
                    }
                    else
                    {
                        cropSelectionRight = cropSelectionLeft <= ActualWidth ? cropSelectionLeft : ActualWidth;
                        cropSelectionLeft = dragStartRight;
                    }

                    break;
                case HorizontalAlignment.Right:
                    cropSelectionRight += e.HorizontalChange;

                    if (cropSelectionRight >= dragStartLeft)
                    {
                        if (cropSelectionRight > ActualWidth)
                        {
                            cropSelectionRight = ActualWidth;
                        }

                        cropSelectionLeft = dragStartLeft;
                    }
                    else
                    {
                        cropSelectionLeft = cropSelectionRight >= 0 ? cropSelectionRight : 0;
                        cropSelectionRight = dragStartLeft;
                    }

                    break;
            }

            tempCropSelectionWidth = cropSelectionRight - cropSelectionLeft;
            tempCropSelectionHeight = cropSelectionBottom - cropSelectionTop;

            // Width and height never go below 8, the thumb size in the XAML. At or below that, the
            // far edge is pinned to cropX + 8. Example: a width shrunk to 5 at cropX 40 becomes 40
            // to 48.
            if (tempCropSelectionWidth <= 8)
            {
                cropSelectionRight = cropX + 8;
                cropSelectionLeft = cropX;
                tempCropSelectionWidth = cropSelectionRight - cropSelectionLeft;
            }

            if (tempCropSelectionHeight <= 8)
            {
                cropSelectionBottom = cropY + 8;
                cropSelectionTop = cropY;
                tempCropSelectionHeight = cropSelectionBottom - cropSelectionTop;
            }

            // The preview and client-area buttons come back unless Lo6Y.Qoao holds for both the
            // new width and the new height against the current ones. A pure move leaves them as
            // they are.
            if (!Lo6Y.Qoao(tempCropSelectionWidth, cropWidth) || !Lo6Y.Qoao(tempCropSelectionHeight, cropHeight))
            {
                EnablePreviewButton();
                EnableClientAreaButton();
            }

            cropX = cropSelectionLeft;
            cropWidth = tempCropSelectionWidth;
            cropY = cropSelectionTop;
            cropHeight = tempCropSelectionHeight;

            SetPreviewing(false);
            Gmc();

            cropChangedByUser = true;
        }

        /// <summary>
        /// Final placement and toolbar raising happen once, after the drag ends.
        /// </summary>
        private void Thumb_DragCompleted(object _, DragCompletedEventArgs __)
        {
            RepositionAllCropUIElements();
            BringToolbarToFront();
        }

        /// <summary>
        /// Starts moving the whole crop. The first cursor point gives the total offset. The last
        /// point gives the per-tick step used when briroTix.NeB() holds.
        /// </summary>
        private void CropAreaElementGrid_MouseLeftButtonDown(object _, MouseButtonEventArgs __)
        {
            hoXu.WoSr cursorPoint;
            hoXu.woDv(out cursorPoint);
            dragStartCursorX = lastCursorX = cursorPoint.CoSd;
            dragStartCursorY = lastCursorY = cursorPoint.ooSQ;

            dragStartLeft = cropX;
            dragStartTop = cropY;
            dragStartRight = cropX + cropWidth;
            dragStartBottom = cropY + cropHeight;

            if (!mouseDragTimer.IsEnabled)
            {
                mouseDragTimer.Start();
            }

            cropDragLeftButtonDown = true;
        }

        private void CropAreaElementGrid_MouseUp(object __, MouseButtonEventArgs ___)
        {
            if (!cropDragLeftButtonDown)
            {
                return;
            }

            BringToolbarToFront();
            cropDragLeftButtonDown = false;
        }

        /// <summary>
        /// Polls every 10 ms. Polling stops as soon as the left button is found released, but this
        /// last tick is still processed.
        /// </summary>
        private void MouseDragTimer_Tick(object _, EventArgs __)
        {
            bool leftButtonDown = Mouse.LeftButton == MouseButtonState.Pressed;
            if (!leftButtonDown)
            {
                mouseDragTimer.Stop();
            }

            // When ToolsYZ.npF.uyo() returns this window's handle, the tick does nothing and
            // leaves the work to the MouseMove handlers.
            if (ToolsYZ.npF.uyo() == Handle)
            {
                return;
            }

            if (selectingArea)
            {
                SelectArea();
            }
            else if (leftButtonDown)
            {
                DragCropWindow();
            }
            else
            {
                // A release that CropAreaElementGrid_MouseUp never saw still ends the move here.
                cropDragLeftButtonDown = false;
            }
        }

        /// <summary>
        /// Position is the start edge plus the total cursor offset since button-down, not a sum of
        /// per-tick steps, so rounding does not accumulate. The offsets go through noXc.KoXr and
        /// noXc.soXJ and are truncated to int.
        /// </summary>
        private void DragCropWindow()
        {
            hoXu.WoSr cursorPoint;
            hoXu.woDv(out cursorPoint);

            int differenceX = (int)VoX4.noXc.KoXr(cursorPoint.CoSd - dragStartCursorX);
            int differenceY = (int)VoX4.noXc.soXJ(cursorPoint.ooSQ - dragStartCursorY);

            var x = dragStartLeft + differenceX;
            var y = dragStartTop + differenceY;

            if (briroTix.NeB())
            {
                // Per-tick step in raw cursor units, used for shifting the briroTix region.
                var differenceXF = cursorPoint.CoSd - lastCursorX;
                var differenceYF = cursorPoint.ooSQ - lastCursorY;
                MoveCropWindowAllAxes(x, y, differenceXF, differenceYF);
                lastCursorX = cursorPoint.CoSd;
                lastCursorY = cursorPoint.ooSQ;
            }
            else
            {
                MoveCropWindowAllAxes(x, y);
            }
        }

        /// <summary>
        /// Clamps the crop inside the canvas and keeps its size. When briroTix.NeB() holds, the
        /// briroTix region is shifted by the raw step on an axis where the crop spans both edges,
        /// or touches an edge and the step points outward. Example: with the crop against the left
        /// edge and differenceXF -3, newLeft and newRight each move by -3.
        /// </summary>
        private void MoveCropWindowAllAxes(double x, double y, int differenceXF = 0, int differenceYF = 0)
        {
            if (x < 0)
            {
                cropX = 0;
            }
            else if (x + cropWidth > MainCanvas.ActualWidth)
            {
                cropX = MainCanvas.ActualWidth - cropWidth;
            }
            else
            {
                cropX = x;
            }

            if (y < 0)
            {
                cropY = 0;
            }
            else if (y + cropHeight > MainCanvas.ActualHeight)
            {
                cropY = MainCanvas.ActualHeight - cropHeight;
            }
            else
            {
                cropY = y;
            }

            if (briroTix.NeB())
            {
                var left = ReachedLeft();
                var right = ReachedRight();
                var top = ReachedTop();
                var bottom = ReachedBottom();

                var newLeft = briroTix.jeQ();
                var newRight = briroTix.Weq();
                var newTop = briroTix.Lew();
                var newBottom = briroTix.Lex();

                var xChanged = false;
                var yChanged = false;
                if ((left && right) || (left && differenceXF < 0) || (right && differenceXF > 0))
                {
                    newLeft += differenceXF;
                    newRight += differenceXF;
                    xChanged = true;
                }

                if ((top && bottom) || (top && differenceYF < 0) || (bottom && differenceYF > 0))
                {
                    newTop += differenceYF;
                    newBottom += differenceYF;
                    yChanged = true;
                }

                if (xChanged || yChanged)
                {
                    FullscreenMoveCropWindow(newLeft, newTop, newRight, newBottom);
                }
            }

            cropChangedByUser = true;

            SetPreviewing(false);
            Gmc();
        }

        private void Window_MouseMove(object _, MouseEventArgs __)
        {
            if (!cropDragLeftButtonDown)
            {
                return;
            }

            DragCropWindow();
        }

        /// <summary>
        /// Shifts the region back inside 0..bqI() and 0..CqL() without changing its size. Example:
        /// left -5 and right 95 become 0 and 100. The low edge is checked first, so a region wider
        /// than the bound ends with left 0 and its right past the bound. D2R takes left, right,
        /// top, bottom in that order.
        /// </summary>
        private void FullscreenMoveCropWindow(int left, int top, int right, int bottom)
        {
            if (!briroTix.NeB())
            {
                return;
            }

            int adjust;

            if (left < 0)
            {
                // Too far to the left
                adjust = -left;
                left += adjust;
                right += adjust;
            }
            else if (right > briroTix.bqI())
            {
                // Too far to the right
                adjust = right - briroTix.bqI();
                left -= adjust;
                right -= adjust;
            }

            if (top < 0)
            {
                // Too far to the top
                adjust = -top;
                top += adjust;
                bottom += adjust;
            }
            else if (bottom > briroTix.CqL())
            {
                // Too far to the bottom
                adjust = bottom - briroTix.CqL();
                top -= adjust;
                bottom -= adjust;
            }

            briroTix.D2R(left, right, top, bottom, false, false);
        }

        /// <summary>
        /// Starts a new selection only when no selector is shown. The crop begins as an 8x8 square
        /// at the click point, truncated to whole units.
        /// </summary>
        private void MainCanvas_MouseLeftButtonDown(object _, MouseButtonEventArgs __)
        {
            if (cropSelectorVisible)
            {
                return;
            }

            selectingArea = true;
            ShowCropSelector();

            hoXu.WoSr cursorPoint;
            hoXu.woDv(out cursorPoint);

            dragStartCursorX = cursorPoint.CoSd;
            dragStartCursorY = cursorPoint.ooSQ;

            Point position = Mouse.GetPosition(MainCanvas);

            cropX = dragStartLeft = (int)position.X;
            cropY = dragStartTop = (int)position.Y;

            cropWidth = cropHeight = 8;

            if (!mouseDragTimer.IsEnabled)
            {
                mouseDragTimer.Start();
            }
        }

        /// <summary>
        /// Ends area selection and reopens the toolbar popup, which brings it to the front.
        /// </summary>
        private void MainCanvas_MouseLeftButtonUp(object __, MouseButtonEventArgs ___)
        {
            if (selectingArea)
            {
                selectingArea = false;
                ToolbarPopup.IsOpen = false;
                ToolbarPopup.IsOpen = true;
                RepositionAllCropUIElements();
            }

            if (cropSelectorVisible)
            {
                hoXu.eoDZ(Handle);
            }
        }

        private void MainCanvas_MouseMove(object __, MouseEventArgs ___)
        {
            if (!selectingArea)
            {
                return;
            }

            SelectArea();
        }

        /// <summary>
        /// Grows the new selection from the click point in either direction. An axis changes only
        /// once the cursor has moved at least 8 from the start along it, so the initial 8x8 holds
        /// until then. Going past 0 clamps to the window edge: starting at x 100 with dx -150 gives
        /// cropX 0 and width 100.
        /// </summary>
        private void SelectArea()
        {
            // A release that never reached the canvas is treated the same as MouseLeftButtonUp.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                MainCanvas_MouseLeftButtonUp(null, null);
                return;
            }

            hoXu.WoSr currentCursorPosition;
            hoXu.woDv(out currentCursorPosition);
            double dx = VoX4.noXc.KoXr(currentCursorPosition.CoSd - dragStartCursorX);
            double dy = VoX4.noXc.soXJ(currentCursorPosition.ooSQ - dragStartCursorY);

            if (Math.Abs(dx) >= 8)
            {
                if (dx >= 0)
                {
                    if (cropX + dx <= ActualWidth)
                    {
                        cropX = dragStartLeft;
                        cropWidth = dx;
                    }
                    else
                    {
                        cropWidth = ActualWidth - cropX;
                    }
                }
                else
                {
                    if (dragStartLeft + dx >= 0)
                    {
                        cropWidth = -dx;
                        cropX = dragStartLeft + dx;
                    }
                    else
                    {
                        cropX = 0;
                        cropWidth = dragStartLeft;
                    }
                }
            }

            if (Math.Abs(dy) >= 8)
            {
                if (dy >= 0)
                {
                    if (cropY + dy <= ActualHeight)
                    {
                        cropY = dragStartTop;
                        cropHeight = dy;
                    }
                    else
                    {
                        cropHeight = ActualHeight - cropY;
                    }
                }
                else
                {
                    if (dragStartTop + dy >= 0)
                    {
                        cropHeight = -dy;
                        cropY = dragStartTop + dy;
                    }
                    else
                    {
                        cropY = 0;
                        cropHeight = dragStartTop;
                    }
                }
            }

            cropChangedByUser = true;

            RepositionAllCropUIElements();
        }

        private void CancelCropSelection()
        {
            Log.Info("Handling cancel request");
            briroTix.x2T(true);
        }

        private void FinishCropSelection()
        {
            Log.Info("Handling finish request");
            SetCropRegion();
            briroTix.x2T(false);
        }

        private void CancelButton_Click(object _, RoutedEventArgs __)
        {
            CancelCropSelection();
        }

        /// <summary>
        /// Returns to the full view. The crop is traced into region coordinates before the view and
        /// overlay size change, then mapped back, so it stays on the same content. previewing is
        /// cleared directly to skip SetPreviewing's reset to the whole canvas.
        /// </summary>
        private void FullscreenButton_Click(object _, RoutedEventArgs __)
        {
            if (!briroTix.NeB())
            {
                return;
            }

            Log.Info("Handling fullscreen button request");

            TraceCropSelectionRegion(out int cropSelectionLeft, out int cropSelectionRight, out int cropSelectionTop,
                out int cropSelectionBottom);

            briroTix.f2x(briroTix.NeB(), false);

            Wma();

            DisplayCrop(cropSelectionLeft, cropSelectionTop, cropSelectionRight, cropSelectionBottom);

            previewing = false;

            RepositionAllCropUIElements();

            FullscreenButton.Visibility = Visibility.Hidden;
            EnablePreviewButton();
            EnableClientAreaButton();
            Dispatcher.InvokeAsync(RefreshAfterFullscreen, DispatcherPriority.ApplicationIdle);
        }

        private void RestartButton_Click(object _, RoutedEventArgs __)
        {
            Log.Info("Handling reset crop request");

            SetPreviewing(false, true);

            if (!cropSelectorVisible || briroTix.NeB())
            {
                FullscreenButton.Visibility = Visibility.Hidden;
            }

            ShowEmptyCrop();
            EnablePreviewButton();
            briroTix.q2f(true);
            Wma();
        }

        private void ApplyButton_Click(object _, RoutedEventArgs __)
        {
            FinishCropSelection();
        }

        /// <summary>
        /// Applies the current crop, resizes the overlay to the owner, and then shows the whole
        /// canvas as the selection.
        /// </summary>
        private void PreviewButton_Click(object _, RoutedEventArgs __)
        {
            Log.Info("Handling preview crop request");
            SetCropRegion();
            ShowFullscreenButton();
            DisablePreviewButton();
            Cmv(briroTix.D2W().Width, briroTix.D2W().Height);
            SetPreviewing(true, true);
        }

        /// <summary>
        /// Goes back to the full view first, which is a no-op unless briroTix.NeB() holds. It then
        /// selects from yOffset down to the full capture size.
        /// </summary>
        private void ClientAreaButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Handling select crop client area request");
            FullscreenButton_Click(sender, e);

            briroTix.M2C(out int captureWidth, out int captureHeight);
            // Runs before sis() and js4() are read for the offset.
            briroTix.z2Z().l0N();

            int yOffset = 0;
            yOffset += (int)Math.Round(briroTix.z2Z().sis() * briroTix.z2Z().js4().WHY());

            cropChangedByUser = true;

            DisplayCrop(0, yOffset, captureWidth, captureHeight);

            if (cropSelectorVisible)
            {
                RepositionAllCropUIElements();
            }
            else
            {
                ShowCropSelector();
            }

            DisableClientAreaButton();
        }

        private void ShowFullscreenButton()
        {
            if (FullscreenButton.Visibility == Visibility.Visible)
            {
                return;
            }

            FullscreenButton.Visibility = Visibility.Visible;
        }

        private void DisablePreviewButton()
        {
            if (!PreviewButton.IsEnabled)
            {
                return;
            }

            DisableButton(PreviewButton, PreviewButtonIcon);
        }

        private void EnablePreviewButton()
        {
            if (PreviewButton.IsEnabled)
            {
                return;
            }

            EnableButton(PreviewButton, PreviewButtonIcon, previewButtonIconBrush);
        }

        private void DisableClientAreaButton()
        {
            DisableButton(ClientAreaButton, ClientAreaButtonIcon);
        }

        private void EnableClientAreaButton()
        {
            EnableButton(ClientAreaButton, ClientAreaButtonIcon, clientAreaButtonIconBrush);
        }

        private static void DisableButton(Button button, ModernWpf.Controls.SymbolIcon icon)
        {
            button.IsEnabled = false;
            icon.Foreground = Brushes.Gray;
        }

        private static void EnableButton(Button button, ModernWpf.Controls.SymbolIcon icon, Brush iconBrush)
        {
            button.IsEnabled = true;
            icon.Foreground = iconBrush;
        }

        private void UpdateCropSelectorPopupLocation()
        {
            Poa6.xoav(CropSelectorPopup, Handle, cropX - 1, cropY - 1, false);
        }

        /// <summary>
        /// Places the toolbar right-aligned and 5 below the crop, or below the window's
        /// bottom-right corner when no selector is shown. Example: a crop at x 100 and width 300
        /// with a 120-wide toolbar puts the toolbar at x 280.
        /// </summary>
        private void DisplayCropToolbar()
        {
            if (cropSelectorVisible)
            {
                Poa6.xoav(ToolbarPopup, Handle, cropX + cropWidth - ToolbarDockPanel.ActualWidth,
                    cropY + cropHeight + 5, false);
            }
            else
            {
                Poa6.xoav(ToolbarPopup, Handle, ActualWidth - ToolbarDockPanel.ActualWidth,
                    ActualHeight + 5, false);
            }
        }

        private void RefreshToolbar()
        {
            DisplayCropToolbar();
        }

        /// <summary>
        /// Closing and reopening shows the toolbar popup on top again.
        /// </summary>
        private void BringToolbarToFront()
        {
            ToolbarPopup.IsOpen = false;
            ToolbarPopup.IsOpen = true;
        }

        private void ToolbarDockPanel_SizeChanged(object _, SizeChangedEventArgs __)
        {
            DisplayCropToolbar();
        }

        private void Crop_MouseEnter(object _, System.Windows.Input.MouseEventArgs __)
        {
            briroTix.D2W()?.cTN();
        }

        private void Crop_MouseLeave(object _, System.Windows.Input.MouseEventArgs __)
        {
            briroTix.D2W()?.qTL();
        }

        /// <summary>
        /// Moves one step of 1 per key press. Holding a perpendicular arrow adds a diagonal step,
        /// and Up or Left wins when both keys of a pair are held. CropCommands_KeyDown passes only
        /// arrow keys, so the default throw is not reached from there.
        /// </summary>
        private void OffsetCropWindow(System.Windows.Input.Key key)
        {
            int xOffset;
            int yOffset;

            switch (key)
            {
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.Right:
                    xOffset = key == System.Windows.Input.Key.Left ? -1 : 1;
                    yOffset = 0;
                    if (Keyboard.IsKeyDown(System.Windows.Input.Key.Up))
                    {
                        yOffset = -1;
                    }
                    else if (Keyboard.IsKeyDown(System.Windows.Input.Key.Down))
                    {
                        yOffset = 1;
                    }

                    break;
                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Down:
                    yOffset = key == System.Windows.Input.Key.Up ? -1 : 1;
                    xOffset = 0;
                    if (Keyboard.IsKeyDown(System.Windows.Input.Key.Left))
                    {
                        xOffset = -1;
                    }
                    else if (Keyboard.IsKeyDown(System.Windows.Input.Key.Right))
                    {
                        xOffset = 1;
                    }

                    break;
                default:
                    throw new ArgumentException("Invalid key parameter", "key");
            }

            MoveCropWindowAllAxes(cropX + xOffset, cropY + yOffset, xOffset, yOffset);
        }

        private void CropCommands_KeyDown(object _, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter:
                    FinishCropSelection();
                    break;
                case System.Windows.Input.Key.Escape:
                    CancelCropSelection();
                    break;
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Down:
                    OffsetCropWindow(e.Key);
                    break;
            }
        }

        /// <summary>
        /// The signature fits LocationChanged, so this also serves as that handler. The var pattern
        /// always matches, so only the null test decides the early return.
        /// </summary>
        public void Wma(object _ = null, EventArgs __ = null)
        {
            if (briroTix.D2W() is var _window && _window is null)
            {
                return;
            }

            Cmv(_window.ActualWidth, _window.ActualHeight);
        }

        private void DeleteRegions()
        {
            if (darkenedRegion != IntPtr.Zero)
            {
                hoXu.Xolx(darkenedRegion);
                darkenedRegion = IntPtr.Zero;
            }

            if (cropHoleRegion != IntPtr.Zero)
            {
                hoXu.Xolx(cropHoleRegion);
                cropHoleRegion = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Follows the owner's position and also sets the canvas size, because SetPreviewing and
        /// the edge checks read MainCanvas.
        /// </summary>
        public void Cmv(double width, double height)
        {
            Left = briroTix.D2W().Left;
            Top = briroTix.D2W().Top;
            Width = MainCanvas.Width = width;
            Height = MainCanvas.Height = height;
            DisplayCropToolbar();

            if (CropSelectorPopup.IsOpen)
            {
                UpdateCropSelectorPopupLocation();
            }
        }

        /// <summary>
        /// Does nothing while the selector is hidden.
        /// </summary>
        public void Gmc()
        {
            if (cropSelectorVisible)
            {
                RepositionAllCropUIElements();
            }
        }

        /// <summary>
        /// Inverse of LoadCrop, into region coordinates. Under briroTix.NeB() the overlay shows
        /// the current briroTix region, so that region's left and top are added. Example: region
        /// left 100 and width 400, overlay Width 800 and cropX 200 give a left of 200.
        /// </summary>
        private void TraceCropSelectionRegion(out int cropSelectionLeft, out int cropSelectionRight, out int cropSelectionTop,
            out int cropSelectionBottom)
        {
            int scrArea, scrTop, scrWidth, scrHeight;
            if (briroTix.NeB())
            {
                scrArea = briroTix.jeQ();
                scrTop = briroTix.Lew();
                scrWidth = briroTix.Weq() - briroTix.jeQ();
                scrHeight = briroTix.Lex() - briroTix.Lew();
            }
            else
            {
                scrArea = scrTop = 0;
                briroTix.M2C(out scrWidth, out scrHeight);
            }

            cropSelectionLeft = scrArea + (int)Math.Round(cropX / Width * scrWidth);
            cropSelectionTop = scrTop + (int)Math.Round(cropY / Height * scrHeight);

            cropSelectionRight = scrArea + (int)Math.Round((cropX + cropWidth) / Width * scrWidth);
            cropSelectionBottom = scrTop + (int)Math.Round((cropY + cropHeight) / Height * scrHeight);
        }

        /// <summary>
        /// Touching an edge counts as reaching it; this holds for all four checks.
        /// </summary>
        private bool ReachedLeft()
        {
            return cropX <= 0;
        }

        private bool ReachedRight()
        {
            return cropX + cropWidth >= MainCanvas.ActualWidth;
        }

        private bool ReachedTop()
        {
            return cropY <= 0;
        }

        private bool ReachedBottom()
        {
            return cropY + cropHeight >= MainCanvas.ActualHeight;
        }

        /// <summary>
        /// Pushes the crop to briroTix. A crop covering the whole canvas changes nothing. An
        /// unedited crop, where briroTix.zeO() holds, goes through v2j instead of being traced
        /// again.
        /// </summary>
        private void SetCropRegion()
        {
            if (!cropSelectorVisible)
            {
                briroTix.f2x(false, true);
                return;
            }

            if (ReachedLeft() && ReachedTop() && ReachedRight() && ReachedBottom())
            {
                // Screen region was not resized at all, do not touch it

                return;
            }

            if (!cropChangedByUser && briroTix.zeO())
            {
                briroTix.v2j();
                return;
            }

            TraceCropSelectionRegion(out int cropSelectionLeft, out int cropSelectionRight, out int cropSelectionTop,
                out int cropSelectionBottom);

            briroTix.D2R(cropSelectionLeft, cropSelectionRight, cropSelectionTop, cropSelectionBottom,
                true, true);
        }

        private void OwnerWindow_Closing(object _, CancelEventArgs __)
        {
            Close();
        }

        private void RefreshAfterReset()
        {
            RefreshToolbar();
            Dispatcher.InvokeAsync(UpdateCropRegion, DispatcherPriority.ApplicationIdle);
        }

        private void RefreshAfterFullscreen()
        {
            RefreshToolbar();
            Dispatcher.InvokeAsync(UpdateCropRegion, DispatcherPriority.ApplicationIdle);
        }
    }
}
