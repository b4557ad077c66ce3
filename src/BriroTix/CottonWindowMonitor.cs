using System;
using System.Diagnostics;
using System.Windows.Threading;
using BriroTix.Win32PInvoke;

namespace BriroTix
{
    //======================================================================
    /// <summary>
    /// Handles showing the toolbar while the mouse hovers a window.
    ///
    /// A change of the window under the mouse starts one of two hover handlers: one for the
    /// area of a minimized window, which shows the toolbar window below it after the hover
    /// time, and one for the top area of a window, which shows the toolbar and, when the
    /// mouse rests on the toolbar for the hover time, the toolbar window.
    /// </summary>
    public static class CottonWindowMonitor
    {
        #region Fields

        /// <summary>Cached handle of the window under the mouse.</summary>
        static IntPtr? _windowUnderMouse;
        /// <summary>The mouse position.</summary>
        static CottonAPI.POINT _mouse;
        /// <summary>Hover handling for the area of a minimized window.</summary>
        static MinimizedHover _minimizedHover;
        /// <summary>Hover handling for the toolbar area of a window.</summary>
        static ToolBarHover _toolBarHover;
        /// <summary>The hover handling that is currently running, if any.</summary>
        static IHoverHandler _activeHover;
        static readonly Logger _log = new Logger("MDCYG");
        /// <summary>Indicates if the mouse has moved since the last update.</summary>
        static bool _isMouseMoved = false;
        #endregion

        #region Properties

        /// <summary>The window that the toolbar is currently shown for.</summary>
        public static WindowItem Window { get; private set; }

        public static ToolBar ToolBar { get; private set; }

        public static ToolBarWindow ToolBarWindow { get; private set; }

