using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NLog;
using Directions;
using Interop2;
using BriroTix.UI.Features.Anchor;

namespace BriroTix;

/// <summary>
///     Interaction logic for AnchorItem.xaml
/// </summary>
public partial class AnchorItem : Window, VirtualPositioning.IVirtualPosition, Monitors.IMonitorPreference, Preview.IPreviewItem
{
    private readonly Stopwatch TwoClicksStopwatch = new();


    private bool allowAnchoredMovement;


    #region Init

    private bool AnchorDragging;

    private double AnchorOpacity = 1.0;

    private bool AnchorVisible;

    private readonly WindowManagement.ManagedWindow? _assocWindowItem;
    private bool dragging;
    private bool movedByDrag;
    private bool ActualPreviewVisible;
    private bool NextLoadDone;

    private readonly nint mainAnchorWindowHandle;

    private static readonly NLog.Logger MLog = LogManager.GetLogger("970CT");

    private NativeMethods.NativeRect CachedPosition;


    private Window? OptionMenu;

    private bool ProgrammaticMove;

    private readonly WindowManagement.ManagedWindow? ti;

    private int virtualX;

    private int virtualXSize;

    private int virtualY;

    private int virtualYSize;

    public AnchorItem()
    {
        InitializeComponent();

        // EnsureHandle creates the HWND before the window is shown, so the message hook, the blur
        // and WpfHandle work from construction on.
        mainAnchorWindowHandle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(WpfHandle)?.AddHook(ProcessWindowMessage);
        // The control reports the end of its collapse and expand animations, when the anchor's
        // size has settled.
        MainControl.SetCollapsedAction(RefreshAfterContainerChange);
        MainControl.SetExtraAction(UpdateVirtualContainer);
    }


    /// <summary>
    /// With a ParentWindow, the original becomes WindowItem and wi is kept as the associated
    /// item, which enables crop preview and the mode icon. Otherwise wi is used directly.
    /// </summary>
    public AnchorItem(WindowManagement.ManagedWindow wi)
        : this()
    {
        if (wi.ParentWindow() != null)
        {
            ti = wi.ParentWindow();
            _assocWindowItem = wi;
            SetModeIcon();
        }
        else
        {
            ti = wi;
        }

        MainControl.SetWindowIcon(WindowItem!.WindowIcon);
        MainControl.ApplySettings();
        MainControl.SetMouseEnterAction(MainControl_MouseEnter);
        RefreshPositionUI();
    }
    #endregion

    public Action? IsVisibleCallback { get; set; }

    public AnchorPreviewUpdater? PreviewableUpdate { get; set; }

    /// <summary>The anchor engine's element for this anchor while auto-move places it.</summary>
    private ScreenPositioning.WpfScreenElement? autoMoveElement;

    public ScreenPositioning.WpfScreenElement? AutoMoveElement() => autoMoveElement;

    public void SetAutoMoveElement(ScreenPositioning.WpfScreenElement? value) => autoMoveElement = value;

    public IntPtr PreviewItemHwnd => WpfHandle;

    public Window? PreviewItemWpfWindow => this;

    public WindowManagement.ManagedWindow? WindowItem => ti;


