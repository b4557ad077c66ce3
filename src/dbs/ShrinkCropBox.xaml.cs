using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ModernWpf.Controls;

namespace dbs
{
  public partial class mbE : Window
  {
    private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("VKHFI");
    private nint handle;
    private bool restoreSourceOnClose = true;
    // Base params
    private bool isClosing;
    private bool isDraggingCropArea; // TRUE if actual crop area is being dragged
    private int dragStartX, lastMouseX;
    private int dragStartY, lastMouseY;
    private bool isSelectingNewCrop;
    private bool isCropSelectorShown; // Is the crop popup open
    private readonly bool isCropFromNativeState;
    private readonly bool isNativeParent;
    private readonly osv.CsC managerItem;
    private readonly bool haveWindowManager;
    private readonly tuC.Bu8 windowItem;
    // Regions
    private nint windowRegion = IntPtr.Zero;
    private nint cropRegion = IntPtr.Zero;
    // Timers
    private DispatcherTimer mouseCheckTimer, repositionTimer;
    // Popup exceptions
    private nint popupExclusionHandle = IntPtr.Zero;
    // State
    private double cropLeft, cropTop, cropWidth, cropHeight;
    private bool isClientAreaSelected;
    // Tracking for thumb dragging
    private double dragRight, dragBottom;
    private double dragLeft, dragTop;
    // Prevents recalculation of crop config to sub-pixel precision
    private bool recalculateRealCrop;
    private bool isOwnerForeground; // TRUE if owner is the foreground window
    private Brush previewIconBrush;
    private readonly HJ5.FJS sourceWindow;
    private readonly bool startedUncropped;
    private Style clientAreaButtonStyle;
    private Style clientAreaButtonDisabledStyle;

    /// <summary>Gets the window's native handle.</summary>
    public nint jtB()
    {
      return this.handle;
    }

    /// <summary>Sets the window's native handle.</summary>
    private void SetHandle(nint value)
    {
      this.handle = value;
    }

    /// <summary>Defines whether the source window is restored when this window closes.</summary>
    public bool AEY()
    {
      return this.restoreSourceOnClose;
    }

    /// <summary>Defines whether the source window is restored when this window closes.</summary>
    public void YE2(bool value)
    {
      this.restoreSourceOnClose = value;
    }

    /// <summary>Defines whether this window is in the process of being closed.</summary>
    public bool CEO()
    {
      return this.isClosing;
    }

    /// <summary>Defines whether this window is in the process of being closed.</summary>
    public void TEc(bool value)
    {
      this.isClosing = value;
    }

    /// <summary>Checks whether a crop configuration is present.</summary>
    private bool HaveCropConfig()
    {
      return this.haveWindowManager && this.managerItem.T6A();
    }

    /// <summary>Checks whether the crop selection is being done on a window manager item in shrink mode.</summary>
    private bool IsEditingManagerCrop()
    {
      return this.haveWindowManager && this.managerItem.K6N() && !this.isNativeParent;
    }

    /// <summary>Gets the native window handle of the selected window / window manager item.</summary>
    private nint GetTargetHandle()
    {
      // The native parent always uses windowItem. Otherwise the manager window is used when
      // present, with windowItem as the fallback. The size and position getters below follow the
      // same rule.
      return this.isNativeParent ? this.windowItem.XVV() : (this.managerItem.K9W() != null ? this.managerItem.K9W().yLe() : this.windowItem.XVV());
    }

    /// <summary>Gets the width of the selected window / window manager item.</summary>
    private double GetTargetWidth()
    {
      // J4WS/B4WP are applied to windowItem values but not to the manager window's, whose values
      // are used as they are.
      return this.isNativeParent ? n4W3.W4WA.J4WS(this.windowItem.zw9()) : (this.managerItem.K9W() != null ? this.managerItem.K9W().Width : n4W3.W4WA.J4WS(this.windowItem.zw9()));
    }

    /// <summary>Gets the height of the selected window / window manager item.</summary>
    private double GetTargetHeight()
    {
      return this.isNativeParent ? n4W3.W4WA.B4WP(this.windowItem.MwU()) : (this.managerItem.K9W() != null ? this.managerItem.K9W().Height : n4W3.W4WA.B4WP(this.windowItem.MwU()));
    }

    /// <summary>Gets the X-position of the selected window / window manager item.</summary>
    private double GetTargetLeft()
    {
      return this.isNativeParent ? n4W3.W4WA.J4WS(this.windowItem.Bwo()) : (this.managerItem.K9W() != null ? this.managerItem.K9W().Left : n4W3.W4WA.J4WS(this.windowItem.Bwo()));
    }

    /// <summary>Gets the Y-position of the selected window / window manager item.</summary>
    private double GetTargetTop()
    {
      return this.isNativeParent ? n4W3.W4WA.B4WP(this.windowItem.iwE()) : (this.managerItem.K9W() != null ? this.managerItem.K9W().Top : n4W3.W4WA.B4WP(this.windowItem.iwE()));
    }

    public mbE()
    {
      S3.YA.J4W().jr(false);
      this.InitializeComponent();
    }

    /// <summary>Handles window creation for WindowManageItems.</summary>
    public mbE(osv.CsC managerItem, HJ5.FJS sourceWindow, bool isCropFromNativeState)
      : this()
    {
      Log.Info("Loading ShrinkCropBox from ShrinkManagerItem");

      this.haveWindowManager = true;

      this.managerItem = managerItem;
      this.windowItem = managerItem.R9R();
      this.isCropFromNativeState = isCropFromNativeState;

      this.isNativeParent = false;

      // True only when starting from the native state while u9G() is false. Cancel then just
      // closes, and ApplyCrop forces F9x(true).
      this.startedUncropped = isCropFromNativeState && !managerItem.u9G();
      this.sourceWindow = sourceWindow;

      this.Initialize();
    }

    /// <summary>Handles window creation for WindowItems.</summary>
    public mbE(tuC.Bu8 windowItem, bool haveWindowManager, HJ5.FJS sourceWindow)
      : this()
    {
      Log.Info("Loading ShrinkCropBox from WindowItem");

      this.windowItem = windowItem;
      this.haveWindowManager = haveWindowManager;
      this.managerItem = windowItem.kjs();

      this.isCropFromNativeState = true;

      this.isNativeParent = true;

      this.startedUncropped = windowItem.mhF() && !windowItem.kjs().u9G();
      this.sourceWindow = sourceWindow;
      this.Initialize();
    }

