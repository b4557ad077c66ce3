/*
 * Drives a hover toolbar for the window under the cursor, using two polling modes. OnCursorMoved
 * tests the cursor against a window. Over its caption it starts TimerHoverState, which passes the
 * popup the cursor and caption position after the HoverTime delay. Over the strip along the
 * window's top it starts ImmediateHoverState, which raises the arrow to topmost and opens the
 * popup after the cursor has rested on the arrow for HoverTime. Both modes tick every 10 ms on the
 * application dispatcher and end by clearing the hovered window and currentState. Initialize must
 * run first, and OnCursorMoved uses the cursorPoint and cursorMoved left by the latest Refresh.
 */
using WindowManagement;
using Interop2;
using ToolBarUi;
using Logging;
using AppCore;
using telvirix;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using BriroTix;
using SystemHandles;

namespace BriroTix.ToolBar
{
    public static class ToolBarHoverController
    {
        public static ManagedWindow HoveredWindow() { return hoveredWindow; }
        private static void SetHoveredWindow(ManagedWindow window) { hoveredWindow = window; }
        private static ManagedWindow hoveredWindow;

        public static ToolBarArrowWindow ToolBar() { return toolBar; }
        private static void SetToolBar(ToolBarArrowWindow value) { toolBar = value; }
        private static ToolBarArrowWindow toolBar;

        public static WtToolbar ToolBarPopup() { return toolBarPopup; }
        private static void SetToolBarPopup(WtToolbar value) { toolBarPopup = value; }
        private static WtToolbar toolBarPopup;

        /// <summary>
        /// Computed once and cached. Refresh clears the cache only when no window is hovered and no
        /// mode runs.
        /// </summary>
        private static IntPtr ResolvedAncestor()
        {
            if (!resolvedAncestor.HasValue)
            {
                resolvedAncestor = WindowManager.CursorTracker.GetResolvedAncestor();
            }

            return resolvedAncestor.Value;
        }
        private static IntPtr? resolvedAncestor;

        private static readonly AppLogger Log = new AppLogger("MDCYG");

        /// <summary>
        /// Last cursor sample copied in by UpdateCursorPosition; Y is the coordinate compared
        /// against top edges.
        /// </summary>
        private static NativeMethods.NativePoint cursorPoint;
        private static TimerHoverState timerState;
        private static ImmediateHoverState immediateState;
        /// <summary>
        /// The running mode, or null when idle; the Stop of each mode resets this to null.
        /// </summary>
        private static IHoverState currentState;

        public static void Initialize()
        {
            SetToolBar(new ToolBarArrowWindow());
            SetToolBarPopup(new WtToolbar(false, OnPopupClosed));

            cursorPoint = new NativeMethods.NativePoint();
            timerState = new TimerHoverState();
            immediateState = new ImmediateHoverState();
        }

        /// <summary>
        /// Callback given to the popup. It is ignored during an arrow hover. During a caption
        /// hover it clears the hovered window so the next tick stops the timer, and otherwise it
        /// resets the whole hover.
        /// </summary>
        private static void OnPopupClosed()
        {
            if (currentState is ImmediateHoverState)
            {
                return;
            }

            if (currentState is TimerHoverState)
            {
                SetHoveredWindow(null);
            }
            else
            {
                ResetHover();
            }
        }

        /// <summary>
        /// Returns the arrow to normal z-order, detaches it from any window, hides a visible
        /// popup and stops the running mode.
        /// </summary>
        public static void ResetHover()
        {
            if (ToolBar().GetTopmost())
            {
                ToolBar().ExitTopmostMode();
            }

            ToolBar().SetTargetWindow(null);

            if (ToolBarPopup().IsVisible)
            {
                ToolBarPopup().HideToolbar();
            }

            currentState?.Stop();
            currentState = null;
        }

        public static void ClosePopup()
        {
            // The replacement popup gets the same callback that Initialize installs.
            ToolBarPopup().Close();
            SetToolBarPopup(new WtToolbar(false, OnPopupClosed));
        }