        /// <summary>
        /// The resolved window under the mouse is looked up once and then kept until UpdatePosition
        /// clears it while idle. A running hover therefore keeps comparing against the window it
        /// started on, even after the mouse moves away.
        /// </summary>
        static IntPtr WindowUnderMouseHandle()
        {
            if (!_windowUnderMouse.HasValue)
            {
                _windowUnderMouse = Core.Mouse.GetResolvedWindowUnderMouse();
            }
            return _windowUnderMouse.Value;
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Initialize the window monitor.
        /// </summary>
        public static void Initialize()
        {
            ToolBar = new ToolBar();
            ToolBarWindow = new ToolBarWindow(false, OnToolBarWindowClosed);
            _mouse = new CottonAPI.POINT();
            _minimizedHover = new MinimizedHover();
            _toolBarHover = new ToolBarHover();
        }

        /// <summary>Called when the toolbar window closes.</summary>
        private static void OnToolBarWindowClosed()
        {
            // While the toolbar hover runs, its own tick handles the toolbar, so a closing toolbar
            // window changes nothing. For the minimized hover, only Window is cleared, and that
            // handler's next tick sees null and stops itself.
            if (_activeHover is ToolBarHover)
            {
                return;
            }
            if (_activeHover is MinimizedHover)
            {
                Window = null;
                return;
            }

            Reset();
        }

        /// <summary>Hide the toolbar and the toolbar window and stop any hover handling.</summary>
        public static void Reset()
        {
            if (ToolBar.IsShown())
            {
                ToolBar.Hide();
            }
            ToolBar.SetWindow(null);
            if (ToolBarWindow.IsVisible)
            {
                ToolBarWindow.HideToolBar();
            }
            _activeHover?.Stop();
            _activeHover = null;
        }

        public static void UnloadToolBarWindow()
        {
            ToolBarWindow.Close();
            // The replacement gets no close callback, so closing it later never runs
            // OnToolBarWindowClosed.
            ToolBarWindow = new ToolBarWindow(false, null);
        }

        public static void SessionEnding()
        {
            ToolBar?.OnSessionEnding();
            ToolBarWindow?.OnSessionEnding();
        }

        #endregion
        #region Private Methods

        private static void UpdateMouse()
        {
            // Compared with the previous sample before overwriting it. The first call compares
            // against the zero point set in Initialize.
            _isMouseMoved = _mouse.X != Core.Mouse.Position.X || _mouse.Y != Core.Mouse.Position.Y;
            _mouse.X = Core.Mouse.Position.X;
            _mouse.Y = Core.Mouse.Position.Y;
        }

        public static void UpdatePosition()
        {
            if (!Settings.Instance().ToolBar.Enabled)
            {
                return;
            }
            UpdateMouse();
            // The cached handle is dropped only when no window or hover is active, so a running
            // hover keeps its original target.
            if (Window == null && _activeHover == null && _windowUnderMouse.HasValue)
            {
                _windowUnderMouse = null;
            }
        }

        /// <summary>
        /// Decides whether the minimized-area hover applies. It returns true only when the setting
        /// and display are allowed, the resolved window under the mouse is this window, the mouse
        /// is not below Top + Height, and the window is alive. WindowFromPoint is used as a second
        /// chance for liveness.
        /// </summary>
        static bool HoverHelperMessages(WindowItem window)
        {
            if (!Settings.Instance().ToolBar.ShowOnMinimizeHover)
            {
                return false;
            }
            if (!App.Activation().DisplayAllowed())
            {
                return false;
            }
            if (window.IsMinimized() || window.IsHidden())
            {
                return false;
            }
            if (WindowUnderMouseHandle() != window.Hwnd())
            {
                return false;
            }
            window.SetIsAlive();
            if (_mouse.Y > window.Top() + window.Height())
            {
                return false;
            }
            if (!window.IsAlive())
            {
                IntPtr windowFromPointHwnd = CottonAPI.WindowFromPoint(_mouse);
                window.Alive(windowFromPointHwnd);
            }
            if (!window.IsAlive())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Covers a band from the brirotix down by the toolbar height, across the window width,
        /// with the edges included. For example, Top 100 with a toolbar height of 40 gives Y 100 to
        /// 140. For a visible window, the band counts only when the window under the mouse is that
        /// window or the toolbar, so an overlapping window blocks it.
        /// </summary>
        static bool IsMouseInToolBarArea(WindowItem window)
        {
            bool returns = _mouse.Y >= window.Top() && _mouse.Y <= window.Top() + ToolBar.Height() && _mouse.X >= window.Left() && _mouse.X <= window.Left() + window.Width();
            if (!window.IsHidden() & returns)
            {
                returns = (WindowUnderMouseHandle() == window.Hwnd() || WindowUnderMouseHandle() == ToolBar.Hwnd());
            }
            return returns;
        }

        public static void DoWindowChange(WindowItem window)
        {
            if (!Settings.Instance().ToolBar.Enabled)
            {
                return;
            }
            // A running hover that still has a window keeps control, and window changes are
            // ignored until it stops.
            if (Window != null && _activeHover != null)
            {
                return;
            }
            // A handler whose Window was already cleared is stopped before another may start.
            if (_activeHover != null)
            {
                _activeHover.Stop();
                _activeHover = null;
            }
            // A window change without mouse movement never starts a hover.
            if (!_isMouseMoved)
            {
                return;
            }
            if (window.Disabling())
            {
                return;
            }
            if (!window.Notifiable() && App.IsToolBarSuppressed())
            {
                return;
            }
            // The mouse must lie within XPos to XPos + Width and YPos to YPos + FullHeight, with
            // the edges included.
            if (_mouse.X < window.XPos() || _mouse.Y < window.YPos() || _mouse.X > window.XPos() + window.Width() || _mouse.Y > window.YPos() + window.FullHeight())
            {
                return;
            }
            // The minimized hover is tested first, so it wins when both would apply.
            if (HoverHelperMessages(window))
            {
                if (!window.ContainsHoverPoint(_mouse))
                {
                    return;
                }
                Window = window;
                _activeHover = _minimizedHover;
            }
            else if (IsMouseInToolBarArea(window))
            {
                Window = window;
                _activeHover = _toolBarHover;
            }
            else
            {
                return;
            }
            // Runs only after Window and _activeHover are set, since both handlers read Window
            // from Start and from each tick.
            _activeHover.Start();
        }
        #endregion

        #region Hover Handlers

        /// <summary>Shows the toolbar window below a minimized window after the hover time.</summary>
        private class MinimizedHover : IHoverHandler
        {
            private DispatcherTimer _timer;
            private Stopwatch _stopwatch;
            private bool _shown;

            public void Start()
            {
                _shown = false;
                // A new 10 ms timer is made on every Start. Running on the main window's
                // dispatcher keeps the toolbar window calls on the UI thread.
                _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, OnTick, App.MainWindow().Dispatcher);
                _stopwatch = new Stopwatch();
                _stopwatch.Start();
                _timer.Start();
            }

            public void Stop()
            {
                _timer.Stop();
                _stopwatch.Stop();
                // Clears the monitor's shared state so a later DoWindowChange can start a new
                // hover.
                Window = null;
                _activeHover = null;
            }

            private void OnTick(object sender, EventArgs e)
            {
                if (Window == null)
                {
                    Stop();
                    return;
                }
                if (!ToolBarWindow.IsVisible)
                {
                    TryShow();
                    return;
                }
                CheckClick();
            }

            private void TryShow()
            {
                // Once the toolbar window has been shown, its becoming invisible ends this hover
                // instead of showing it again.
                if (_shown)
                {
                    Stop();
                    return;
                }
                if (!Window.ContainsHoverPoint(_mouse))
                {
                    Stop();
                    return;
                }
                // HoverTime is in milliseconds. For example, 500 needs about 50 ticks of the 10 ms
                // timer, and the mouse must stay on the hover point for all of them.
                if (_stopwatch.Elapsed.TotalMilliseconds < Settings.Instance().ToolBar.HoverTime)
                {
                    return;
                }
                ToolBarWindow.SetWindow(Window);
                ToolBarWindow.SetExpanded(false);
                // Left and right both sit at the mouse X, anchoring the toolbar window at the
                // cursor. Vertically it spans YPos to 4 px below the bottom; for example, YPos 200
                // with Height 30 gives 200 to 234.
                double mouseX = _mouse.X;
                ToolBarWindow.SetRight(mouseX);
                ToolBarWindow.SetLeft(mouseX);
                ToolBarWindow.SetTop(Window.YPos());
                ToolBarWindow.SetBottom(Window.YPos() + Window.Height() + 4);
                ToolBarWindow.ShowToolBar();
                _shown = true;
            }

            /// <summary>Hide the toolbar window when the window itself is clicked.</summary>
            private void CheckClick()
            {
                if (MouseState.IsPrimaryButtonDown())
                {
                    // This uses the uncached lookup because the monitor's cached handle stays
                    // fixed for the whole hover.
                    IntPtr windowUnderMouse = Core.Mouse.GetWindowUnderMouse();
                    if (Window != null && windowUnderMouse == Window.Hwnd())
                    {
                        ToolBarWindow.HideToolBar();
                        Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the toolbar while the mouse is in the top area of a window, and the toolbar
        /// window once the mouse has rested on the toolbar for the hover time.
        /// </summary>
        private class ToolBarHover : IHoverHandler
        {
            private DispatcherTimer _timer;
            /// <summary>
            /// The stopwatch is stopped while the mouse is off the toolbar and restarted when the
            /// mouse returns. Only an unbroken stay on the toolbar counts toward the hover time.
            /// </summary>
            private readonly Stopwatch _stopwatch = new Stopwatch();

            public void Start()
            {
                // Restarted here so that a mouse already resting on the toolbar counts from the
                // start.
                _stopwatch.Restart();
                ToolBar.SetWindow(Window);
                ToolBar.UpdatePosition();
                ToolBar.Show();
                _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, OnTick, App.MainWindow().Dispatcher);
                _timer.Start();
            }

            public void Stop()
            {
                _timer.Stop();
                ToolBar.SetWindow(null);
                Window = null;
                _activeHover = null;
            }

            private void OnTick(object sender, EventArgs e)
            {
                if (Window == null)
                {
                    Stop();
                    return;
                }
                // During an interaction, position and hover work are skipped. Leaving the toolbar
                // with the primary button down cancels the interaction; leaving otherwise ends it.
                if (ToolBar.IsInteracting())
                {
                    if (Core.Mouse.GetWindowUnderMouse() != ToolBar.Hwnd())
                    {
                        if (MouseState.IsPrimaryButtonDown())
                        {
                            ToolBar.CancelInteraction();
                            return;
                        }
                        ToolBar.EndInteraction();
                    }
                    return;
                }
                // Repositioned on every tick so the toolbar follows the window.
                ToolBar.UpdatePosition();
                if (ToolBarWindow.IsVisible)
                {
                    UpdateToolBarVisibility();
                    return;
                }
                CheckHover();
            }

            private void CheckHover()
            {
                if (!IsMouseInToolBarArea(Window))
                {
                    Window = null;
                    ToolBar.Hide();
                    Stop();
                    return;
                }
                if (Core.Mouse.GetWindowUnderMouse() == ToolBar.Hwnd())
                {
                    if (!_stopwatch.IsRunning)
                    {
                        _stopwatch.Restart();
                        return;
                    }
                    if (_stopwatch.Elapsed.TotalMilliseconds >= Settings.Instance().ToolBar.HoverTime)
                    {
                        ToolBarWindow.SetLeft(ToolBar.Left());
                        ToolBarWindow.SetRight(ToolBar.Left() + ToolBar.Width());
                        ToolBarWindow.SetTop(ToolBar.Top());
                        ToolBarWindow.SetBottom(ToolBar.Top() + ToolBar.Height());
                        ToolBarWindow.SetWindow(Window);
                        ToolBarWindow.ShowToolBar();
                        // While the toolbar window is visible, CheckHover is not reached. After it
                        // hides, the stopped stopwatch makes the next tick on the toolbar start a
                        // fresh count.
                        _stopwatch.Stop();
                        return;
                    }
                }
                else if (_stopwatch.IsRunning)
                {
                    _stopwatch.Stop();
                }
            }

            /// <summary>
            /// While the toolbar window is open, the toolbar is shown only while the mouse is in
            /// the band, and the hover keeps running.
            /// </summary>
            private void UpdateToolBarVisibility()
            {
                if (IsMouseInToolBarArea(Window))
                {
                    if (!ToolBar.IsShown())
                    {
                        ToolBar.Show();
                        return;
                    }
                }
                else if (ToolBar.IsShown())
                {
                    ToolBar.Hide();
                }
            }
        }

        /// <summary>
        /// Stop must clear Window and _activeHover, because callers rely on that to end the hover.
        /// </summary>
        private interface IHoverHandler
        {
            void Start();
            void Stop();
        }
        #endregion
    }
}
