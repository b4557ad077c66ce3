using System;
using System.Diagnostics;
using System.Windows.Threading;
using a33;
using telvirix;
using B4WF;
using kvB;
using S3;
using tuC;
using BriroTix;
using x4Aw;
using y4eq;

namespace U8r;

/// <summary>
///     Manages the displaying of toolbar automatically (windows minimized and on mouse hover)
/// </summary>
public static class R8B
{
    /// <summary>
    ///     The logger
    /// </summary>
    private static readonly R4AV Logger = new R4AV("MDCYG");

    /// <summary>
    ///     Whether the cursor moved since the last position update
    /// </summary>
    private static bool cursorMoved = false;

    private static Bu8 hoveredWindow;
    private static h3A miniBar;
    private static BgE toolbar;
    /// <summary>
    /// Cached per hover cycle and cleared only by F8k, and only while nothing is hovered and no
    /// timer runs.
    /// </summary>
    private static nint? cursorWindowHandle;
    private static a4WH.Y45p cursorPosition;
    private static tb_display_timer minimizedHoverTimer;
    private static mini_bar_timer maximizedHoverTimer;
    private static IHoverTimer activeTimer;

    /// <summary>
    ///     Gets the window info that is currently hovered
    /// </summary>
    public static Bu8 GCK()
    {
        return hoveredWindow;
    }

    /// <summary>
    ///     Sets the window info that is currently hovered
    /// </summary>
    private static void SetHoveredWindow(Bu8 window)
    {
        hoveredWindow = window;
    }

    /// <summary>
    ///     Gets the mini bar instance that is displayed when active
    /// </summary>
    public static h3A KCl()
    {
        return miniBar;
    }

    /// <summary>
    ///     Sets the mini bar instance
    /// </summary>
    private static void SetMiniBar(h3A value)
    {
        miniBar = value;
    }

    /// <summary>
    ///     Gets the toolbar instance that is displayed when active
    /// </summary>
    public static BgE TC2()
    {
        return toolbar;
    }

    /// <summary>
    ///     Sets the toolbar instance
    /// </summary>
    private static void SetToolbar(BgE value)
    {
        toolbar = value;
    }

    /// <summary>
    ///     Gets (and caches) the handle of the window under the cursor
    /// </summary>
    private static nint GetCursorWindowHandle()
    {
        // During a hover, the handle found at its start keeps being used until F8k clears the
        // cache.
        if (!cursorWindowHandle.HasValue) cursorWindowHandle = d4ee.O4lA.EvV();
        return cursorWindowHandle.Value;
    }

    /// <summary>
    ///     Starts the instance
    /// </summary>
    public static void z8u()
    {
        SetMiniBar(new h3A());
        SetToolbar(new BgE(false, OnToolbarClosed));
        cursorPosition = default(a4WH.Y45p);
        minimizedHoverTimer = new tb_display_timer();
        maximizedHoverTimer = new mini_bar_timer();
    }

    /// <summary>
    ///     Called when the toolbar is closed
    /// </summary>
    private static void OnToolbarClosed()
    {
        // In mini bar mode, closing the toolbar leaves the bar and its timer running, so the bar
        // can show the toolbar again.
        if (activeTimer is mini_bar_timer)
        {
            return;
        }

        if (activeTimer is tb_display_timer)
        {
            // Clearing the hovered window lets the running timer see null on its next tick and
            // stop itself.
            SetHoveredWindow(null);
            return;
        }

        // With no timer active, everything is torn down at once.
        C8V();
    }

    /// <summary>
    ///     Clears all instances so the toolbar can be closed
    /// </summary>
    public static void C8V()
    {
        if (KCl().c3i()) KCl().X3P();
        KCl().m3E(null);
        if (TC2().IsVisible)
        {
            TC2().mRX();
        }

        // Stop also clears activeTimer and the hovered window.
        activeTimer?.Stop();
        activeTimer = null;
    }

    /// <summary>
    ///     Closes the toolbar instance and replaces it with a new one
    /// </summary>
    public static void x8w()
    {
        TC2().Close();
        // The replacement is created with the same close callback that z8u passes, so
        // OnToolbarClosed stays wired to it.
        SetToolbar(new BgE(false, OnToolbarClosed));
    }