        public static void DismissToolBar()
        {
            // Both calls are null-conditional, so this does nothing for an object that Initialize
            // has not yet created.
            ToolBar()?.RefreshFromSettings();
            ToolBarPopup()?.ApplyToolbarTheme();
        }

        private static bool cursorMoved = false;

        private static void UpdateCursorPosition()
        {
            // cursorMoved is true when either coordinate differs from the previous sample; for
            // example, 300,120 followed by 300,121 counts as a move.
            cursorMoved = (cursorPoint.X != WindowManager.CursorTracker.GetPoint().X || cursorPoint.Y != WindowManager.CursorTracker.GetPoint().Y);
            cursorPoint.X = WindowManager.CursorTracker.GetPoint().X;
            cursorPoint.Y = WindowManager.CursorTracker.GetPoint().Y;
        }

        public static void Refresh()
        {
            if (!Settings.Instance.ToolBar.Enabled)
            {
                return;
            }

            UpdateCursorPosition();

            if (HoveredWindow() == null && currentState == null && resolvedAncestor.HasValue)
            {
                resolvedAncestor = null;
            }
        }

        /// <summary>
        /// Requires the ShowOnMinimizeHover setting, a true ycPq result after zcPm, a window that
        /// is neither full-monitor nor click-through, and a cursor that resolves to that window.
        /// </summary>
        private static bool IsHoverOverCaption(ManagedWindow window)
        {
            if (!Settings.Instance.ToolBar.ShowOnMinimizeHover)
            {
                return false;
            }

            ShellApplication.GetActivationManager().RefreshActivation();

            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                return false;
            }

