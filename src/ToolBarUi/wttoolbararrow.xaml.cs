/*
 * Draws a stroked chevron in a small borderless tool window that sits on a managed target window's
 * top edge and can be dragged sideways along it. The constructor creates the native handle while
 * the window is zero-sized, hooks its message procedure and then hides it, so later placement goes
 * through native SetWindowPos calls and not WPF layout. Raw mouse messages drive one drag cycle:
 * button-down records where the arrow was grabbed, moves slide it within the target's width, and
 * button-up turns the final position into a per-window centre ratio or side offset and saves it.
 * PositionArrow reads those saved values back, falling back to global settings. Colour and
 * thickness come from settings only when activation is confirmed, otherwise from fixed defaults.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using AppCore;
using IpcMessages;
using Platform;
using BriroTix;

namespace ToolBarUi
{
    /// <summary>
    /// WTToolBarArrow.xaml 的交互逻辑
    /// </summary>
    public partial class ToolBarArrowWindow : Window
    {
        /// <summary>
        /// Window the arrow is attached to; placement, drag and commit all return early while it is
        /// null.
        /// </summary>
        private WindowManagement.ManagedWindow targetWindow;

        /// <summary>
        /// Arrow width used for centring and clamping; it starts as the XAML width and is replaced
        /// by the measured frame width in ApplyArrowSize.
        /// </summary>
        private double originalWidth;

        /// <summary>
        /// Height from the same sources as originalWidth; it differs from the WPF Height, which
        /// ApplyArrowSize leaves at 400.
        /// </summary>
        private double originalHeight;

        /// <summary>
        /// Screen X of the arrow's left edge, last computed by PositionArrow or UpdateDragPosition.
        /// </summary>
        private double arrowLeft;

        /// <summary>
        /// Screen Y, set only by PositionArrow and reused unchanged while dragging.
        /// </summary>
        private double arrowTop;

        /// <summary>
        /// Set by EnterTopmostMode and cleared by ExitTopmostMode.
        /// </summary>
        private bool topmost;

        /// <summary>
        /// Created once in the constructor; readonly, so every native call targets the same window.
        /// </summary>
        private readonly nint windowHandle;

        /// <summary>
        /// True from a button-down that passed OnMouseDown's checks until the next commit;
        /// UpdateDragPosition ignores moves otherwise.
        /// </summary>
        private bool isDragging;

        private bool isDefaultStyle;

        /// <summary>
        /// Cursor position in the arrow's client coordinates at button-down, subtracted from later
        /// cursor X values so the arrow keeps its grab point instead of jumping its left edge under
        /// the cursor.
        /// </summary>
        private Interop2.NativeMethods.NativePoint dragOffset;

        public WindowManagement.ManagedWindow GetTargetWindow() => targetWindow;

        public void SetTargetWindow(WindowManagement.ManagedWindow window) => targetWindow = window;

        public double GetOriginalWidth() => originalWidth;

        private void SetOriginalWidth(double value) => originalWidth = value;

        public double GetOriginalHeight() => originalHeight;

        private void SetOriginalHeight(double value) => originalHeight = value;

        public double GetArrowLeft() => arrowLeft;

        private void SetArrowLeft(double value) => arrowLeft = value;

        public double GetArrowTop() => arrowTop;

        private void SetArrowTop(double value) => arrowTop = value;

        public bool GetTopmost() => topmost;

        private void SetTopmost(bool value) => topmost = value;

        public nint GetWindowHandle() => windowHandle;

        public bool GetIsDragging() => isDragging;

        private void SetIsDragging(bool value) => isDragging = value;

        public bool GetIsDefaultStyle() => isDefaultStyle;

        private void SetIsDefaultStyle(bool value) => isDefaultStyle = value;

        public ToolBarArrowWindow()
        {
            this.InitializeComponent();
            this.ApplyDefaultColor();
            // The XAML size (60 by 12) is saved before the window is shrunk to zero, so Show below
            // creates the window with nothing visible; the width is put back once the window is
            // hidden.
            SetOriginalWidth(base.Width);
            SetOriginalHeight(base.Height);
            base.Width = 0;
            base.Height = 0;
            base.Show();
            // EnsureHandle returns the handle that Show created; the hook below can only be added
            // once this handle exists.
            windowHandle = new WindowInteropHelper(this).EnsureHandle();
            WindowNative.SetToolWindowStyle(GetWindowHandle());
            // Routes raw Win32 mouse messages for this window to the drag methods.
            HwndSource.FromHwnd(GetWindowHandle())?.AddHook(WndProc);
            // Command 0 hides the window, so the arrow stays invisible until EnterTopmostMode
            // shows it.
            Interop2.NativeMethods.ShowWindow(GetWindowHandle(), 0);
            // Only the width is restored here; ApplyArrowThickness sets the height.
            base.Width = GetOriginalWidth();
            this.ApplyArrowThickness();
        }

        /// <summary>
        /// Passes updateStyle false to both calls so the default-style flag is recomputed once at
        /// the end. Without activation, the fixed default colour and thickness 17 are used whatever
        /// settings hold.
        /// </summary>
        public void RefreshFromSettings()
        {
            if (ShellApplication.GetActivationManager().IsTopmost())
            {
                ApplyArrowColor(Settings.Instance.ToolBar.Arrow.Color, false);
                ApplyArrowSize(Settings.Instance.ToolBar.Arrow.Thickness, false);
            }
            else
            {
                ApplyArrowColor(Settings.MainToolBarType.ArrowType.GetDefaultColor(), false);
                ApplyArrowSize(17, false);
            }

            UpdateIsDefaultStyle();
        }

        /// <summary>
        /// Without activation the flag is always false. With activation it is true when either the
        /// colour equals the default or the thickness is 17; for example, the default colour with
        /// thickness 20 still gives true.
        /// </summary>
        private void UpdateIsDefaultStyle()
        {
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                SetIsDefaultStyle(false);
                return;
            }
            SetIsDefaultStyle(Settings.Instance.ToolBar.Arrow.Color == Settings.MainToolBarType.ArrowType.GetDefaultColor() || Settings.Instance.ToolBar.Arrow.Thickness == 17);
        }

        /// <summary>
        /// Uses the configured thickness only when activated, otherwise 17, and recomputes the
        /// default-style flag.
        /// </summary>
        public void ApplyArrowThickness() => ApplyArrowSize(ShellApplication.GetActivationManager().IsTopmost() ? Settings.Instance.ToolBar.Arrow.Thickness : 17);

        public void ApplyArrowSize(
            int thickness,
            bool updateStyle = true)
        {
            ArrowIcon.StrokeThickness = thickness;
            // Height is set from the thickness before the frame bounds are read, so the
            // measurement reflects it; 17 gives 12 and 27 gives about 13.10.
            base.Height = ToolBarArrowWindow.ComputeArrowHeight(thickness);
            // A WPF stroke is centred on its path, so a top margin of half the thickness keeps the
            // upper half of the line inside the window.
            ArrowIcon.Margin = ToolBarArrowWindow.ComputeArrowMargin(thickness);
            Interop2.NativeMethods.NativeRect bounds;
            bounds = new Interop2.NativeMethods.NativeRect();
            // If the native query fails, the previous originalWidth and originalHeight are kept.
            if (WindowNative.GetExtendedFrameBounds(GetWindowHandle(), ref bounds))
            {
                // Right minus Left plus one; bounds from 100 to 160 give a width of 61.
                SetOriginalWidth((bounds.Right - bounds.Left + 1));
                SetOriginalHeight(bounds.Bottom - bounds.Top);
            }

            // After measuring, Height becomes 400, so only originalHeight keeps the measured
            // value.
            base.Height = 400.0;
            if (updateStyle)
            {
                UpdateIsDefaultStyle();
            }

            // The null-conditional skips the broadcast when no IPC server exists.
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(CommandType.ResetToolbarPosition));
        }

        public void ApplyDefaultColor() => ApplyArrowColor(ShellApplication.GetActivationManager().IsTopmost() ? Settings.Instance.ToolBar.Arrow.Color : Settings.MainToolBarType.ArrowType.GetDefaultColor());

        public void ApplyArrowColor(
            BriroTix.DataUnits.Color color,
            bool updateStyle = true)
        {
            // A new brush is built on every call from the colour converted to a WPF colour.
            ArrowIcon.Stroke = new SolidColorBrush(color.AsWindowsMediaColor());
            ShellApplication.GetIpcServer()?.SendCommand(new CommandMessage(CommandType.ClearToolbarState), false);
            if (updateStyle)
            {
                UpdateIsDefaultStyle();
            }
        }

        /// <summary>
        /// Always returns zero and never sets handled, so WPF still processes each message after
        /// the drag methods have run.
        /// </summary>
        private nint WndProc(
            nint hwnd,
            int message,
            nint wParam,
            nint lParam,
            ref bool handled)
        {
            switch (message)
            {
                // 512, 513 and 514 are the Win32 mouse-move, left-button-down and left-button-up
                // messages, which arrive in press, move, release order during a drag.
                case 512:
                    this.UpdateDragPosition();
                    break;
                case 513:
                    this.OnMouseDown();
                    break;
                case 514:
                    this.CommitArrowPosition();
                    break;
            }

            return IntPtr.Zero;
        }

        public void EnterTopmostMode()
        {
            // Command 4 shows without activating; handle -1 is the topmost band and flags 19 mean
            // no size, no move and no activate, so the arrow is raised in place.
            Interop2.NativeMethods.ShowWindow(GetWindowHandle(), 4);
            Interop2.NativeMethods.SetWindowPos(GetWindowHandle(), new IntPtr(-1), 0, 0, 0, 0, 19U);
            SetTopmost(true);
        }

        public void ExitTopmostMode()
        {
            // Hides with command 0; there is no SetWindowPos call, so only the flag records
            // leaving topmost mode.
            Interop2.NativeMethods.ShowWindow(GetWindowHandle(), 0);
            SetTopmost(false);
        }

        public void PositionArrow()
        {
            // A NullReferenceException from any settings chain ends placement silently and leaves
            // the arrow where it was.
            try
            {
                if (GetTargetWindow() == null)
                {
                    return;
                }

                // The top sits two pixels below the target's stored top.
                SetArrowTop((GetTargetWindow().StoredTop() + 2));
                if (Settings.Instance.ToolBar.Arrow.Placement == Settings.MainToolBarType.ArrowType.PlacementOptionType.Center)
                {
                    // Centre mode uses the per-window ratio saved by a drag, else 0.5; X 100,
                    // width 800, ratio 0.5 and arrow width 61 give 100 + 400 − 30.5 = 469.5.
                    double ratio = GetTargetWindow().Settings() != null && GetTargetWindow().Settings().ToolBar.HaveArrowCenterRatio ? GetTargetWindow().Settings().ToolBar.ArrowCenterRatio : 0.5;
                    SetArrowLeft(GetTargetWindow().X + GetTargetWindow().Width() * ratio - GetOriginalWidth() / 2.0);
                }
                else
                {
                    // A per-window offset saved by a drag takes precedence over the global side
                    // offset.
                    int offset = GetTargetWindow().Settings() != null && GetTargetWindow().Settings().ToolBar.HaveOffset ? GetTargetWindow().Settings().ToolBar.SideOffset : Settings.Instance.ToolBar.Arrow.SideOffset;
                    if (Settings.Instance.ToolBar.Arrow.Placement == Settings.MainToolBarType.ArrowType.PlacementOptionType.Left)
                    {
                        SetArrowLeft(GetTargetWindow().X + offset);
                    }
                    else
                    {
                        // Right placement measures the offset inward from the target's right edge
                        // to the arrow's right edge.
                        SetArrowLeft(GetTargetWindow().X + GetTargetWindow().Width() - GetOriginalWidth() - offset);
                    }
                }

                // The two clamps keep the arrow inside the target's horizontal span; if the target
                // is narrower than the arrow, the second clamp wins and the arrow starts left of
                // the target.
                if (GetArrowLeft() < GetTargetWindow().X)
                {
                    SetArrowLeft(GetTargetWindow().X);
                }

                if (GetArrowLeft() + GetOriginalWidth() > GetTargetWindow().X + GetTargetWindow().Width())
                {
                    SetArrowLeft(GetTargetWindow().X + GetTargetWindow().Width() - GetOriginalWidth());
                }

                // The int casts truncate, so 469.5 becomes 469; flags 17 keep the size and skip
                // activation while moving into the topmost band.
                Interop2.NativeMethods.SetWindowPos(GetWindowHandle(), new IntPtr(-1), (int)GetArrowLeft(), (int)GetArrowTop(), 0, 0, 17U);
            }
            catch (NullReferenceException )
            {
            }
        }

        private void OnMouseDown()
        {
            // With dragging disabled no offset is recorded and isDragging stays false.
            if (Settings.Instance.ToolBar.Arrow.DisableDrag)
            {
                return;
            }
            // With no tracker or point available, this logs, notifies and starts no drag.
            if (WindowManagement.WindowManager.CursorTracker?.GetPoint() == null)
            {
                ToolBarArrowWindow.Log.ErrorAndNotify("OnMouseDown: indowManager.Mouse?.Pos is null for unknown reason", false);
                return;
            }
            dragOffset.X = WindowManagement.WindowManager.CursorTracker.GetPoint().X;
            dragOffset.Y = WindowManagement.WindowManager.CursorTracker.GetPoint().Y;
            // Converts the screen cursor into client coordinates, so dragOffset is how far into
            // the arrow the user grabbed; cursor X 500 over an arrow at 469 gives 31.
            Interop2.NativeMethods.ScreenToClient(GetWindowHandle(), ref dragOffset);
            SetIsDragging(true);
        }

        public void CommitArrowPosition()
        {
            // A button-up without a drag started by OnMouseDown saves nothing.
            if (GetTargetWindow() == null || !GetIsDragging())
            {
                return;
            }
            try
            {
                if (Settings.Instance.ToolBar.Arrow.Placement == Settings.MainToolBarType.ArrowType.PlacementOptionType.Center)
                {
                    // The new left edge is cursor X minus offset; its centre is expressed as a
                    // fraction of the target width. Cursor 600, offset 31, target X 100, arrow
                    // width 61 and target width 800 give (600 − 100 − 31 + 30.5) / 800 ≈ 0.624.
                    GetTargetWindow().Settings().ToolBar.ArrowCenterRatio = (WindowManagement.WindowManager.CursorTracker.GetPoint().X - GetTargetWindow().X - dragOffset.X + GetOriginalWidth() / 2.0) / GetTargetWindow().Width();
                    GetTargetWindow().Settings().ToolBar.HaveArrowCenterRatio = true;
                }
                else
                {
                    if (Settings.Instance.ToolBar.Arrow.Placement == Settings.MainToolBarType.ArrowType.PlacementOptionType.Left)
                    {
                        // Distance from the target's left edge to the arrow's left edge, which
                        // matches the left value used while dragging.
                        GetTargetWindow().Settings().ToolBar.SideOffset = WindowManagement.WindowManager.CursorTracker.GetPoint().X - GetTargetWindow().X - dragOffset.X;
                    }
                    else 
                    {
                        // Target right edge minus the arrow's right edge (cursor X minus offset
                        // plus arrow width), as PositionArrow reads it back; target X 100, width
                        // 800, arrow width 61, cursor 600 and offset 31 give 270.
                        GetTargetWindow().Settings().ToolBar.SideOffset = GetTargetWindow().X + GetTargetWindow().Width() - (int)GetOriginalWidth() - WindowManagement.WindowManager.CursorTracker.GetPoint().X + dragOffset.X;
                    }
                    GetTargetWindow().Settings().ToolBar.HaveOffset = true;
                }

                // Persists the per-window values that PositionArrow reads back.
                GetTargetWindow().SaveSettings();
            }
            catch (NullReferenceException ex)
            {
                // Logs which links of the chains were null instead of rethrowing.
                Log.WarnMessage(
                    $"OnMouseUp: NullReferenceException - null variables: ${GetTargetWindow() == null},{WindowManagement.WindowManager.CursorTracker?.GetPoint() == null},{Settings.Instance?.ToolBar?.Arrow == null},{GetTargetWindow()?.Settings()?.ToolBar == null}, exception: ${ex}");
            }
            finally
            {
                // Clearing the flag in finally ends the drag even when saving throws.
                SetIsDragging(false);
            }
        }

        public void UpdateDragPosition()
        {
            if (!GetIsDragging())
            {
                return;
            }
            if (GetTargetWindow() == null)
            {
                return;
            }
            if (WindowManagement.WindowManager.CursorTracker?.GetPoint() == null)
            {
                ToolBarArrowWindow.Log.ErrorAndNotify("OnMouseMove.Mouse?.Pos is null for unknown reason", false);
                return;
            }
            // Only X follows the cursor; Y stays at arrowTop, so the arrow slides along the top
            // edge.
            SetArrowLeft(WindowManagement.WindowManager.CursorTracker.GetPoint().X - dragOffset.X);
            if (GetArrowLeft() < GetTargetWindow().X)
            {
                SetArrowLeft(GetTargetWindow().X);
            }
            // The same clamps as PositionArrow keep the arrow within the target while dragging.
            if (GetArrowLeft() + GetOriginalWidth() > GetTargetWindow().X + GetTargetWindow().Width())
            {
                SetArrowLeft(GetTargetWindow().X + GetTargetWindow().Width() - GetOriginalWidth());
            }

            WindowNative.SetWindowPosition(GetWindowHandle(), (int)GetArrowLeft(), (int)GetArrowTop());
        }

        private static readonly Logging.AppLogger Log = new("GCDEG");

        /// <summary>
        /// Linear in thickness and equal to 12 at 17; thickness 7 gives 12 − 10 × 0.1104 ≈ 10.90.
        /// </summary>
        internal static double ComputeArrowHeight(int thickness)
        {
            int extraThickness = thickness - 17;
            return 12.0 + extraThickness * 0.1104294478527607;
        }

        /// <summary>
        /// Half the thickness as a top margin; 17 gives 8.5.
        /// </summary>
        internal static Thickness ComputeArrowMargin(int thickness)
        {
            double topMargin = thickness / 2.0;
            return new Thickness(0, topMargin, 0, 0);
        }
    }
}