    /// <summary>
    ///     Refreshes both toolbar instances after changes are made to the controls
    /// </summary>
    public static void D8h()
    {
        // The null checks allow a call before z8u has created the instances.
        KCl()?.v3N();
        TC2()?.kgF();
    }

    /// <summary>
    ///     Gets the current mouse position, updates <see cref="cursorPosition" /> and determines whether mouse coordinates
    ///     have changed
    /// </summary>
    private static void UpdateCursorPosition()
    {
        // The comparison must run before the stored position is overwritten below, or cursorMoved
        // would always be false. JB4 returns the position read by the last refresh, so the
        // repeated calls agree.
        cursorMoved = cursorPosition.C457 != d4ee.O4lA.JB4().C457 ||
                      cursorPosition.M45P != d4ee.O4lA.JB4().M45P;
        cursorPosition.C457 = d4ee.O4lA.JB4().C457;
        cursorPosition.M45P = d4ee.O4lA.JB4().M45P;
    }

    /// <summary>
    ///     Updates the cursor position and resets the cached cursor window when nothing is hovered
    /// </summary>
    public static void F8k()
    {
        if (!Settings.mqb().ToolBar.Enabled) return;
        UpdateCursorPosition();
        // The cached window under the cursor is dropped only when idle, so the next hover check
        // looks it up afresh.
        if (GCK() == null && activeTimer == null && cursorWindowHandle.HasValue)
            cursorWindowHandle = null;
    }

    /// <summary>
    ///     Determines whether the minimized window is hovered and should be displayed
    /// </summary>
    /// <param name="window"></param>
    /// <returns></returns>
    private static bool IsMinimizedWindowHovered(Bu8 window)
    {
        if (!Settings.mqb().ToolBar.ShowOnMinimizeHover) return false;
        if (!YA.v4G().h49K()) return false;
        if (window.ehe() || window.jjq()) return false;
        // Only counts when the window under the cursor is this window itself.
        if (GetCursorWindowHandle() != window.XVV()) return false;

        window.AQX();
        // Only the top band counts: with nwV 100 and Ph0 30, rows up to 130 qualify.
        if (cursorPosition.M45P > window.nwV() + window.Ph0()) return false;

        // GQK is tried with the window at the cursor point only when Hh7 fails, and the check is
        // then repeated.
        if (!window.Hh7())
        {
            nint pointHandle = a4WH.P4aa(cursorPosition);
            window.GQK(pointHandle);
        }

        if (!window.Hh7()) return false;

        return true;
    }

    /// <summary>
    ///     Determines whether the maximized window is hovered and should be displayed
    /// </summary>
    /// <param name="window"></param>
    /// <returns></returns>
    private static bool IsMaximizedWindowHovered(Bu8 window)
    {
        // The hover area is a strip along the top: nwV to nwV + T3M vertically and lwr to lwr +
        // ow7 horizontally, all bounds inclusive. With nwV 0 and T3M 40, rows 0 to 40 count.
        var hovered = cursorPosition.M45P >= window.nwV() && cursorPosition.M45P <= window.nwV() + KCl().T3M() &&
                      cursorPosition.C457 >= window.lwr() && cursorPosition.C457 <= window.lwr() + window.ow7();
        // Unless jjq holds, the cursor must also be over the window itself or over the mini bar,
        // so moving onto the bar keeps the hover.
        if (!window.jjq() & hovered)
            hovered = d4ee.O4lA.EvV() == window.XVV()
                      || d4ee.O4lA.EvV() == KCl().W38();
        return hovered;
    }