            if (!window.IsFullMonitor() && !window.IsClickThroughEnabled() && ResolvedAncestor() == window.Handle())
            {
                window.EnsureSizeSynced();

                // The cursor must be no lower than the caption bottom; with StoredTop 200 and
                // CaptionHeight 30, y 230 passes and y 231 fails.
                if (cursorPoint.Y > window.StoredTop() + window.CaptionHeight())
                {
                    return false;
                }

                // If the window is not yet suppressed, the window found by WindowFromPoint at the cursor goes
                // to HandleEdgeWindow. The hover counts only if the window is suppressed
                // afterwards.
                if (!window.IsSuppressed())
                {
                    IntPtr edgeWindow = NativeMethods.WindowFromPoint(cursorPoint);
                    window.HandleEdgeWindow(edgeWindow);
                }

                if (!window.IsSuppressed())
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        private static bool IsHoverOverArrow(ManagedWindow window)
        {
            // Inclusive box along the window's top with the arrow's height. With left 100, width
            // 800, top 50 and height 12, the point 900,62 is inside and 901,62 is not.
            bool isOver = ((cursorPoint.Y >= window.StoredTop() & cursorPoint.Y <= window.StoredTop() + ToolBar().GetOriginalHeight()) &
                        (cursorPoint.X >= window.StoredLeft() && !(cursorPoint.X > window.StoredLeft() + window.Width())));

            // Unless the window is click-through, the cursor must also resolve to the window itself or to the
            // arrow window, so another window overlapping the strip does not count. The ancestor is
            // read afresh, since the ticks of a running hover call this too.
            if (!window.IsClickThroughEnabled() & isOver)
            {
                isOver = ((WindowManager.CursorTracker.GetResolvedAncestor() == window.Handle()) || (WindowManager.CursorTracker.GetResolvedAncestor() == ToolBar().GetWindowHandle()));
            }

            return isOver;
        }

        public static void OnCursorMoved(ManagedWindow window)
        {
            if (!Settings.Instance.ToolBar.Enabled)
            {
                return;
            }

            // An active hover is left running. A mode without a hovered window is stopped before a
            // new test.
            if (HoveredWindow() != null & currentState != null)
            {
                return;
            }

            if (currentState != null)
            {
                currentState.Stop();
                currentState = null;
            }

            // With no movement since the last Refresh, no new hover starts.
            if (!cursorMoved)
            {
                return;
            }

            if (window.IsParentCropInEffect())
            {
                return;
            }

            if (!window.HasElevatedAccess() && ShellApplication.HasIpcServer())
            {
                return;
            }

            // This test uses the live X, Top, Width and Height with inclusive edges, while the
            // caption and arrow tests use the stored top and left.
            if (cursorPoint.X < window.X || cursorPoint.Y < window.Top() || cursorPoint.X > window.X + window.Width() || cursorPoint.Y > window.Top() + window.Height())
            {
                return;
            }

            // The caption test comes first, so a point that qualifies for both modes starts the
            // timed mode.
            if (IsHoverOverCaption(window))
            {
                if (!window.IsPointInTitleBar(cursorPoint))
                {
                    return;
                }

                SetHoveredWindow(window);
                currentState = timerState;
            }
            else if (IsHoverOverArrow(window))
            {
                SetHoveredWindow(window);
                currentState = immediateState;
            }
            else
            {
                return;
            }

            currentState.Start();
        }

        private interface IHoverState
        {
            void Start();
            void Stop();
        }

        private class TimerHoverState : IHoverState
        {
            public void Start()
            {
                shown = false;

                // A new timer is made on every Start; Stop halts the current one.
                timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, OnTick, ShellApplication.GetAppInstance().Dispatcher);
                stopwatch = new Stopwatch();
                stopwatch.Start();
                timer.Start();
            }

            public void Stop()
            {
                timer.Stop();
                stopwatch.Stop();
                SetHoveredWindow(null);
                currentState = null;
            }

            private void OnTick(object sender, EventArgs e)
            {
                if (HoveredWindow() == null)
                {
                    Stop();
                    return;
                }

                if (!ToolBarPopup().IsVisible)
                {
                    TryShowPopup();
                    return;
                }

                CheckPopupHovered();
            }

            private void TryShowPopup()
            {
                // shown stays true once the popup has opened. If the popup is no longer visible on
                // a later tick, the hover ends instead of reopening it.
                if (shown)
                {
                    Stop();
                    return;
                }

                if (!HoveredWindow().IsPointInTitleBar(cursorPoint))
                {
                    Stop();
                    return;
                }

                // With HoverTime 500, each 10 ms tick returns here until about 500 ms of
                // continuous title-bar hover have passed.
                if (stopwatch.Elapsed.TotalMilliseconds < Settings.Instance.ToolBar.HoverTime)
                {
                    return;
                }

                ToolBarPopup().CurrentWindowItem = HoveredWindow();
                ToolBarPopup().ShownOnTitleBar = false;
                ToolBarPopup().CurrentWindowItemRight = cursorPoint.X;
                ToolBarPopup().CurrentWindowItemLeft = cursorPoint.X;
                ToolBarPopup().CurrentWindowItemTop = HoveredWindow().Top();
                // The caption bottom plus 4; for example, top 200 and caption height 30 give 234.
                ToolBarPopup().ToolbarTop = HoveredWindow().Top() + HoveredWindow().CaptionHeight() + 4;
                ToolBarPopup().ShowToolbar();

                shown = true;
            }

            private void CheckPopupHovered()
            {
                // The popup is hidden and the hover ends when DisplayState.IsPrimaryButtonSwapped()
                // is true and the cursor resolves back to the hovered window.
                if (DisplayState.IsPrimaryButtonSwapped() && WindowManager.CursorTracker.ComputeResolvedHandle() == HoveredWindow()?.Handle())
                {
                    ToolBarPopup().HideToolbar();
                    Stop();
                }
            }

            private DispatcherTimer timer;
            private Stopwatch stopwatch;
            private bool shown;
        }

        private class ImmediateHoverState : IHoverState
        {
            /// <summary>
            /// The arrow is attached to the hovered window and raised to topmost at once; only the
            /// popup waits for HoverTime.
            /// </summary>
            public void Start()
            {
                hoverStopwatch.Restart();
                ToolBar().SetTargetWindow(HoveredWindow());
                ToolBar().PositionArrow();
                ToolBar().EnterTopmostMode();

                timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, OnTick, ShellApplication.GetAppInstance().Dispatcher);
                timer.Start();
            }