    /// <summary>Does some preparations depending on the constructor used.</summary>
    private void Initialize()
    {
      // InitializeComponent has already run through this(), so named elements and resources exist.
      // The handle is created now so the native calls below work before the window is shown.
      this.SetHandle(new WindowInteropHelper(this).EnsureHandle());

      L47R.K47g.x477(this.jtB(), 128U);
      L47R.K47g.U47P(this.jtB(), 262144U);

      this.mouseCheckTimer = new DispatcherTimer()
      {
        Interval = TimeSpan.FromMilliseconds(10.0)
      };
      this.mouseCheckTimer.Tick += new EventHandler(this.OnMouseCheckTick);

      this.repositionTimer = new DispatcherTimer()
      {
        Interval = TimeSpan.FromMilliseconds(250.0)
      };
      this.repositionTimer.Tick += new EventHandler(this.OnRepositionTimerTick);

      // ClearExclusions undoes this registration with K4eM on close, and the crop popup gets the
      // same registration in OnCropPopupOpened.
      y4eq.d4ee.B4e6(this.GetTargetHandle(), this.jtB());

      this.isCropSelectorShown = this.HaveCropConfig();

      this.previewIconBrush = this.PreviewButtonIcon.Foreground;
      this.clientAreaButtonStyle = this.FindResource("ClientAreaBtnStyle") as Style;
      this.clientAreaButtonDisabledStyle = this.FindResource("ClientAreaBtnDisabledStyle") as Style;

      this.SubscribeManagerWindow();
    }

    public void rb9(object sender = null, CancelEventArgs e = null)
    {
      this.Close();
    }

    /// <summary>Repositions the toolbar popup on window manager repositions.</summary>
    private void OnRepositionTimerTick(object sender, EventArgs e)
    {
      this.PositionToolbar();
      // The timer stops itself after one tick, so each start produces exactly one toolbar
      // reposition.
      this.repositionTimer.Stop();
    }

    /// <summary>Prepares the crop popup.</summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
      this.ats(this.GetTargetWidth(), this.GetTargetHeight());
      this.LoadCropConfig();

      if (this.isCropSelectorShown)
      {
        this.ShowCropSelector();

        if (this.isCropFromNativeState && this.IsEditingManagerCrop())
        {
          this.FullscreenButton.Visibility = Visibility.Visible;
          this.PreviewButton.Visibility = Visibility.Visible;
          this.DisablePreviewButton();
        }
      }
      else
      {
        this.ShowEmptyCropState();
      }

      this.et1();
      // This runs at ApplicationIdle so the toolbar has been measured before it is placed.
      // OnToolbarSizeChanged corrects it again later.
      _ = this.Dispatcher.InvokeAsync(this.UpdateToolbarPosition, DispatcherPriority.ApplicationIdle);
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
      this.UnsubscribeManagerWindow();
      this.ClearRegions();
      this.ClearExclusions();

      // The source window is restored only if restoring is still enabled and a source window was
      // given.
      if (this.AEY())
      {
        if (this.sourceWindow != null)
        {
          this.windowItem?.kjs()?.U1k(this.sourceWindow);
        }
      }
    }

    private void ClearPopupExclusion()
    {
      if (this.popupExclusionHandle == IntPtr.Zero)
        return;

      y4eq.d4ee.K4eM(this.popupExclusionHandle);
      this.popupExclusionHandle = IntPtr.Zero;
    }

    private void ClearExclusions()
    {
      y4eq.d4ee.K4eM(this.jtB());
      this.ClearPopupExclusion();
    }

    private void SubscribeManagerWindow()
    {
      if (!this.isNativeParent && this.managerItem.K9W() != null)
      {
        this.managerItem.K9W().LocationChanged += new EventHandler(this.Htt);
        this.managerItem.K9W().Closing += new CancelEventHandler(this.rb9);
      }
    }

    private void LoadCropConfig()
    {
      if (!this.HaveCropConfig())
        return;

      if (this.IsEditingManagerCrop())
        return;

      this.LoadCrop(this.managerItem.x6Y(), this.managerItem.B6Z(), this.managerItem.b6c(), this.managerItem.E6R());
    }

    private void LoadCropToRender(int left, int top, int right, int bottom, int sourceWidth, int sourceHeight)
    {
      Log.Info("Loading crop configuration to render");
      // Source pixels are scaled to the window's current size. With left 100, sourceWidth 1000 and
      // ActualWidth 500, cropLeft = 50. Width is scaled from right - left, so both use the same
      // factor.
      this.cropLeft = Math.Round((double)left / (double)sourceWidth * base.ActualWidth);
      this.cropTop = Math.Round((double)top / (double)sourceHeight * base.ActualHeight);
      this.cropWidth = Math.Round((double)(right - left) / (double)sourceWidth * base.ActualWidth);
      this.cropHeight = Math.Round((double)(bottom - top) / (double)sourceHeight * base.ActualHeight);
    }

    private void LoadCrop(int left, int top, int right, int bottom)
    {
      this.windowItem.NQM();
      this.LoadCropToRender(left, top, right, bottom, this.windowItem.vwy(), this.windowItem.VwC());
    }

    private void UnsubscribeManagerWindow()
    {
      if (!this.isNativeParent && this.managerItem.K9W() != null)
      {
        // A new delegate with the same target and method removes the earlier subscription. K9W()
        // must return the same window as at subscribe time.
        this.managerItem.K9W().LocationChanged -= new EventHandler(this.Htt);
        this.managerItem.K9W().Closing -= new CancelEventHandler(this.rb9);
      }
    }

    /// <summary>Prepares to display the empty crop state (no selection present).</summary>
    private void ShowEmptyCropState()
    {
      Log.Info("Showing empty crop state");
      this.ClearRegions();
      B4WF.a4WH.l4SF(this.jtB(), IntPtr.Zero, true);
      this.cropLeft = this.cropTop = this.cropWidth = this.cropHeight = 0.0;
      this.CropSelectorPopup.Width = this.CropSelectorPopup.Height = 1.0;
      this.UpdateCropRegion();
      this.CropSelectorPopup.IsOpen = false;
      this.SelectCropText.Visibility = Visibility.Visible;
      this.PreviewButtonGrid.Visibility = Visibility.Collapsed;
      this.RestartButton.Visibility = Visibility.Collapsed;
      this.EnableClientAreaButton();
      this.isCropSelectorShown = false;
    }

    /// <summary>Prepares to display the crop selector.</summary>
    private void ShowCropSelector()
    {
      Log.Info("Showing crop selector");
      this.SelectClientArea(this.IsEditingManagerCrop());
      this.SelectCropText.Visibility = Visibility.Collapsed;
      this.RestartButton.Visibility = Visibility.Visible;

      if (this.isNativeParent && this.windowItem.mhF())
      {
        G8W.G8N.M87(this.FullscreenButton, this.managerItem.K6N());
        G8W.G8N.M87(this.PreviewButtonGrid, !this.managerItem.K6N());
      }
      else
      {
        this.PreviewButtonGrid.Visibility = Visibility.Visible;
      }

      this.CropSelectorPopup.IsOpen = true;
      this.UpdateCropPopup();
      this.isCropSelectorShown = true;
    }