    /// <summary>
    ///     Determines whether a window is hovered
    /// </summary>
    /// <param name="window"></param>
    public static void tC4(Bu8 window)
    {
        if (!Settings.mqb().ToolBar.Enabled) return;
        // A hover already in progress is left to its timer.
        if (GCK() != null && activeTimer != null) return;

        // A timer still running without a hovered window is stopped before a new hover is looked
        // for.
        if (activeTimer != null)
        {
            activeTimer.Stop();
            activeTimer = null;
        }

        // Without movement since the last update, no new hover is started.
        if (!cursorMoved) return;
        if (window.Xk9()) return;
        if (!window.BVh() && YA.J49()) return;
        // Bounds are inclusive on all four sides.
        if (cursorPosition.C457 < window.GwN() || cursorPosition.M45P < window.SwS() ||
            cursorPosition.C457 > window.GwN() + window.ow7() ||
            cursorPosition.M45P > window.SwS() + window.zw0())
            //Point is not within the window. This is needed because windows may not have moved yet.
            return;

        // The minimized case is checked first, so a window that passes both tests is treated as
        // minimized.
        if (IsMinimizedWindowHovered(window))
        {
            if (!window.TQI(cursorPosition)) return;
            SetHoveredWindow(window);
            activeTimer = minimizedHoverTimer;
        }
        else if (IsMaximizedWindowHovered(window))
        {
            SetHoveredWindow(window);
            activeTimer = maximizedHoverTimer;
        }
        else
        {
            return;
        }

        // Start runs only after activeTimer and the hovered window are set, since both timers read
        // them.
        activeTimer.Start();
    }

    /// <summary>
    ///     Handler which listens for mouse moves to determine if a minimized window is hovered
    /// </summary>
    private class tb_display_timer : IHoverTimer
    {
        /// <summary>
        ///     The timer watches for mouse moves to detect when a window is hovered.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        ///     Stopwatch to measure the hover time.
        /// </summary>
        private Stopwatch hoverStopwatch;

        /// <summary>
        ///     Tracks whether the toolbar has already been showed
        /// </summary>
        private bool toolbarShown;

        /// <summary>
        ///     User hovered over a minimized window, start watching for mouse moves.
        /// </summary>
        public void Start()
        {
            // Reset so each hover can show the toolbar once.
            toolbarShown = false;

            // A new timer is built on every start and polls every 10 ms on the dispatcher of
            // YA.J4W().
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, OnTick,
                YA.J4W().Dispatcher);
            hoverStopwatch = new Stopwatch();
            hoverStopwatch.Start();

            timer.Start();
        }

        /// <summary>
        ///     Stops watching and clears the hovered window.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            hoverStopwatch.Stop();