    /// <summary>
    /// The crop and DWM offset properties are valid only while ShowCropPreview is true; otherwise
    /// they throw.
    /// </summary>
    public int CropLeft
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (CropLeft) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetCropLeft() : 0;
        }
    }

    public int CropTop
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (CropTop) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetCropTop() : 0;
        }
    }

    public int CropRight
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (CropRight) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetCropRight() : 0;
        }
    }

    public int CropBottom
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (CropBottom) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetCropBottom() : 0;
        }
    }

    public int DwmCropLeftOffsetFix
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (DwmCropLeftOffsetFix) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetDwmCropLeftOffsetFix() : 0;
        }
    }

    public int DwmCropTopOffsetFix
    {
        get
        {
            if (!ShowCropPreview)
            {
                throw new NotImplementedException("This property (DwmCropTopOffsetFix) should not be used here");
            }

            return ShowCropPreview ? WindowItem!.ShrinkSession().GetDwmCropTopOffsetFix() : 0;
        }
    }

    /// <summary>
    /// Needs an associated item and a shrink session marked cropped. No session counts as not
    /// cropped.
    /// </summary>
    public bool ShowCropPreview => _assocWindowItem != null && (WindowItem!.ShrinkSession()?.IsCropped() ?? false);

    public int VirtualX {
        get => virtualX;
        private set => virtualX = value;
    }

    public int VirtualY {
        get => virtualY;
        private set => virtualY = value;
    }

    public int VirtualXSize {
        get => virtualXSize;
        private set => virtualXSize = value;
    }

    public int VirtualYSize {
        get => virtualYSize;
        private set => virtualYSize = value;
    }

    public int OriginalWindowXSize => WindowItem!.Width();

    public int OriginalWindowYSize => WindowItem!.Height();

    public IntPtr WpfHandle => mainAnchorWindowHandle;

    public bool PreviewWithBigOffset => false;

    public bool ShowMousePreview => false;

    public bool TrackWithMouse => true;

    public IntPtr TargetMonitorHandle => WindowItem!.MonitorHandle();

    public NativeMethods.MonitorInfo TargetMonitorInfoEx => WindowItem!.MonitorItem().Info;

    public IntPtr CurrentMonitorHandle { get; set; }

    public NativeMethods.MonitorInfo CurrentMonitorInfoEx { get; set; } = new();


    public double WpfHandleOpacity => AnchorOpacity;

    public bool IsVisibleExact => AnchorVisible && NextLoadDone;

    public Locations.PreferredSide PreferredLocation => BriroTix.Settings.Instance.Features.Anchor.PreferredLocation;

    public List<Direction>? DirectionPriorities { get; set; }

    public bool MinMoveMode { get; private set; }


    public int Priority => 0;

    /// <summary>
    /// Runs once until UnInitAutoMove is called. A later change to PreferredLocation is not picked
    /// up before then.
    /// </summary>
    public void EnsureInitMoveMode()
    {
        if (allowAnchoredMovement)
        {
            return;
        }

        switch (BriroTix.Settings.Instance.Features.Anchor.PreferredLocation)
        {
            case Locations.PreferredSide.Right:
                DirectionPriorities = new List<Direction> { Direction.Right, Direction.Bottom, Direction.Top, Direction.Left };
                break;
            case Locations.PreferredSide.Left:
                DirectionPriorities = new List<Direction> { Direction.Left, Direction.Bottom, Direction.Top, Direction.Right };
                break;
            default:
            // Locations.PreferredSide.None and any other value fall back to Right, Left, Bottom, Top.
            case Locations.PreferredSide.None:
                DirectionPriorities = new List<Direction> { Direction.Right, Direction.Left, Direction.Bottom, Direction.Top };
                break;
        }

        MinMoveMode = true;
        allowAnchoredMovement = true;
    }

    public void UnInitAutoMove()
    {
        allowAnchoredMovement = false;
    }


    private IntPtr ProcessWindowMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        switch (msg)
        {
            case 513: // WM_LBUTTONDOWN
            {
                dragging = true;

                PreviewableUpdate?.SetAllTheTimeVisibility(false);

                if (BriroTix.HoverPreviewItem.Instance.IsVisible)
                {
                    BriroTix.HoverPreviewItem.Instance.DwmPreviewClose();
                }

                UpdateVirtualContainer();

                UpdateCurrentMonitorInfo();

                TwoClicksStopwatch.Restart();
                break;
            }
            case 514: // WM_LBUTTONUP
            {
                handled = true;

                dragging = false;

                // A release counts as a click only when no drag moved the window and it comes
                // within 500 ms of the press. Longer presses do nothing.
                if (!movedByDrag)
                {
                    if (TwoClicksStopwatch.Elapsed.TotalMilliseconds <= 500)
                    {
                        // Brings the associated item to the front when there is one, otherwise the
                        // original window.
                        Task(() => NativeMethods.SetForegroundWindow((_assocWindowItem ?? ti)!.Handle()));
                    }
                }
                else
                {
                    UpdateVirtualContainer();
                    UpdateCurrentMonitorInfo();
                    if (PreviewableUpdate != null)
                    {
                        PreviewableUpdate.SetVirtualX(VirtualX);
                        PreviewableUpdate.SetVirtualY(VirtualY);
                        PreviewableUpdate.SetDropVirtualX(VirtualX);
                        PreviewableUpdate.SetDropVirtualY(VirtualY);
                    }
                }

                // AnchorDragging is set on mouse enter and cleared on leave, so the always-on
                // preview comes back here only once the pointer is off the anchor.
                if (PreviewableUpdate != null && !AnchorDragging)
                {
                    PreviewableUpdate.SetAllTheTimeVisibility(true);
                }

                TwoClicksStopwatch.Stop();
                // Reset here so the next press starts as a click until a drag proves otherwise.
                movedByDrag = false;
                break;
            }
            case 512:

            {
                // WM_MOUSEMOVE with wParam exactly 1 (MK_LBUTTON alone) starts DragMove only after
                // a left press on the anchor, so holding Shift or Ctrl as well blocks the drag.
                // DragMove throws InvalidOperationException if the button is already up, and that
                // is ignored.
                if (wparam.ToInt64() == 1 && dragging)
                {
                    try
                    {
                        // ProgrammaticMove is true only while DragMove runs.
                        // Window_LocationChanged raised during it therefore sets movedByDrag, and
                        // the button-up is not taken as a click.
                        ProgrammaticMove = true;
                        DragMove();
                        handled = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    ProgrammaticMove = false;
                }

                break;
            }
            case 517: {
                MLog.Info("WM_RBUTTONUP");
                switch (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation)
                {
                    case BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.OpenMenu:
                        CallMenu();
                        break;
                    case BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow:
                        Minimize();
                        break;
                    case BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow:
                        CloseWindow();
                        break;
                }

                break;
            }
            case 520: {
                MLog.Info("WM_MBUTTONUP");
                switch (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation)
                {
                    case BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow:
                        Minimize();
                        break;
                    case BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow:
                        CloseWindow();
                        break;
                }

                break;
            }
        }

        return IntPtr.Zero;
    }

    public void SetModeIcon()
    {
        MainControl.ModificationIconWrapper.Visibility = Visibility.Visible;
        var CropHighlight = (WindowItem!.IsShrunk() || _assocWindowItem != null) && (WindowItem!.ShrinkSession()?.HasCropState() ?? false);
        MainControl.ModificationIcon.Source = CropHighlight
            ? new BitmapImage(new Uri("pack://application:,,,/Resources/toolbar_ui/default/crop.png"))
            : new BitmapImage(new Uri("pack://application:,,,/Resources/toolbar_ui/default/pip.png"));
    }


    public void ShowAnchor()
    {
        if (_assocWindowItem != null)
        {
            SetModeIcon();
        }

        Show();
    }

    /// <summary>
    /// Only sets AnchorVisible, never clears it; HideAnchor does that. The callback waits for
    /// NextLoadDone, and NextWindowInitialized invokes it then.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            AnchorVisible = true;
        }

        if (!NextLoadDone)
        {
            return;
        }

        IsVisibleCallback?.Invoke();
    }

    public void HideAnchor()
    {
        AnchorVisible = false;
        Hide();
    }

    /// <summary>
    /// Hides Window.Close, so only calls made through an AnchorItem reference close the option menu
    /// first.
    /// </summary>
    public new void Close()
    {
        OptionMenu?.Close();
        base.Close();
    }

    /// <summary>
    /// The menu is built once and reused. Its Closed handler clears the field, so the next call
    /// builds a new one. ShowMenu is queued at ApplicationIdle.
    /// </summary>
    private void CallMenu()
    {
        if (OptionMenu == null)
        {
            OptionMenu = new AnchorItemContextMenu(this)
            {
                Owner = this
            };

            OptionMenu.Closed += AnchorMenu_Closed;
        }

        Dispatcher.InvokeAsync(((AnchorItemContextMenu)OptionMenu).DisplayContextMenu, DispatcherPriority.ApplicationIdle);
    }

    public void Minimize()
    {
        Task(() => WindowItem!.MinimizeWindow(true));
    }

    public void CloseWindow()
    {
        Task(() => WindowItem!.CloseWindow(true));
    }

    private void AnchorMenu_Closed(object? sender, EventArgs e)
    {
        OptionMenu = null;
    }

    private void RefreshContainerCachedXY()
    {
        // The label expands to the right only if icon and text fit before the monitor's right edge.
        // Only the width part is DPI-scaled. Example: Left 1800, offset 10, width 40 + 20 at
        // factor 1.5 gives 1800 + 10 + 90 = 1900, which fits on a monitor ending at 1920.
        MainControl.SetExpandToRight(
            CachedPosition.Left + MainControl.GetIconOffset() + (MainControl.IconContainer.ActualWidth + MainControl.GetTextWidth())
            * Wpf.Helpers.WpfHelpers.GetScaleFactor() <= CurrentMonitorInfoEx.Monitor.Right);
    }

    public void IndicateMovement()
    {
        if (ActualPreviewVisible)
        {
            return;
        }

        RefreshContainerCachedXY();
        // Shows the label of an icon-only anchor.
        if (MainControl.GetIconOnlyMode())
        {
            MainControl.Expand();
        }

        ActualPreviewVisible = true;
    }

    /// <summary>
    /// IndicateMovement and UpdateUI alternate on ActualPreviewVisible. Each is a no-op until the
    /// other has run.
    /// </summary>
    public void UpdateUI(bool forceHideOptionMenu = false)
    {
        if (!ActualPreviewVisible)
        {
            return;
        }

        UpdateVirtualContainer();
        RefreshContainerCachedXY();
        MainControl.Collapse(false);
        ActualPreviewVisible = false;
    }

    public void RefreshPositionUI()
    {
        MainControl.SetText(WindowItem!.GetTitle());
    }

    public void UpdateVirtualContainer()
    {
        // The size is transient while the label animates; the animation end measures again.
        if (MainControl.GetIsExpanding() || MainControl.GetIsCollapsing())
        {
            return;
        }

        // Before the first load completes, sizes are measured once; later calls return until
        // NextLoadDone is set.
        if (!NextLoadDone && VirtualXSize != 0 && VirtualYSize != 0)
        {
            return;
        }

        NativeMethods.GetWindowRect(WpfHandle, ref CachedPosition);
        if (NextLoadDone)
        {
            // Virtual coordinates start at the icon, past the left side. Example: a window
            // rect with Left 100 and Right 300 and an icon offset of 20 gives VirtualX 120 and
            // VirtualXSize 180. The pre-load branch yields the same 180.
            VirtualX = CachedPosition.Left + MainControl.GetIconOffset();
            VirtualY = CachedPosition.Top;
            VirtualXSize = CachedPosition.Right - VirtualX;
            VirtualYSize = CachedPosition.Bottom - VirtualY;
            // The monitor is looked up here only when none is cached. Presses and drags refresh it
            // separately.
            if (CurrentMonitorHandle == IntPtr.Zero)
            {
                UpdateCurrentMonitorInfo();
            }
        }
        else
        {
            VirtualXSize = CachedPosition.Right - CachedPosition.Left - MainControl.GetIconOffset();
            VirtualYSize = CachedPosition.Bottom - CachedPosition.Top;
        }
    }


    private void UpdateCurrentMonitorInfo()
    {
        var finalRect = new NativeMethods.NativeRect(VirtualX, VirtualY, VirtualX + VirtualXSize, VirtualY + VirtualYSize);
        // MONITOR_DEFAULTTONEAREST returns a monitor even when the rect lies off every screen.
        CurrentMonitorHandle = NativeMethods.MonitorFromRect(ref finalRect, NativeMethods.MonitorDefault.MONITOR_DEFAULTTONEAREST);
        NativeMethods.GetMonitorInfo(CurrentMonitorHandle, CurrentMonitorInfoEx);
    }

    /// <summary>
    /// Reapplies the icon and the anchor settings. A label kept expanded (a window sharing its icon
    /// with others) is shown.
    /// </summary>
    public void ReloadIcon()
    {
        MainControl.SetWindowIcon(WindowItem!.WindowIcon);
        MainControl.ApplySettings();
        if (MainControl.GetIconOnlyMode() && MainControl.GetKeepExpanded())
        {
            MainControl.Expand();
        }
    }

    /// <summary>
    /// Restores the stored opacity before the work is queued on the thread queue.
    /// </summary>
    private void Task(Action work)
    {
        Opacity = AnchorOpacity;

        ActionQueue.QueueManager.RunQueuedActionWithOptionalWait(work, "0ELY4", true);
    }

    public void MoveAnchorTo(int x, int y)
    {
        // Compares against the last measured window rect, so the move is skipped only when
        // CachedPosition already holds this spot.
        if (x == CachedPosition.Left && y == CachedPosition.Top)
        {
            return;
        }

        NativeMethods.SetWindowLocation(WpfHandle, x, y);
        UpdateVirtualContainer();
        UpdateCurrentMonitorInfo();
    }

    public void VirtualEnsurePositionThreadSafe(int x, int y)
    {
        if (VirtualX != x || VirtualY != y)
        {
            // Callers pass icon coordinates, so the window goes the icon offset further left.
            // Example: x 500 with offset 20 places the window at 480. VirtualX and VirtualY are
            // taken from the arguments, not remeasured.
            NativeMethods.SetWindowLocation(WpfHandle, x - MainControl.GetIconOffset(), y);
            VirtualX = x;
            VirtualY = y;
        }

        if (!NextLoadDone)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(NextWindowInitialized, "B1O24", false, DispatcherPriority.ApplicationIdle);
        }
    }

    public void ResolveVirtualPositionThreadSafe()
    {
        UpdateVirtualContainer();
    }

    private void NextWindowInitialized()
    {
        // Must be set before DebounceAnchorToManual, which returns early until IsVisibleExact
        // (visible and loaded) holds.
        NextLoadDone = true;

        DebounceAnchorToManual(true);

        if (AnchorVisible)
        {
            IsVisibleCallback?.Invoke();
        }
    }

    /// <summary>
    /// Ignores anchors that are hidden or not yet loaded, values of zero or below, and changes
    /// under 0.1 (0.95 to 1.0 is skipped). The field is updated at once, and the window opacity
    /// follows at ApplicationIdle.
    /// </summary>
    public void QuicklyChangeOpacityInMiddle(double value)
    {
        if (!IsVisibleExact)
        {
            return;
        }

        if (value <= 0)
        {
            return;
        }

        if (Math.Abs(value - AnchorOpacity) < 0.1)
        {
            return;
        }

        Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Opacity = value;
            },
            DispatcherPriority.ApplicationIdle);

        AnchorOpacity = value;
    }

    private void MainControl_MouseEnter(AnchorItemControl control)
    {
        RefreshContainerCachedXY();
    }

    private void RefreshAfterContainerChange()
    {
        UpdateVirtualContainer();
        PreviewableUpdate?.SetAllTheTimeVisibility(true);
    }

    #region Mouse Events

    private void AnchorItem_MouseEnter(object sender, MouseEventArgs e)
    {
        AnchorDragging = true;

        PreviewableUpdate?.SetAllTheTimeVisibility(false);
        NativeMethods.SetForegroundWindow(WpfHandle);

        Opacity = 1;

        // No preview while the left button is held, so entering during a drag does not open it.
        if (BriroTix.Settings.Instance.Features.Anchor.ShowPreviewOnMouseHover && Mouse.LeftButton != MouseButtonState.Pressed)
        {
            if (BriroTix.HoverPreviewItem.Instance.MousePreview?.AreaPreviewShown ?? false)
            {
                BriroTix.HoverPreviewItem.Instance.MousePreview.HideAreaPreview();
            }

            BriroTix.HoverPreviewItem.Instance.DwmPreviewShow(this, 520);
        }
    }

    private void AnchorItem_MouseLeave(object sender, MouseEventArgs e)
    {
        AnchorDragging = false;
        if (PreviewableUpdate != null && !MainControl.GetIsExpanding())
        {
            PreviewableUpdate.SetAllTheTimeVisibility(true);
        }

        Opacity = AnchorOpacity;
        BriroTix.HoverPreviewItem.Instance.FrontPreviewUpdateVisibility();
    }

    private void AnchorItem_OnDragEnter(object sender, DragEventArgs e)
    {
        MLog.Info("AnchorItem_OnDragEnter - Drag event detected");
        ActivateTargetWindow();
    }

    /// <summary>
    /// Does nothing when the target is already in the foreground. Otherwise the anchor hides before
    /// the target is focused.
    /// </summary>
    public void ActivateTargetWindow()
    {
        if (NativeMethods.GetForegroundWindow() == WindowItem!.Handle())
        {
            return;
        }

        HideAnchor();
        NativeMethods.SetForegroundWindow(WindowItem.Handle());
    }

    public void Debounce()
    {
        if (!IsVisibleExact)
        {
            return;
        }

        // Raises the anchor to the top of the Z order without moving, sizing or activating it.
        NativeMethods.SetWindowPos(WpfHandle, NativeMethods.HWNDInsertAfter.HWND_TOP,
            0, 0, 0, 0,
            NativeMethods.SetWindowPosFlags.SWP_NOMOVE | NativeMethods.SetWindowPosFlags.SWP_NOSIZE | NativeMethods.SetWindowPosFlags.SWP_NOACTIVATE);
    }

    #endregion


    #region Program logic

    private void AnchorContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        MainControl.OnSizeChanged(sender, e);
    }

    private void Window_LocationChanged(object sender, EventArgs e)
    {
        DebounceAnchorToManual();
    }

    private void DebounceAnchorToManual(bool forceHideOptionMenu = false)
    {
        if (!IsVisibleExact)
        {
            return;
        }

        if (ProgrammaticMove)
        {
            movedByDrag = true;
        }

        UpdateVirtualContainer();

        // Runs after a drag, or when forced on the first load.
        if (ProgrammaticMove | forceHideOptionMenu)
        {
            RefreshContainerCachedXY();
        }

        if (PreviewableUpdate != null)
        {
            PreviewableUpdate.SetVirtualX(VirtualX);
            PreviewableUpdate.SetVirtualY(VirtualY);
        }
    }

    #endregion
}