    /// <summary>Updates the crop popup, the crop region and the toolbar.</summary>
    private void UpdateCropPopup()
    {
      this.ResizeCropPopup();
      this.UpdateCropRegion();
      this.UpdateToolbarPosition();
    }

    /// <summary>Resizes the crop popup.</summary>
    private void ResizeCropPopup()
    {
      this.PositionCropPopup();
      // The popup is 2 units larger than the crop and is placed 1 unit up and left of it by
      // PositionCropPopup. With cropWidth 100 it is 102 wide, starting at cropLeft - 1.
      this.CropSelectorPopup.Width = this.cropWidth + 2.0;
      this.CropSelectorPopup.Height = this.cropHeight + 2.0;
      this.CropAreaElementGrid.Width = this.CropSelectorPopup.Width;
      this.CropAreaElementGrid.Height = this.CropSelectorPopup.Height;
    }

    /// <summary>Defines the crop area.</summary>
    private void UpdateCropRegion()
    {
      if (this.windowRegion != IntPtr.Zero)
        B4WF.a4WH.V4Ss(this.windowRegion);
      this.windowRegion = B4WF.a4WH.s4Sf(0, 0, (int) n4W3.W4WA.p4Wp(base.ActualWidth), (int) n4W3.W4WA.a4Wx(base.ActualHeight));

      if (this.cropRegion != IntPtr.Zero)
        B4WF.a4WH.V4Ss(this.cropRegion);
      // Any previous handle in each field is passed to V4Ss before being replaced, as ClearRegions
      // does. Repeated updates therefore keep one handle per field.
      this.cropRegion = B4WF.a4WH.s4Sf((int) n4W3.W4WA.p4Wp(this.cropLeft), (int) n4W3.W4WA.a4Wx(this.cropTop), (int) n4W3.W4WA.p4Wp(this.cropLeft + this.cropWidth), (int) n4W3.W4WA.a4Wx(this.cropTop + this.cropHeight));

      B4WF.a4WH.S4SI(this.windowRegion, this.windowRegion, this.cropRegion, 4);

      B4WF.a4WH.l4SF(this.jtB(), this.windowRegion, true);
    }

    /// <summary>Switches to select a client area.</summary>
    private void SelectClientArea(bool enabled, bool force = false)
    {
      // The rectangle is reset to the full canvas on every change of state, whether it is switched
      // on or off. Nothing is reset when the state is unchanged. force only controls whether the
      // popup and region are refreshed.
      if (this.isClientAreaSelected == enabled)
        return;

      this.isClientAreaSelected = enabled;

      this.cropLeft = 0;
      this.cropTop = 0;
      this.cropWidth = this.MainCanvas.Width;
      this.cropHeight = this.MainCanvas.Height;

      if (!force)
        return;

      this.UpdateCropPopup();
      // Two chained idle passes: the toolbar is placed after layout settles, then the region is
      // rebuilt on a further idle pass.
      _ = this.Dispatcher.InvokeAsync(this.RefreshAfterClientAreaSelection, DispatcherPriority.ApplicationIdle);
    }