            public void Stop()
            {
                timer.Stop();
                ToolBar().SetTargetWindow(null);
                SetHoveredWindow(null);
                currentState = null;
            }

            private void OnTick(object sender, EventArgs e)
            {
                if (HoveredWindow() == null)
                {
                    Stop();
                    return;
                }

                // While the arrow is dragged, no popup or topmost handling runs. Once the cursor
                // leaves the arrow window, the drag position is either updated or committed,
                // depending on IsPrimaryButtonSwapped.
                if (ToolBar().GetIsDragging() && !Settings.Instance.ToolBar.Arrow.DisableDrag)
                {
                    if (WindowManager.CursorTracker.ComputeResolvedHandle() != ToolBar().GetWindowHandle())
                    {
                        if (DisplayState.IsPrimaryButtonSwapped())
                        {
                            ToolBar().UpdateDragPosition();
                        }
                        else
                        {
                            ToolBar().CommitArrowPosition();
                        }
                    }

                    return;
                }

                // Repositioned on every tick, so the arrow follows the window for as long as the
                // hover lasts.
                ToolBar().PositionArrow();

                if (ToolBarPopup().IsVisible)
                {
                    UpdateTopmost();
                }
                else
                {
                    TryShowPopup();
                }
            }

            private void TryShowPopup()
            {
                // Leaving the strip ends the hover and drops the arrow from topmost.
                if (!IsHoverOverArrow(HoveredWindow()))
                {
                    SetHoveredWindow(null);
                    ToolBar().ExitTopmostMode();
                    Stop();
                    return;
                }

                // Show the popup window if the actual arrow, not the popup window, got hovered over.
                if (WindowManager.CursorTracker.ComputeResolvedHandle() == ToolBar().GetWindowHandle())
                {
                    // The first tick on the arrow after the stopwatch was stopped starts a fresh
                    // delay instead of counting from an older start.
                    if (!hoverStopwatch.IsRunning)
                    {
                        hoverStopwatch.Restart();
                        return;
                    }

                    if (hoverStopwatch.Elapsed.TotalMilliseconds >= Settings.Instance.ToolBar.HoverTime)
                    {
                        // The popup receives the arrow's rectangle; for example, an arrow at left
                        // 400 with width 40 gives 400 and 440.
                        ToolBarPopup().CurrentWindowItemLeft = ToolBar().GetArrowLeft();
                        ToolBarPopup().CurrentWindowItemRight = ToolBar().GetArrowLeft() + ToolBar().GetOriginalWidth();
                        ToolBarPopup().CurrentWindowItemTop = ToolBar().GetArrowTop();
                        ToolBarPopup().ToolbarTop = ToolBar().GetArrowTop() + ToolBar().GetOriginalHeight();
                        ToolBarPopup().CurrentWindowItem = HoveredWindow();
                        ToolBarPopup().ShowToolbar();

                        // Stopping the stopwatch here means that, if the popup closes while the
                        // cursor is still on the arrow, the next tick restarts the delay.
                        hoverStopwatch.Stop();
                    }
                }
                else if (hoverStopwatch.IsRunning)
                {
                    // Moving off the arrow within the strip cancels a pending delay.
                    hoverStopwatch.Stop();
                }
            }

            private void UpdateTopmost()
            {
                // Keeps the arrow topmost exactly while the cursor is in the strip, and changes
                // the mode only when the state differs.
                if (IsHoverOverArrow(HoveredWindow()))
                {
                    if (!ToolBar().GetTopmost())
                    {
                        ToolBar().EnterTopmostMode();
                    }
                }
                else if (ToolBar().GetTopmost())
                {
                    ToolBar().ExitTopmostMode();
                }
            }

            private readonly Stopwatch hoverStopwatch = new Stopwatch();
            private DispatcherTimer timer;
        }
    }
}