            SetHoveredWindow(null);
            activeTimer = null;
        }

        /// <summary>
        ///     Check if the mouse hover time has been exceeded to show the toolbar.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTick(object sender, EventArgs e)
        {
            // The hovered window is cleared elsewhere (OnToolbarClosed, C8V), and this check is
            // how the timer learns to stop.
            if (GCK() == null)
            {
                Stop();
                return;
            }

            if (!TC2().IsVisible)
            {
                CheckHoverTime();
                return;
            }

            CheckButtonPressed();
        }

        /// <summary>
        ///     Determine whether the mouse hover time is long enough to show the toolbar.
        /// </summary>
        private void CheckHoverTime()
        {
            // Once shown and then hidden, the toolbar is not shown again in the same hover; the
            // timer stops instead.
            if (toolbarShown)
            {
                Stop();
                return;
            }

            if (!GCK().TQI(cursorPosition))
            {
                Stop();
                return;
            }

            // HoverTime is in milliseconds, measured from Start.
            if (hoverStopwatch.Elapsed.TotalMilliseconds < Settings.mqb().ToolBar.HoverTime) return;

            TC2().WnV(GCK());
            TC2().bAX(false);
            double left = cursorPosition.C457;
            TC2().qA2(left);
            TC2().VAl(left);
            //Make some space so it does not intersect with the window above. This allows us to click a button when the mouse is over the button.
            TC2().eAc(GCK().SwS());
            // Example: SwS 200 and Ph0 30 give a toolbar spanning 200 to 234.
            TC2().SAn(GCK().SwS() + GCK().Ph0() + 4);
            TC2().Vgz();
            toolbarShown = true;
        }

        /// <summary>
        ///     Closes the toolbar when the primary mouse button is pressed over the hovered window.
        /// </summary>
        private void CheckButtonPressed()
        {
            if (uvv.Tvj())
            {
                // Looked up fresh rather than through the cached handle, since the pointer may
                // have moved.
                var wHandle = d4ee.O4lA.Nvu();
                var window = GCK();
                if (window != null && wHandle == window.XVV())
                {
                    TC2().mRX();
                    Stop();
                }
            }
        }
    }

    /// <summary>
    ///     Handler which listens for mouse moves to determine if a maximized window is hovered
    /// </summary>
    private class mini_bar_timer : IHoverTimer
    {
        /// <summary>
        ///     The timer watches for mouse moves to detect when a window is hovered.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        ///     Stopwatch to measure the hover time.
        /// </summary>
        private readonly Stopwatch hoverStopwatch = new Stopwatch();

        /// <summary>
        ///     User hovered over a maximized window, start watching for mouse moves.
        /// </summary>
        public void Start()
        {
            // Restarted so the hover time counts from this hover, not an earlier one.
            hoverStopwatch.Restart();
            KCl().m3E(GCK());
            KCl().H3x();
            KCl().S37();

            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal,
                OnTick,
                YA.J4W().Dispatcher);
            timer.Start();
        }

        /// <summary>
        ///     Stops watching and clears the mini bar window.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            KCl().m3E(null);
            SetHoveredWindow(null);
            activeTimer = null;
        }

        /// <summary>
        ///     Check if the mouse hover time has been exceeded to show the toolbar.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTick(object sender, EventArgs e)
        {
            if (GCK() == null)
            {
                Stop();
                return;
            }

            // While F3v holds, the toolbar logic below is skipped. A primary press away from the
            // bar goes to L3D; otherwise P3G runs.
            if (KCl().F3v())
            {
                if (d4ee.O4lA.Nvu() != KCl().W38())
                {
                    if (uvv.Tvj())
                    {
                        KCl().L3D();
                        return;
                    }

                    KCl().P3G();
                }

                return;
            }

            // H3x runs on every tick, not only on Start.
            KCl().H3x();

            if (TC2().IsVisible)
            {
                UpdateMiniBarVisibility();
                return;
            }

            CheckHoverTime();
        }

        /// <summary>
        ///     Determine whether the mouse hover time is long enough to show the toolbar.
        /// </summary>
        private void CheckHoverTime()
        {
            if (!IsMaximizedWindowHovered(GCK()))
            {
                SetHoveredWindow(null);
                KCl().X3P();
                Stop();
                return;
            }

            // The hover time counts only while the pointer is over the mini bar window itself.
            if (d4ee.O4lA.Nvu() == KCl().W38())
            {
                // On re-entry the stopwatch starts from zero and this tick ends, so leaving the
                // bar resets the wait.
                if (!hoverStopwatch.IsRunning)
                {
                    hoverStopwatch.Restart();
                    return;
                }

                if (hoverStopwatch.Elapsed.TotalMilliseconds >= Settings.mqb().ToolBar.HoverTime)
                {
                    // The toolbar takes its bounds from the mini bar, so it appears in the bar's
                    // place.
                    TC2().VAl(KCl().r3J());
                    TC2().qA2(KCl().r3J() + KCl().Y31());
                    TC2().eAc(KCl().I3m());
                    TC2().SAn(KCl().I3m() + KCl().T3M());
                    TC2().WnV(GCK());
                    TC2().Vgz();
                    // Stopped so the next tick restarts the wait instead of placing the toolbar
                    // again at once.
                    hoverStopwatch.Stop();
                }
            }
            else if (hoverStopwatch.IsRunning)
            {
                hoverStopwatch.Stop();
            }
        }

        /// <summary>
        ///     Check if mouse is still in the maximized window and hide the mini bar if not.
        /// </summary>
        private void UpdateMiniBarVisibility()
        {
            // While the toolbar is visible, the mini bar is shown or hidden with the hover, and
            // the timer keeps running.
            if (IsMaximizedWindowHovered(GCK()))
            {
                if (!KCl().c3i()) KCl().S37();
            }
            else if (KCl().c3i())
            {
                KCl().X3P();
            }
        }
    }

    /// <summary>
    /// Interface for the mouse hover timer.
    /// </summary>
    private interface IHoverTimer
    {
        /// <summary>
        /// Start the timer.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the timer.
        /// </summary>
        void Stop();
    }
}