    private void RefreshAfterClientAreaSelection()
    {
      this.UpdateToolbarPosition();
      _ = this.Dispatcher.InvokeAsync(this.UpdateCropRegion, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Sets the crop popup exclusion zone on open.</summary>
    private void OnCropPopupOpened(object sender, EventArgs e)
    {
      nint hWndDialog = G8W.G8N.P8S(this.CropSelectorPopup);

      // Reopening can reuse the same popup handle, which is then already registered. Otherwise the
      // old handle is removed first, so at most one popup handle is registered at a time.
      if (hWndDialog == this.popupExclusionHandle) return;

      this.ClearPopupExclusion();

      this.popupExclusionHandle = hWndDialog;

      y4eq.d4ee.B4e6(this.GetTargetHandle(), hWndDialog);
    }

    /// <summary>Clears the crop popup exclusion zone on close.</summary>
    private void OnCropPopupClosed(object sender, EventArgs e)
    {
      if (this.popupExclusionHandle == IntPtr.Zero)
        return;

      y4eq.d4ee.K4eM(this.popupExclusionHandle);
      this.popupExclusionHandle = IntPtr.Zero;
    }

    /// <summary>Handles starting the thumb drag.</summary>
    private void OnThumbDragStarted(object sender, DragStartedEventArgs e)
    {
      this.dragLeft = this.cropLeft;
      this.dragTop = this.cropTop;
      this.dragRight = this.cropLeft + this.cropWidth;
      this.dragBottom = this.cropTop + this.cropHeight;
    }

    /// <summary>Handles dragging the thumbs.</summary>
    private void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
    {
      e.Handled = true;

      Thumb thumb = sender as Thumb;
      double left = this.cropLeft;
      double top = this.cropTop;
      double right = this.cropLeft + this.cropWidth;
      double bottom = this.cropTop + this.cropHeight;
      double width, height;

      // Centre-aligned thumbs match no case, so the side thumbs change one axis only and the
      // corner thumbs change both.
      switch (thumb.VerticalAlignment)
      {
        case VerticalAlignment.Top:
          top += e.VerticalChange;
          // The opposite edge comes from the snapshot taken in OnThumbDragStarted. Dragging past
          // it swaps the edges: with dragBottom 300, dragging the top thumb to 340 gives top 300
          // and bottom 340, clamped to ActualHeight.
          if (top <= this.dragBottom)
          {
            if (top < 0.0)
              top = 0.0;
            bottom = this.dragBottom;
          }
          else
          {
            bottom = top <= this.ActualHeight ? top : this.ActualHeight;
            top = this.dragBottom;
          }
          break;
        case VerticalAlignment.Bottom:
          bottom += e.VerticalChange;
          if (bottom >= this.dragTop)
          {
            if (bottom > this.ActualHeight)
              bottom = this.ActualHeight;
            top = this.dragTop;
          }
          else
          {
            top = bottom >= 0.0 ? bottom : 0.0;
            bottom = this.dragTop;
          }
          break;
      }

      switch (thumb.HorizontalAlignment)
      {
        case HorizontalAlignment.Left:
          left += e.HorizontalChange;
          if (left <= this.dragRight)
          {
            if (left < 0.0)
              left = 0.0;
            right = this.dragRight;
          }
          else
          {
            right = left <= this.ActualWidth ? left : this.ActualWidth;
            left = this.dragRight;
          }
          break;
        case HorizontalAlignment.Right:
          right += e.HorizontalChange;
          if (right >= this.dragLeft)
          {
            if (right > this.ActualWidth)
              right = this.ActualWidth;
            left = this.dragLeft;
          }
          else
          {
            left = right >= 0.0 ? right : 0.0;
            right = this.dragLeft;
          }
          break;
      }

      width = right - left;
      height = bottom - top;

      // Width and height never fall to 8 or below. A collapsed side is rebuilt as 8 units from the
      // current cropLeft/cropTop, whichever thumb was used.
      if (width <= 8.0)
      {
        right = this.cropLeft + 8.0;
        left = this.cropLeft;
        width = right - left;
      }
      if (height <= 8.0)
      {
        bottom = this.cropTop + 8.0;
        top = this.cropTop;
        height = bottom - top;
      }

      // The preview and client-area buttons are re-enabled only when wdi returns false for the
      // width or the height compared with the size before this delta. A drag that keeps the size
      // leaves them as they are.
      if (!Cdm.PdF.wdi(width, this.cropWidth) || !Cdm.PdF.wdi(height, this.cropHeight))
      {
        this.EnablePreviewButton();
        this.EnableClientAreaButton();
      }

      this.cropLeft = left;
      this.cropWidth = width;
      this.cropTop = top;
      this.cropHeight = height;
      this.SelectClientArea(false);

      this.et1();

      // Display coordinates have changed, so ApplyCrop must recompute the real crop instead of
      // reusing the stored one.
      this.recalculateRealCrop = true;
    }

    /// <summary>Handles completing the thumb drag.</summary>
    private void OnThumbDragCompleted(object sender, DragCompletedEventArgs e)
    {
      this.UpdateCropPopup();
      this.RefreshPopupOrder();

      this.ApplyCropIfLive();
    }

    /// <summary>Handles starting the crop area dragging.</summary>
    private void OnCropAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
      B4WF.a4WH.Y45p cursor;
      B4WF.a4WH.h4aA(out cursor);

      this.dragStartX = this.lastMouseX = cursor.C457;
      this.dragStartY = this.lastMouseY = cursor.M45P;

      this.dragLeft = this.cropLeft;
      this.dragTop = this.cropTop;
      this.dragRight = this.cropLeft + this.cropWidth;
      this.dragBottom = this.cropTop + this.cropHeight;

      // The timer polls the cursor every 10 ms so the drag can follow the mouse after it leaves
      // the window, where no MouseMove reaches this window.
      if (!this.mouseCheckTimer.IsEnabled)
        this.mouseCheckTimer.Start();

      this.isDraggingCropArea = true;
    }

    /// <summary>Handles ending the crop area dragging.</summary>
    private void OnCropAreaMouseUp(object sender, MouseButtonEventArgs e)
    {
      if (!this.isDraggingCropArea)
        return;
      this.RefreshPopupOrder();

      this.ApplyCropIfLive();

      this.isDraggingCropArea = false;
    }

    /// <summary>Handles moving the mouse on the crop area fast enough.</summary>
    private void OnMouseCheckTick(object sender, EventArgs e)
    {
      bool isPressed = Mouse.LeftButton == MouseButtonState.Pressed;

      // The timer is stopped before the early return below, so it also ends on a tick that
      // otherwise does nothing. The remaining code still runs once on the release tick.
      if (!isPressed)
        this.mouseCheckTimer.Stop();

      if ((IntPtr) y4eq.d4ee.O4lA.lvw() == this.jtB())
        return;

      if (this.isSelectingNewCrop)
      {
        this.UpdateNewSelection();
        return;
      }

      if (isPressed)
      {
        this.MoveCropAreaToMouse();
      }
      else
      {
        this.isDraggingCropArea = false;
      }
    }

    private void MoveCropAreaToMouse()
    {
      // Gets screen position of mouse cursor no matter where it is
      // https://stackoverflow.com/questions/3667749/wpf-get-windows-absolute-mouse-position
      B4WF.a4WH.Y45p cursor;
      B4WF.a4WH.h4aA(out cursor);

      // Calculates coordinates, at the same time rounding them to pixel precision
      int offsetX = (int) n4W3.W4WA.J4WS(cursor.C457 - this.dragStartX);
      int offsetY = (int) n4W3.W4WA.B4WP(cursor.M45P - this.dragStartY);
      // Position is the drag-start snapshot plus the total offset since mouse-down. Rounding in
      // one tick therefore never carries over into the next.
      double left = this.dragLeft + offsetX;
      double top = this.dragTop + offsetY;

      if (this.managerItem.K6N())
      {
        int i, j;

        // This delta is measured from the previous tick, not from the drag start, so each tick
        // adds only the new movement to the manager crop. lastMouseX/Y are advanced only in this
        // branch.
        i = cursor.C457 - this.lastMouseX;
        j = cursor.M45P - this.lastMouseY;

        this.MoveCropArea(left, top, i, j);

        this.lastMouseX = cursor.C457;
        this.lastMouseY = cursor.M45P;
      }
      else
      {
        this.MoveCropArea(left, top);
      }
    }

    /// <summary>Moves the crop area, shifting the manager crop when an edge is reached.</summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    private void MoveCropArea(double x, double y, int deltaX = 0, int deltaY = 0)
    {
      // The clamp leaves the rectangle exactly on an edge, which makes the matching IsAt*Edge
      // check true for the manager shift below.
      if (x < 0.0)
      {
        this.cropLeft = 0.0;
      }
      else if (x + this.cropWidth > this.MainCanvas.ActualWidth)
      {
        this.cropLeft = this.MainCanvas.ActualWidth - this.cropWidth;
      }
      else
      {
        this.cropLeft = x;
      }

      if (y < 0.0)
      {
        this.cropTop = 0.0;
      }
      else if (y + this.cropHeight > this.MainCanvas.ActualHeight)
      {
        this.cropTop = this.MainCanvas.ActualHeight - this.cropHeight;
      }
      else
      {
        this.cropTop = y;
      }

      if (this.managerItem.K6N())
      {
        // Sync actual crop area with popup position relative to the parent window
        if (this.isNativeParent && this.windowItem.mhF())
        {
          this.ApplyCropIfLive();
        }
        else
        {
          bool left = false, top = false;

          int i, j;
          i = this.managerItem.x6Y();
          j = this.managerItem.b6c();

          int k, l;
          k = this.managerItem.B6Z();
          l = this.managerItem.E6R();

          bool leftBorderReached = this.IsAtLeftEdge();
          bool rightBorderReached = this.IsAtRightEdge();
          bool topBorderReached = this.IsAtTopEdge();
          bool bottomBorderReached = this.IsAtBottomEdge();

          // Once the crop rectangle touches a canvas edge, it can't move further, so a push
          // outward shifts the manager's own crop instead: x6Y/b6c are its left/right and B6Z/E6R
          // its top/bottom. When both edges on an axis touch, the crop spans the whole canvas and
          // a push in either direction shifts it. The shift uses the raw cursor delta, not a
          // canvas-unit value.
          if ((leftBorderReached && rightBorderReached) || (leftBorderReached && deltaX < 0) || (rightBorderReached && deltaX > 0))
          {
            i += deltaX;
            j += deltaX;
            left = true;
          }

          if ((topBorderReached && bottomBorderReached) || (topBorderReached && deltaY < 0) || (bottomBorderReached && deltaY > 0))
          {
            k += deltaY;
            l += deltaY;
            top = true;
          }

          if (left || top)
          {
            this.ShiftManagerCrop(i, k, j, l);
          }
        }
      }

      this.recalculateRealCrop = true;
      this.SelectClientArea(false);
      this.et1();
    }

    /// <summary>Handles moving the mouse on the crop area slowly.</summary>
    private void OnWindowMouseMove(object sender, MouseEventArgs e)
    {
      if (this.isDraggingCropArea)
        this.MoveCropAreaToMouse();
    }

    /// <summary>
    /// Moves the rectangle back inside the source bounds without changing its size. Example with
    /// vwy() = 1000: left -5, right 395 becomes 0, 400, and left 650, right 1010 becomes 640, 1000.
    /// Only one side of each axis is corrected, so a rectangle larger than the source stays out of
    /// range on the other side. The order of arguments differs from J1h, which takes left, right,
    /// top, bottom.
    /// </summary>
    private void ShiftManagerCrop(int left, int top, int right, int bottom)
    {
      if (this.managerItem.K6N())
      {
        int shift;

        if (left < 0)
        {
          shift = -left;
          left += shift;
          right += shift;
        }
        else
        {
          if (right > this.windowItem.vwy())
          {
            shift = right - this.windowItem.vwy();
            left -= shift;
            right -= shift;
          }
        }
        if (top < 0)
        {
          shift = -top;
          top += shift;
          bottom += shift;
        }
        else
        {
          if (bottom > this.windowItem.VwC())
          {
            shift = bottom - this.windowItem.VwC();
            top -= shift;
            bottom -= shift;
          }
        }
        this.managerItem.J1h(left, right, top, bottom, false, true, false);
      }
    }

    /// <summary>Handles starting the mouse check timer and preparing the crop popup if not in crop mode.</summary>
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (!this.isCropSelectorShown)
      {
        this.isSelectingNewCrop = true;
        // ShowCropSelector may reset the rectangle to the full canvas through SelectClientArea.
        // The anchor and the 8×8 start size are therefore set after it.
        this.ShowCropSelector();

        B4WF.a4WH.Y45p cursor;
        B4WF.a4WH.h4aA(out cursor);

        this.dragStartX = cursor.C457;
        this.dragStartY = cursor.M45P;
        Point position = Mouse.GetPosition(this.MainCanvas);
        this.dragLeft = this.cropLeft = (int) position.X;
        this.dragTop = this.cropTop = (int) position.Y;
        this.cropWidth = this.cropHeight = 8.0;
        if (!this.mouseCheckTimer.IsEnabled)
          this.mouseCheckTimer.Start();
      }
    }

    /// <summary>Handles finishing the drawing of the crop popup if in new crop mode.</summary>
    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
      if (this.isSelectingNewCrop)
      {
        this.isSelectingNewCrop = false;

        this.RefreshPopupOrder();
        this.UpdateCropPopup();

        this.ApplyCropIfLive();
      }
      // q4av gets this window's handle after every canvas release while a selection exists,
      // including the synthesised release from UpdateNewSelection.
      if (this.isCropSelectorShown)
      {
        B4WF.a4WH.q4av(this.jtB());
      }
    }

    /// <summary>Handles moving the mouse in new crop mode.</summary>
    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
      if (this.isSelectingNewCrop)
        this.UpdateNewSelection();
    }

    private void UpdateNewSelection()
    {
      // Releasing the button outside the window raises no MouseUp here, so the release is
      // synthesised. OnCanvasMouseUp must never read its sender or args, which are null on this
      // path.
      if (Mouse.LeftButton != MouseButtonState.Pressed)
      {
        this.OnCanvasMouseUp(null, null);
        return;
      }

      B4WF.a4WH.Y45p cursor;
      B4WF.a4WH.h4aA(out cursor);

      double offsetX = n4W3.W4WA.J4WS(cursor.C457 - this.dragStartX);
      double offsetY = n4W3.W4WA.B4WP(cursor.M45P - this.dragStartY);

      // Make a minimum crop selection
      if (Math.Abs(offsetX) >= 8.0)
      {
        // Until the cursor has moved 8 units on an axis, the initial 8-unit size from mouse-down
        // stays on that axis.
        if (offsetX >= 0.0)
        {
          if (this.cropLeft + offsetX <= this.ActualWidth)
          {
            this.cropLeft = this.dragLeft;
            this.cropWidth = offsetX;
          }
          else
          {
            this.cropWidth = this.ActualWidth - this.cropLeft;
          }
        }
        else
        {
          // A backward drag anchors the right edge at dragLeft. With dragLeft 100, an offset of
          // -30 gives left 70 and width 30. An offset of -150 stops at left 0 and width 100.
          if (this.dragLeft + offsetX >= 0.0)
          {
            this.cropWidth = -offsetX;
            this.cropLeft = this.dragLeft + offsetX;
          }
          else
          {
            this.cropLeft = 0.0;
            this.cropWidth = this.dragLeft;
          }
        }
      }

      if (Math.Abs(offsetY) >= 8.0)
      {
        if (offsetY >= 0.0)
        {
          if (this.cropTop + offsetY <= this.ActualHeight)
          {
            this.cropTop = this.dragTop;
            this.cropHeight = offsetY;
          }
          else
          {
            this.cropHeight = this.ActualHeight - this.cropTop;
          }
        }
        else
        {
          if (this.dragTop + offsetY >= 0.0)
          {
            this.cropHeight = -offsetY;
            this.cropTop = this.dragTop + offsetY;
          }
          else
          {
            this.cropTop = 0.0;
            this.cropHeight = this.dragTop;
          }
        }
      }

      this.recalculateRealCrop = true;
      this.UpdateCropPopup();
    }

    private void Cancel()
    {
      Log.Info($"Handling cancel request. isCropFromNativeState={this.isCropFromNativeState}");

      // The native parent and a window that started uncropped only close. A window already cropped
      // is brought back through gQ8. A manager edit goes to b1Q(true).
      if (this.isCropFromNativeState)
      {
        if (this.isNativeParent)
        {
          // Window not cropped at all: close prompt
          this.Close();
          return;
        }

        if (this.startedUncropped)
        {
          // Didn't crop a window, we cropped a manager
          this.Close();
          return;
        }

        // Window was already cropped: Bring back to native state regardless of IsShrinkMode
        this.windowItem.gQ8(null, true, true);
      }
      else
      {
        this.managerItem.b1Q(true);
      }
    }

    /// <summary>Handles finish request.</summary>
    private void Finish()
    {
      Log.Info("Handling finish request");
      this.ApplyCrop(this.OnFinishApplied);
    }

    private void OnFinishApplied()
    {
      if (!this.isNativeParent)
      {
        // Apply crop on WindowManagerItem
        this.managerItem.b1Q(false);
      }
      else
      {
        // Apply crop on windowItem through this window's closing request
        this.YE2(false);
        // YE2(false) above makes OnWindowClosing skip U1k, so closing keeps the crop just applied
        // instead of restoring the source window.
        this.Close();
      }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
      this.Cancel();
    }

    private void OnFinishClick(object sender, RoutedEventArgs e)
    {
      this.Finish();
    }

    private void OnFullscreenClick(object sender, RoutedEventArgs e)
    {
      if (!this.managerItem.K6N())
        return;

      Log.Info("Handling fullscreen button request");

      // Get crop state information in windowManagerItem coordinates
      int left, right, top, bottom;
      // The coordinates are taken before gQ8, so the callback, which closes this window first,
      // uses the selection as it stood at the click.
      this.GetCropCoordinates(out left, out right, out top, out bottom);

      if (this.isCropFromNativeState && !this.isNativeParent)
      {
        // The lambda captures left, right, top and bottom, so J1h runs after Close with the values
        // read before gQ8.
        this.windowItem.gQ8(() =>
        {
          this.Close();
          this.windowItem.kjs().J1h(left, right, top, bottom, false, true, false);
          this.windowItem.rQg(true, this.sourceWindow, false, true);
          this.ScheduleActivateTarget();
        }, true, false);
      }
      else
      {
        this.managerItem.c1V(this.managerItem.K6N(), false);
        this.Htt();
        this.LoadCrop(left, top, right, bottom);
        this.isClientAreaSelected = false;
        this.UpdateCropPopup();

        this.FullscreenButton.Visibility = Visibility.Collapsed;

        G8W.G8N.S8p(this.PreviewButtonGrid, Visibility.Visible);
        this.EnablePreviewButton();
        this.EnableClientAreaButton();

        _ = this.Dispatcher.InvokeAsync(() =>
        {
          this.UpdateToolbarPosition();
          _ = this.Dispatcher.InvokeAsync(this.UpdateCropRegion, DispatcherPriority.ApplicationIdle);
        }, DispatcherPriority.ApplicationIdle);
      }
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
      Log.Info("Handling reset crop request");

      if (this.isCropFromNativeState && !this.isNativeParent)
      {
        this.windowItem.gQ8(this.CloseAndRestore, true, true);
        return;
      }

      // force makes the reset refresh the popup and queue the idle passes before the empty state
      // replaces it.
      this.SelectClientArea(false, true);
      if (!this.isCropSelectorShown || this.IsEditingManagerCrop())
        // Hide fullscreen button if not in crop fullscreen mode
        this.FullscreenButton.Visibility = Visibility.Collapsed;

      this.ShowEmptyCropState();
      this.EnablePreviewButton();

      if (!this.isNativeParent)
      {
        // Must do before window size calculation
        this.managerItem.K1j();
      }

      this.Htt();
    }

    private void CloseAndRestore()
    {
      this.Close();
      this.windowItem.rQg(false, this.sourceWindow, false, true);
      this.ScheduleActivateTarget();
    }

    private void ScheduleActivateTarget()
    {
      OBS.cBa.JBp(this.ActivateTarget, "H67ZK");
    }

    /// <summary>Previews the crop on the target.</summary>
    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
      Log.Info($"Handling preview crop request. windowItem.IsShrinkMode={this.windowItem.mhF()}");

      // mhF is read before ApplyCrop, which can change it. The callback branches on the mode as it
      // was at the click.
      bool isShrinkMode = this.windowItem.mhF();
      this.ApplyCrop(() =>
      {
        if (this.isNativeParent)
        {
          if (isShrinkMode)
          {
            this.ShowFullscreenButton();
            G8W.G8N.S8p(this.PreviewButtonGrid, Visibility.Collapsed);
          }
          else
          {
            this.windowItem.kjs().f1r(false, true, this.sourceWindow, false);
            this.YE2(false);
            this.Close();
          }
        }
        else
        {
          this.ShowFullscreenButton();
          this.DisablePreviewButton();
          this.ats(this.managerItem.K9W().Width, this.managerItem.K9W().Height);
          this.SelectClientArea(true, true);
        }
      });
    }

    private void GetClientAreaCrop(out int left, out int top, out int right, out int bottom)
    {
      left = 0;
      top = 0;
      this.windowItem.NQM();
      right = this.windowItem.vwy();
      bottom = this.windowItem.VwC();
      this.windowItem.QQ4();
      top += (int) Math.Round(this.windowItem.Ph0() * this.windowItem.fkY().QCd());
    }

    /// <summary>Handles restoring to native state, icon state and editing the crop area to entire client area.</summary>
    private void OnClientAreaClick(object sender, RoutedEventArgs e)
    {
      Log.Info("Handling select crop client area request");

      if (this.isNativeParent || !this.isCropFromNativeState)
      {
        // OnFullscreenClick returns at once unless K6N() is true. Otherwise the fullscreen change
        // happens before the client-area crop is loaded.
        this.OnFullscreenClick(sender, e);

        int left, top, right, bottom;
        this.GetClientAreaCrop(out left, out top, out right, out bottom);

        this.LoadCrop(left, top, right, bottom);
        this.recalculateRealCrop = true;

        if (this.isCropSelectorShown)
          this.UpdateCropPopup();
        else
          this.ShowCropSelector();

        this.RtW();

        // force applies the crop even when K6N() is false. ApplyCropIfLive still does nothing
        // unless the native parent is in shrink mode.
        this.ApplyCropIfLive(true);
      }
      else
      {
        this.windowItem.gQ8(this.ApplyClientAreaCrop, true, true);
      }
    }

    private void ApplyClientAreaCrop()
    {
      int left, top, right, bottom;
      this.GetClientAreaCrop(out left, out top, out right, out bottom);

      this.windowItem.kjs().J1h(left, right, top, bottom, false, true, false);
      this.windowItem.kjs().c1V(false, false);
      this.Close();
      this.windowItem.rQg(true, this.sourceWindow, false, true);
      this.windowItem.fkb().RtW();

      this.ScheduleActivateTarget();
    }

    private void ShowFullscreenButton()
    {
      if (this.FullscreenButton.Visibility == Visibility.Visible)
        return;
      this.FullscreenButton.Visibility = Visibility.Visible;
    }

    private void DisablePreviewButton()
    {
      if (!this.PreviewButton.IsEnabled)
        return;
      DisableButton(this.PreviewButton, this.PreviewButtonIcon);
    }

    private void EnablePreviewButton()
    {
      if (this.PreviewButton.IsEnabled)
        return;
      EnableButton(this.PreviewButton, this.PreviewButtonIcon, this.previewIconBrush);
    }

    public void RtW()
    {
      this.ClientAreaButton.Style = this.clientAreaButtonDisabledStyle;
      this.ClientAreaButton.IsEnabled = false;
    }

    private void EnableClientAreaButton()
    {
      this.ClientAreaButton.Style = this.clientAreaButtonStyle;
      this.ClientAreaButton.IsEnabled = true;
    }

    private static void DisableButton(System.Windows.Controls.Button button, SymbolIcon icon)
    {
      button.IsEnabled = false;
      icon.Foreground = Brushes.Gray;
    }

    private static void EnableButton(System.Windows.Controls.Button button, SymbolIcon icon, Brush foreground)
    {
      button.IsEnabled = true;
      icon.Foreground = foreground;
    }

    /// <summary>Positions the crop popup on target.</summary>
    private void PositionCropPopup()
    {
      G8W.G8N.C85(this.CropSelectorPopup, this.jtB(), this.cropLeft - 1, this.cropTop - 1, false);
    }

    public void Htt(object sender = null, EventArgs e = null)
    {
      if (this.isNativeParent)
      {
        this.ats(this.GetTargetWidth(), this.GetTargetHeight());
      }
      else
      {
        if (this.managerItem.K9W() == null)
          return;
        this.ats(this.managerItem.K9W().ActualWidth, this.managerItem.K9W().ActualHeight);
      }
    }

    private void ClearRegions()
    {
      // Clear client area
      if (this.windowRegion != IntPtr.Zero)
      {
        B4WF.a4WH.V4Ss(this.windowRegion);
        this.windowRegion = IntPtr.Zero;
      }

      // Clear crop area
      if (this.cropRegion != IntPtr.Zero)
      {
        B4WF.a4WH.V4Ss(this.cropRegion);
        this.cropRegion = IntPtr.Zero;
      }
    }

    private void PositionToolbar()
    {
      if (this.isCropSelectorShown)
      {
        // The toolbar is right-aligned to the crop and sits 5 units below it. With cropLeft 50,
        // cropWidth 200 and a toolbar 180 wide, it starts at x = 70. It depends on the measured
        // ActualWidth, which is 0 before the first layout.
        G8W.G8N.C85(this.ToolbarPopup, this.jtB(), this.cropLeft + this.cropWidth - this.ToolbarDockPanel.ActualWidth, this.cropTop + this.cropHeight + 5.0, false);
      }
      else
      {
        G8W.G8N.C85(this.ToolbarPopup, this.jtB(), this.ActualWidth - this.ToolbarDockPanel.ActualWidth, this.ActualHeight + 5.0, false);
      }
    }

    private void UpdateToolbarPosition()
    {
      this.PositionToolbar();
    }

    private void RefreshPopupOrder()
    {
      // Deferred so the popups have handles and final positions before they are ordered against
      // this window.
      this.Dispatcher.InvokeAsync(this.OrderPopups);
    }

    private void OrderPopups()
    {
      if (this.ToolbarPopup.IsOpen)
      {
        nint hWndDialog = G8W.G8N.P8S(this.ToolbarPopup);
        L47R.K47g.d47m(hWndDialog, this.jtB());
      }

      if (this.CropSelectorPopup.IsOpen)
      {
        nint hWndDialog = G8W.G8N.P8S(this.CropSelectorPopup);
        L47R.K47g.d47m(hWndDialog, this.jtB());
      }
    }

    private void OnToolbarSizeChanged(object sender, SizeChangedEventArgs e)
    {
      this.PositionToolbar();
    }

    private void OnMouseEnterArea(object sender, MouseEventArgs e)
    {
      if (this.isNativeParent)
        return;
      this.managerItem.K9W()?.AU1();
    }

    private void OnMouseLeaveArea(object sender, MouseEventArgs e)
    {
      if (this.isNativeParent)
        return;
      this.managerItem.K9W()?.QU6();
    }

    private void MoveByKey(Key key)
    {
      int i, j;
      switch (key)
      {
        case Key.Left:
        case Key.Right:
          // Holding a perpendicular arrow key turns a step diagonal. Each step is 1 canvas unit,
          // and the same ±1 is used as the manager shift.
          i = (key == Key.Left ? -1 : 1);
          if (Keyboard.IsKeyDown(Key.Up))
          {
            j = -1;
          }
          else if (Keyboard.IsKeyDown(Key.Down))
          {
            j = 1;
          }
          else
          {
            j = 0;
          }
          break;
        case Key.Up:
        case Key.Down:
          j = (key == Key.Up ? -1 : 1);
          if (Keyboard.IsKeyDown(Key.Left))
          {
            i = -1;
          }
          else if (Keyboard.IsKeyDown(Key.Right))
          {
            i = 1;
          }
          else
          {
            i = 0;
          }
          break;

        default:
          // OnKeyPressed calls this only for the four arrow keys.
          throw new ArgumentException("Invalid key parameter", "key");
      }
      // The step goes through MoveCropArea, so the same clamping and manager shifting apply as for
      // mouse drags.
      this.MoveCropArea(this.cropLeft + i, this.cropTop + j, i, j);
    }

    private void OnKeyPressed(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Escape:
          this.Cancel();
          break;
        case Key.Return:
          this.Finish();
          break;

        case Key.Left:
        case Key.Right:
        case Key.Up:
        case Key.Down:
          this.MoveByKey(e.Key);
          break;
      }
    }

    public void ats(double width, double height)
    {
      this.Left = this.GetTargetLeft();
      this.Top = this.GetTargetTop();
      // MainCanvas.Width is set explicitly because SelectClientArea reads Width, not ActualWidth.
      this.Width = this.MainCanvas.Width = width;
      this.Height = this.MainCanvas.Height = height;
      this.PositionToolbar();

      if (this.CropSelectorPopup.IsOpen)
      {
        this.PositionCropPopup();
      }
    }

    public void et1()
    {
      if (this.isCropSelectorShown)
      {
        this.UpdateCropPopup();
      }
    }

    private void ActivateTarget()
    {
      // The target is passed to q4av only when w4az() is not already its handle.
      if ((nint) this.windowItem.XVV() == B4WF.a4WH.w4az())
        return;
      B4WF.a4WH.q4av(this.windowItem.XVV());
    }

    private void GetCropCoordinates(out int left, out int right, out int top, out int bottom)
    {
      int originX, originY, areaWidth, areaHeight;

      // Get absolute values
      if (this.IsEditingManagerCrop())
      {
        originX = this.managerItem.x6Y();
        originY = this.managerItem.B6Z();
        areaWidth = this.managerItem.b6c() - this.managerItem.x6Y();
        areaHeight = this.managerItem.E6R() - this.managerItem.B6Z();
      }
      else
      {
        originX = originY = 0;

        this.windowItem.NQM();
        areaWidth = this.windowItem.vwy();

        areaHeight = this.windowItem.VwC();
      }

      // Convert to new crop coordinates
      left = originX + (int) Math.Round(this.cropLeft / this.Width * areaWidth);
      // The canvas is scaled to the target area and offset by the manager crop origin. With
      // cropLeft 50, Width 500, areaWidth 1000 and originX 200, left = 200 + 100 = 300.
      top = originY + (int) Math.Round(this.cropTop / this.Height * areaHeight);

      // Right and bottom come from the far edge rather than from left plus a rounded width. Each
      // edge is rounded once, so adjacent edges never drift apart.
      right = originX + (int) Math.Round((this.cropLeft + this.cropWidth) / this.Width * areaWidth);
      bottom = originY + (int) Math.Round((this.cropTop + this.cropHeight) / this.Height * areaHeight);
    }

    private bool IsAtLeftEdge()
    {
      // The edge checks use <= and >=, so a rectangle clamped exactly to an edge counts as at that
      // edge.
      return this.cropLeft <= 0.0;
    }

    private bool IsAtRightEdge()
    {
      return this.cropLeft + this.cropWidth >= this.MainCanvas.ActualWidth;
    }

    private bool IsAtTopEdge()
    {
      return this.cropTop <= 0.0;
    }

    private bool IsAtBottomEdge()
    {
      return this.cropTop + this.cropHeight >= this.MainCanvas.ActualHeight;
    }

    /// <summary>Constructs the selected crop and applies it on the target.
    /// Invokes action if completely successful.</summary>
    private void ApplyCropIfLive(bool force = false)
    {
      // Live application happens only for a native-parent window already in shrink mode. Every
      // other case waits for Finish or Preview.
      if (!this.isNativeParent || !this.windowItem.mhF())
      {
        return;
      }

      if (this.managerItem.K6N() || force)
      {
        this.ApplyCrop(this.ShowFullscreenOnlyButtons);
      }
    }

    /// <summary>Shows necessary components if crop not fullscreen.</summary>
    private void ShowFullscreenOnlyButtons()
    {
      G8W.G8N.S8p(this.PreviewButtonGrid, Visibility.Collapsed);
      G8W.G8N.S8p(this.FullscreenButton, Visibility.Visible);
    }

    private void ApplyCrop(Action action = null)
    {
      Log.Info("Apply crop");

      if (!this.isCropSelectorShown)
      {
        // c1V(false, true) is called with no coordinates computed.
        this.managerItem.c1V(false, true);

        action?.Invoke();

        return;
      }

      // Do nothing. Client area selection equals default crop setting.
      if (this.IsAtLeftEdge() && this.IsAtTopEdge() && this.IsAtRightEdge() && this.IsAtBottomEdge())
      {
        action?.Invoke();
        return;
      }

      Log.Info($"recalculateRealCrop: {this.recalculateRealCrop}, HaveCropConfig: {this.HaveCropConfig()}, isNativeParent: {this.isNativeParent}");

      // The stored manager crop is reused only when nothing was moved or resized since it was
      // loaded. Recomputing from rounded display units could shift it by a pixel.
      if (!this.recalculateRealCrop && !this.isNativeParent && this.HaveCropConfig())
      {
        // Previous crop value is still valid, don't recalculate everything
        this.managerItem.F1w();

        action?.Invoke();

        return;
      }

      // Get absolute values
      int left, right, top, bottom;
      this.GetCropCoordinates(out left, out right, out top, out bottom);

      if (!this.isNativeParent)
      {
        // Apply crop to the managerItem
        Log.Info("Setting crop state on the managerItem");
        this.managerItem.J1h(left, right, top, bottom, true, true, true);

        action?.Invoke();
        return;
      }

      Log.Info($"Setting crop state by shrinking first. IsShrinkMode={this.windowItem.mhF()}");

      // Apply crop to the windowItem
      this.windowItem.QQy();

      if (this.windowItem.mhF())
      {
        this.windowItem.kjs().E1W();
        this.windowItem.kjs().J1h(left, right, top, bottom, true, true, false);

        action?.Invoke();
      }
      else
      {
        // A window that started uncropped always gets F9x(true). Otherwise the
        // HideWindowWhenCropping setting decides.
        if (this.startedUncropped)
        {
          this.windowItem.kjs().F9x(true);
        }
        else
        {
          this.windowItem.kjs().F9x(!BriroTix.Settings.mqb().Features.Shrink.HideWindowWhenCropping);
        }

        this.windowItem.kjs().b9J(true);
        // J1h is set before SQd and again after aQc in the callback, with the same coordinates.
        this.windowItem.kjs().J1h(left, right, top, bottom, false, true, false);

        // The action runs only in the success callback. On failure the error is only logged, so
        // Finish or Preview then neither close the window nor change the buttons.
        this.windowItem.SQd(() =>
        {
          this.windowItem.aQc();
          this.windowItem.kjs().J1h(left, right, top, bottom, false, true, false);
          action?.Invoke();
        }, error => Log.r43X("Set crop state failed. error: " + error, false), true, true);
      }
    }

    public void xtm()
    {
      nint foregroundWindow = B4WF.a4WH.w4az();
      bool shouldBeVisible = (foregroundWindow == this.windowItem.XVV()) || (foregroundWindow == this.jtB());

      // Only a change in foreground state does any work. Repeated calls with the same state return
      // here.
      if (this.isOwnerForeground == shouldBeVisible)
      {
        // Nothing to do
        return;
      }

      this.isOwnerForeground = shouldBeVisible;
      if (foregroundWindow == this.windowItem.XVV())
      {
        B4WF.a4WH.q4av(this.jtB());
      }

      // Visibility is changed later at ApplicationIdle, and UpdateVisibility checks CEO() first
      // because the window may have started closing by then.
      OBS.cBa.xBP(this.UpdateVisibility, "J23SN", false, DispatcherPriority.ApplicationIdle);
    }

    private void UpdateVisibility()
    {
      if (this.CEO())
        return; // This window is closing

      if (this.isOwnerForeground)
      {
        if (!L47R.K47g.E47J(this.windowItem.XVV()))
          L47R.K47g.c47L(this.windowItem.XVV(), true, 0);

        // Show this CropBox
        L47R.K47g.c47L(this.jtB(), true, 0);
      }
      else
      {
        // Hide this CropBox
        L47R.K47g.c47L(this.windowItem.XVV(), false, 16);
        L47R.K47g.d47m(this.jtB(), this.windowItem.XVV());
      }

      this.RefreshPopupOrder();
    }
  }
}
