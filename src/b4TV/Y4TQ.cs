using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using v4YC;
using Windows.Foundation.Metadata;

namespace b4TV
{
    /// <summary>
    /// Keeps the registered floating elements placed in free screen space. A background thread
    /// captures visible windows, maps each monitor, and moves elements on their target monitor.
    /// </summary>
    public class Y4TQ : u4ZW.q4ZN, IDisposable
    {
        #region Static
        /// <summary>
        /// Cached after the first check so ApiInformation is queried only once per process.
        /// </summary>
        private static bool? _isCaptureApiSupported;
        #endregion

        #region Private variables (Work)
        private readonly Logging.AppLogger _logger = new Logging.AppLogger("Z7NDY");
        private Thread _autoMoveThread;
        private int _captureCheckCounter;
        #endregion

        #region Private variables (Data)
        /// <summary>
        /// Once the loop is running, this list is changed only through queued actions, so the loop
        /// never sees it change mid-iteration. The loop also ends as soon as this list is empty.
        /// </summary>
        private readonly List<j4Zm.L4ZF> _autoMoveElements = new List<j4Zm.L4ZF>();
        private readonly List<Q4Zt.M4Zb> _hwndElements = new List<Q4Zt.M4Zb>();
        /// <summary>
        /// Pending changes that run on the loop thread at the start of its next tick. Always lock
        /// this list when adding to it.
        /// </summary>
        private readonly List<Action> _windowsActions = new List<Action>();
        /// <summary>
        /// Keyed by monitor handle, with at most one mapper per monitor. Entries are created by
        /// ManageCaptures and dropped when their screenshot cannot begin.
        /// </summary>
        private readonly Dictionary<IntPtr, q42J.S42L> _monitorMappers = new Dictionary<IntPtr, q42J.S42L>();
        /// <summary>
        /// At most one entry per window, compared by XVV() rather than by reference.
        /// </summary>
        private readonly List<o42l.d42q> _captureMappers = new List<o42l.d42q>();
        #endregion

        #region Properties
        public bool n411()
        {
            return _autoMoveThread?.IsAlive ?? false;
        }

        /// <summary>
        /// False while the element list is empty, even if the thread is still alive.
        /// </summary>
        public bool A41s()
        {
            if (this._autoMoveElements.Count <= 0) return false;
            return _autoMoveThread?.IsAlive ?? false;
        }

        public static bool S4YZ()
        {
            return IsCaptureApiSupported();
        }
        #endregion

        public Y4TQ()
        {
            this.d419();
        }

        public void d419()
        {
        }

        /// <summary>
        /// Clearing the list makes the loop's while condition end the thread at its next check.
        /// </summary>
        public void Dispose()
        {
            this._autoMoveElements.Clear();
        }

        #region Public interface methods
        /// <summary>
        /// Returns the already registered element for this target. The config and size passed in
        /// are then ignored.
        /// </summary>
        public j4Zm.L4ZF l41M(L4O7.B4Op target, e4O5.h4OS config, IntPtr singleWindow, int width, int height)
        {
            var element = GetAutoMoveElement(target);
            if (element != null) return element;
            element = new j4Zm.L4ZF(target, config, singleWindow, width, height, false);
            var addAction = new Action(
                () =>
                {
                    _autoMoveElements.Add(element);
                    element.w4Zf();
                }
            );
            // With no elements the loop is stopped or about to stop, so nothing else reads the
            // list. The element is added directly and a new thread is started.
            if (this._autoMoveElements.Count == 0)
            {
                addAction();
                this.s41U();
                return element;
            }

            // While the loop is running, the add is deferred to the loop thread so the list is not
            // changed under its iteration.
            lock (_windowsActions)
            {
                _windowsActions.Add(addAction);
            }

            return element;
        }

        /// <summary>
        /// Both properties must be present. If either is missing, capture is treated as
        /// unsupported.
        /// </summary>
        private static bool IsCaptureApiSupported()
        {
            if (!_isCaptureApiSupported.HasValue)
                _isCaptureApiSupported = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired") && ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled");

            return _isCaptureApiSupported.Value;
        }

        public void l41M(j4Zm.L4ZF element)
        {
            // Duplicates are detected by the target reference returned by Y4OK().
            if (GetAutoMoveElement(element.Y4OK()) != null) return;
            Action addAction = () =>
            {
                _autoMoveElements.Add(element);
                element.w4Zf();
            };

            if (_autoMoveElements.Count == 0)
            {
                addAction();
                s41U();
                return;
            }

            lock (_windowsActions)
            {
                _windowsActions.Add(addAction);
            }
        }

        /// <summary>
        /// Any live loop thread is aborted first, so only one loop runs at a time.
        /// </summary>
        public void s41U()
        {
            if (_autoMoveThread != null && _autoMoveThread.IsAlive)
                _autoMoveThread.Abort();

            _autoMoveThread = new Thread(AutoMoveLoop)
            {
                Name = "Main auto-move thread (GCImpl)"
            };
            _autoMoveThread.Start();
        }

        public void I41L()
        {
            if (_captureMappers?.Count <= 0) return;
            foreach (var m in _captureMappers)
                m.a422();
        }

        /// <summary>
        /// Starts capture for windows that qualify and stops it for those that no longer do. Each
        /// captured window's monitor gets a monitor mapper.
        /// </summary>
        private void ManageCaptures()
        {
            var allWindows = y4eq.d4ee.Windows.P4E7();
            if (allWindows == null)
            {
                _logger.WarnMessage("ManageCaptures: windows is null");
                return;
            }

            foreach (var w in allWindows)
            {
                var windowStart = !w.Lhg()
                                 && !w.nhA()
                                 && (w.rjt() == null || w.rjt().kjs()?.o6b() == false);

                if (windowStart)
                {
                    // The capture mapper is attached to the window on first use and reused on
                    // later checks.
                    if (w.GkO() == null)
                    {
                        var mapper = new o42l.d42q(w);
                        w.Kkc(mapper);
                    }

                    // A capture that is already running is left alone. This keeps a second check
                    // from restarting it.
                    if (w.GkO().O42S()) continue;
                    w.GkO().B42Y();
                    // If B42Y() did not get the capture running, the window is skipped and retried
                    // on a later check.
                    if (!w.GkO().O42S()) continue;
                    if (!IsCaptureMapped(w))
                        _captureMappers.Add(w.GkO());
                    // Only one monitor mapper is created per monitor handle, however many windows
                    // sit on it.
                    if (_monitorMappers.ContainsKey(w.bkq())) continue;
                    _logger.Info($"Loading monitor mapper for monitor {w.bkq()}");
                    _monitorMappers.Add(w.bkq(), new q42J.S42L(w.bkq()));
                    continue;
                }

                // For a window that no longer qualifies, only a running capture needs stopping.
                if (w.GkO()?.O42S() != true) continue;
                w.GkO().a422();
                if (IsCaptureMapped(w))
                    _captureMappers.Remove(w.GkO());
            }
        }

        /// <summary>
        /// Matches by window XVV(), because a mapper object may differ from the one in the list.
        /// </summary>
        private bool IsCaptureMapped(tuC.Bu8 w)
        {
            return _captureMappers.FirstOrDefault(c => c.A42n().XVV() == w.XVV()) != null;
        }

        public void A41J()
        {
        }

        public void z41H()
        {
            _autoMoveThread?.Suspend();
        }

        public void M41F()
        {
            _autoMoveThread?.Resume();
        }

        /// <summary>
        /// Exceptions thrown by Abort are logged and not rethrown, so the reference is always
        /// cleared.
        /// </summary>
        public void e41m()
        {
            if (_autoMoveThread != null && _autoMoveThread.IsAlive)
            {
                try
                {
                    _autoMoveThread?.Abort();
                }
                catch (Exception e)
                {
                    _logger.L432(e);
                }
            }

            ClearThread();
        }

        /// <summary>
        /// Removal is always deferred to the loop thread, even when the loop is not running.
        /// </summary>
        public void z41f(L4O7.B4Op target)
        {
            var element = GetAutoMoveElement(target);
            if (element == null) return;
            lock (_windowsActions)
            {
                _windowsActions.Add(() =>
                {
                    _autoMoveElements.Remove(element);
                });
            }
        }

        /// <summary>
        /// Handles are kept unique. A second add of the same handle does nothing.
        /// </summary>
        public void W41I(IntPtr hWnd)
        {
            if (Hwnd(hWnd) != null) return;
            _hwndElements.Add(new Q4Zt.M4Zb(hWnd));
        }

        public void q41i(IntPtr hWnd)
        {
            var element = Hwnd(hWnd);
            if (element == null) return;
            _hwndElements.Remove(element);
        }

        /// <summary>
        /// The capture stops at once, but removal from the list waits for the loop thread.
        /// </summary>
        public void j41y(tuC.Bu8 w)
        {
            if (w.GkO()?.O42S() == true)
                w.GkO().a422();
            lock (_windowsActions)
            {
                _windowsActions.Add(() =>
                {
                    if (IsCaptureMapped(w))
                        _captureMappers.Remove(w.GkO());
                });
            }
        }
        #endregion

        #region Support methods
        private void ClearThread()
        {
            _autoMoveThread = null;
        }

        /// <summary>
        ///     Get the auto-move element of the target
        /// </summary>
        /// <param name="target"> target instance</param>
        /// <returns></returns>
        private j4Zm.L4ZF GetAutoMoveElement(L4O7.B4Op target)
        {
            return _autoMoveElements.FirstOrDefault(wpfScreenElement => ReferenceEquals(wpfScreenElement.Y4OK(), target));
        }

        /// <summary>
        ///     Get HWND screen element
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        private Q4Zt.M4Zb Hwnd(IntPtr hWnd)
        {
            return _hwndElements.FirstOrDefault(hwndElement => hwndElement.t4ZE() == hWnd);
        }

        /// <summary>
        /// Other auto-move elements are checked before the HWND elements. Both use inclusive edges,
        /// so a rectangle with A41d()=100 and K41B()=50 occupies columns 100 through 150.
        /// </summary>
        private E4ZH.m4ZJ GetElementAt(j4Zm.L4ZF current, int targetX, int targetY)
        {
            var element = _autoMoveElements.FirstOrDefault(candidate => !ReferenceEquals(candidate, current)
                                                                        && s4Y2(targetX, targetY, candidate.A41d(), candidate.C41C(), candidate.A41d() + candidate.K41B(), candidate.C41C() + candidate.I41u()));
            if (element != null) return element;
            // Skips the HWND element whose handle is the current element's own S4OX(), so an
            // element never blocks itself.
            return _hwndElements.FirstOrDefault(candidate => candidate.t4ZE() != current.S4OX()
                                                             && s4Y2(targetX, targetY, candidate.A41d(), candidate.C41C(), candidate.A41d() + candidate.K41B(), candidate.C41C() + candidate.I41u()));
        }
        #endregion

        #region Thread methods
        /// <summary>
        /// Disposal runs as a queued action on the loop thread, not in the caller.
        /// </summary>
        private void RemoveAllMonitorMappers()
        {
            _logger.Info("RemoveAllMonitorMappers()");
            lock (_windowsActions)
            {
                _windowsActions.Add(() =>
                {
                    foreach (var w in this._monitorMappers)
                        w.Value.Dispose();
                    this._monitorMappers.Clear();
                });
            }
        }

        /// <summary>
        /// Captures stop immediately. Clearing the mapper list is queued for the loop thread.
        /// </summary>
        private void StopAllCaptures()
        {
            _logger.Info("StopAllCaptures()");
            var allWindows = y4eq.d4ee.Windows.P4E7();
            foreach (var w in allWindows)
            {
                if (w.GkO()?.O42S() == true)
                    w.GkO().a422();
            }
            lock (_windowsActions)
            {
                _windowsActions.Add(() =>
                {
                    _captureMappers.Clear();
                });
            }
        }

        /// <summary>
        /// Runs one tick per second. Each tick applies queued changes, maps every monitor, then
        /// repositions the elements.
        /// </summary>
        private void AutoMoveLoop()
        {
            while (this._autoMoveElements.Count > 0 && !S3.YA.v4A())
            {
                try
                {
                    Thread.Sleep(1000);
                    // Queued actions run under the same lock as the producers, so none are added
                    // during the run and lost by the Clear.
                    lock (_windowsActions)
                    {
                        if (_windowsActions.Count > 0)
                        {
                            foreach (var w in this._windowsActions)
                            {
                                w.Invoke();
                            }

                            _windowsActions.Clear();
                        }
                    }

                    // Capture membership is rechecked only every second tick, roughly every 2
                    // seconds.
                    this._captureCheckCounter++;
                    if (this._captureCheckCounter >= 2)
                    {
                        this.ManageCaptures(); // Verify captures
                        this._captureCheckCounter = 0;
                    }

                    // Placement needs at least one running capture and at least one monitor
                    // mapper.
                    if (!this._captureMappers.Any() || !this._monitorMappers.Any()) continue;

                    // HWND element bounds are refreshed before they are used as obstacles.
                    foreach (var i in this._hwndElements)
                        i.v41V();
                    List< q42J.S42L > mappersToRemove = null;
                    foreach (var m in this._monitorMappers)
                    {
                        if (!m.Value.u42H()) /* BeginBuildScreenshot() */
                        {
                            _logger.WarnMessage($"BeginBuildScreenshot() failed for monitor {m.Value.h42y()}");
                            m.Value.Dispose();
                            if (mappersToRemove == null) mappersToRemove = new List<q42J.S42L>();
                            mappersToRemove.Add(m.Value);
                        }
                    }

                    // Failed mappers are collected first and removed afterwards, because a
                    // dictionary cannot be changed while it is being enumerated.
                    if (mappersToRemove != null)
                    {
                        _logger.Info($"Removing {mappersToRemove.Count} monitor mappers");
                        foreach (var m in mappersToRemove)
                        {
                            this._monitorMappers.Remove(m.h42y());
                        }
                    }

                    // Sorted descending by ohT(), so B42F receives higher values first.
                    this._captureMappers.Sort((item1, item2) => item2.A42n().ohT().CompareTo(item1.A42n().ohT()));
                    if (!this._monitorMappers.Any()) continue;
                    bool hasErrors = false;
                    foreach (var c in this._captureMappers)
                    {
                        // Captures whose monitor has no mapper are skipped for this tick.
                        if (!this._monitorMappers.TryGetValue(c.A42n().bkq(), out var d)) continue;
                        d.B42F(c);
                    }

                    foreach (var m in this._monitorMappers)
                    {
                        try
                        {
                            m.Value.D42m();
                        }
                        catch (Exception e)
                        {
                            // One failing monitor stops the rest of the mapping and skips
                            // placement for this tick.
                            _logger.R434(e);
                            hasErrors = true;
                            break;
                        }

                        m.Value.R42f();
                    }

                    if (hasErrors) continue;
                    int passCount = 0;
                    bool moved;
                    // Moving one element can block or free space for another, so passes repeat
                    // while anything moved. passCount is checked after its increment, which allows
                    // at most 21 passes.
                    do
                    {
                        moved = false;
                        passCount++;
                        foreach (var wpfScreenElement in this._autoMoveElements)
                        {
                            if (wpfScreenElement.c4ZV() && this.TryFindFreePosition(wpfScreenElement, out var newLeft, out var newTop))
                            {
                                if (newLeft != wpfScreenElement.A41d() || newTop != wpfScreenElement.C41C())
                                {
                                    moved = true;
                                    if (wpfScreenElement.c4ZV())
                                    {
                                        // Keeps the element inside the target monitor. The left
                                        // edge is kept one pixel inside, while the right edge may
                                        // sit at Right - K41B().
                                        if (newLeft <= wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Left)
                                            newLeft = wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Left + 1;
                                        else if (newLeft + wpfScreenElement.K41B() + 1 > wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Right)
                                            newLeft = wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Right - wpfScreenElement.K41B();
                                        if (newTop < wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Top)
                                            newTop = wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Top;
                                        else if (newTop + wpfScreenElement.I41u() > wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Bottom)
                                            newTop = wpfScreenElement.Y4OK().TargetMonitorInfoEx.U45O.Bottom - wpfScreenElement.I41u();
                                        wpfScreenElement.C418(newLeft);
                                        wpfScreenElement.V41v(newTop);
                                        // The S4Zd/m4Zv pair is updated only while b4Zr() is
                                        // false.
                                        if (!wpfScreenElement.b4Zr())
                                        {
                                            wpfScreenElement.S4Zd(newLeft);
                                            wpfScreenElement.m4Zv(newTop);
                                        }

                                        // Bounds are refreshed so later elements in this pass see
                                        // the new position.
                                        wpfScreenElement.w4Zf();
                                        wpfScreenElement.v41V();
                                    }
                                }
                            }
                        }
                    } while (moved && passCount <= 20);
                } catch (Exception e) {
                    // The thread survives any error and pauses 10 seconds so a repeating failure
                    // does not spin.
                    _logger.ErrorAndNotify("Unexpected error:", false);
                    _logger.R434(e);
                    _logger.Info("Waiting 10 seconds before continue the thread");
                    Thread.Sleep(10000);
                }
            }
            // On exit, mapper disposal is queued and all captures are stopped.
            RemoveAllMonitorMappers();
            StopAllCaptures();
        }

        /// <summary>
        /// Tries each direction in DirectionPriorities order. Without MinMoveMode, the first
        /// direction that finds a different spot wins, and finding the current spot returns false.
        /// With MinMoveMode, candidates are collected and the closest one is chosen.
        /// </summary>
        private bool TryFindFreePosition(j4Zm.L4ZF element, out int newLeft, out int newTop)
        {
            newLeft = element.A41d();
            newTop = element.C41C();
            // Refreshed first so the search starts from the element's live position.
            element.v41V();
            // An element whose monitor has no mapper is left where it is.
            if (!this._monitorMappers.TryGetValue(element.Y4OK().TargetMonitorHandle, out var targetMonitor))
                return false;
            element.Y4OK().EnsureInitMoveMode();
            var moves = new List<B4Y8>();
            for (var i = 0; i < element.Y4OK().DirectionPriorities.Count; ++i)
            {
                var direction = element.Y4OK().DirectionPriorities[i];
                switch (direction)
                {
                    case J4Oa.l4OW.Right:
                    {
                        var x = newLeft;
                        var freeCount = 0;
                        var found = false;
                        // Scans columns rightwards until K41B() consecutive free columns are
                        // found. The loop's x++ runs once more after the run is found.
                        for (; !found && x < element.Y4OK().TargetMonitorInfoEx.U45O.Right; x++)
                        {
                            var isFree = true;
                            var other = GetElementAt(element, x, newTop);
                            // A blocking element makes x jump past its right edge,
                            // A41d()+K41B()+1, and the free run restarts.
                            if (other != null && other.A41d() <= x)
                            {
                                isFree = false;
                                var t = other.A41d() + other.K41B() + 1;
                                if (t > x) x = t;
                                else ++x;
                            }
                            else
                            {
                                for (var y = element.C41C(); y <= element.C41C() + element.I41u(); y++)
                                {
                                    // Monitor mapper coordinates are relative to the monitor's
                                    // top-left corner.
                                    var result = targetMonitor.Y42i(x - element.Y4OK().TargetMonitorInfoEx.U45O.Left, y - element.Y4OK().TargetMonitorInfoEx.U45O.Top);
                                    // A row counts as free only if the mapper has a result and
                                    // K4Zg() - o4ZZ() is at least K41B().
                                    if (result != null && result.K4Zg() - result.o4ZZ() >= element.K41B()) continue;
                                    isFree = false;
                                    break;
                                }
                            }

                            if (isFree)
                            {
                                ++freeCount;
                                if (freeCount >= element.K41B()) found = true;
                            }
                            else
                            {
                                freeCount = 0;
                            }
                        }

                        if (found)
                        {
                            // x is one past the run, so this is the run's first column. With
                            // newLeft=100, K41B()=50 and all columns free, x ends at 150 and
                            // t=100, meaning the element is already in place.
                            var t = x - element.K41B();
                            if (t != newLeft)
                            {
                                // When the preferred side is Right, a right move is taken at once
                                // even in MinMoveMode.
                                if (element.Y4OK().MinMoveMode && element.Y4OK().PreferredLocation != toh.Oow.Right)
                                {
                                    // The candidate targets one column left of the run start.
                                    // Offset is its distance from newLeft.
                                    var r = t - 1;
                                    var move = new B4Y8 { Offset = r - newLeft };
                                    move.M4YB(direction);
                                    move.I4Yw(r);
                                    moves.Add(move);
                                }
                                else
                                {
                                    newLeft = x - element.K41B();
                                    return true;
                                }
                            }
                            else
                            {
                                // The current spot is free, so without MinMoveMode no move is
                                // made.
                                if (!element.Y4OK().MinMoveMode) return false;
                            }
                        }

                        break;
                    }
                    case J4Oa.l4OW.Left:
                    {
                        var x = newLeft + element.K41B();
                        var freeCount = 0;
                        var found = false;
                        for (; !found && x > element.Y4OK().TargetMonitorInfoEx.U45O.Left; x--)
                        {
                            var isFree = true;
                            var other = GetElementAt(element, x, newTop);
                            // A blocking element whose right edge is at or beyond x makes x jump
                            // to A41d() - K41B() - 1.
                            if (other != null && x <= other.A41d() + other.K41B())
                            {
                                isFree = false;
                                var v = other.A41d() - element.K41B() - 1;
                                if (v < x) x = v;
                                else --x;
                            }
                            else
                            {
                                for (var y = element.C41C(); y <= element.C41C() + element.I41u(); y++)
                                {
                                    var result = targetMonitor.Y42i(x + element.K41B() - element.Y4OK().TargetMonitorInfoEx.U45O.Left, y - element.Y4OK().TargetMonitorInfoEx.U45O.Top);
                                    if (result != null && result.K4Zg() - result.o4ZZ() >= element.K41B()) continue;
                                    isFree = false;
                                    break;
                                }
                            }

                            if (isFree)
                            {
                                ++freeCount;
                                if (freeCount >= element.K41B()) found = true;
                            }
                            else
                            {
                                freeCount = 0;
                            }
                        }

                        if (found)
                        {
                            // Only a spot that ends up left of newLeft is recorded. With
                            // newLeft=100, K41B()=50 and everything free, x ends at 100 and v=150,
                            // so nothing moves.
                            var v = x + element.K41B();
                            if (v < newLeft)
                            {
                                if (x != newLeft)
                                {
                                    if (element.Y4OK().MinMoveMode && element.Y4OK().PreferredLocation != toh.Oow.Left)
                                    {
                                        var move = new B4Y8 { Offset = newLeft - v };
                                        move.M4YB(direction);
                                        move.I4Yw(v);
                                        moves.Add(move);
                                    }
                                    else
                                    {
                                        newLeft = v;
                                        return true;
                                    }
                                }
                                else
                                {
                                    if (!element.Y4OK().MinMoveMode) return false;
                                }
                            }
                        }

                        break;
                    }
                    case J4Oa.l4OW.Bottom:
                    {
                        var freeCount = 0;
                        var y = newTop;
                        int? minFreeWidth = null;
                        // Scans rows downward from newTop, probing only column newLeft, until
                        // I41u() consecutive free rows are found.
                        while (freeCount < element.I41u() && y < element.Y4OK().TargetMonitorInfoEx.U45O.Bottom)
                        {
                            var other = GetElementAt(element, newLeft, y);
                            if (other != null)
                            {
                                // Jumps just below the blocking element's bottom edge. The run
                                // count restarts.
                                if (other.C41C() + other.I41u() + 1 > y)
                                    y = other.C41C() + other.I41u() + 1;
                                else
                                    ++y;
                                freeCount = 0;
                                minFreeWidth = null;
                            }
                            else
                            {
                                var result = targetMonitor.Y42i(newLeft - element.Y4OK().TargetMonitorInfoEx.U45O.Left, y - element.Y4OK().TargetMonitorInfoEx.U45O.Top);
                                if (result != null && (minFreeWidth == null || result.K4Zg() < minFreeWidth))
                                    minFreeWidth = result.K4Zg();

                                if (result == null || result.K4Zg() - result.o4ZZ() < element.K41B())
                                {
                                    freeCount = 0;
                                    minFreeWidth = null;
                                }
                                else
                                {
                                    ++freeCount;
                                }

                                ++y;
                            }
                        }

                        // y is one past the run, so y - I41u() is the run's first row. With
                        // newTop=200, I41u()=30 and all rows free, y ends at 230 and the element
                        // stays.
                        if (freeCount >= element.I41u())
                        {
                            if (y - element.I41u() != newTop)
                            {
                                // The target is one row above the run start.
                                var top = y - element.I41u() - 1;
                                if (top != newTop)
                                {
                                    if (element.Y4OK().MinMoveMode)
                                    {
                                        var move = new B4Y8 { Offset = top - newTop };
                                        move.M4YB(direction);
                                        move.I4Yk(top);
                                        moves.Add(move);
                                    }
                                    else
                                    {
                                        newTop = top;
                                        return true;
                                    }
                                }
                            }
                            else
                            {
                                if (!element.Y4OK().MinMoveMode) return false;
                            }
                        }

                        break;
                    }
                    // Mirrors Bottom, scanning upward from newTop + I41u().
                    case J4Oa.l4OW.Top:
                    {
                        var freeCount = 0;
                        var y = newTop + element.I41u();
                        int? minFreeWidth = null;
                        while (freeCount < element.I41u() && y > element.Y4OK().TargetMonitorInfoEx.U45O.Top)
                        {
                            var other = GetElementAt(element, newLeft, y);
                            if (other != null)
                            {
                                if (other.C41C() - element.I41u() - 1 > y)
                                {
                                    y = other.C41C() - element.I41u() - 1;
                                }
                                else
                                {
                                    --y;
                                }

                                freeCount = 0;
                                minFreeWidth = null;
                            }
                            else
                            {
                                var result = targetMonitor.Y42i(newLeft - element.Y4OK().TargetMonitorInfoEx.U45O.Left, y - element.Y4OK().TargetMonitorInfoEx.U45O.Top);
                                if (result != null && (minFreeWidth == null || result.K4Zg() < minFreeWidth))
                                    minFreeWidth = result.K4Zg();

                                if (result == null || result.K4Zg() - result.o4ZZ() < element.K41B())
                                {
                                    freeCount = 0;
                                    minFreeWidth = null;
                                }
                                else
                                {
                                    ++freeCount;
                                }

                                --y;
                            }
                        }

                        // After the scan, y is the row reached by the last decrement. With
                        // newTop=200, I41u()=30 and all rows free, y ends at 200 and nothing is
                        // recorded.
                        if (freeCount >= element.I41u() && y != newTop)
                        {
                            if (y + element.I41u() != newTop)
                            {
                                if (element.Y4OK().MinMoveMode)
                                {
                                    var move = new B4Y8 { Offset = newTop - y };
                                    move.M4YB(direction);
                                    move.I4Yk(y);
                                    moves.Add(move);
                                }
                                else
                                {
                                    newTop = y;
                                    return true;
                                }
                            }
                            else
                            {
                                if (!element.Y4OK().MinMoveMode) return false;
                            }
                        }

                        break;
                    }
                }
            }

            // Reached only when nothing could be committed directly, and then only with
            // MinMoveMode.
            if (moves.Count == 0)
                return false;
            B4Y8 horizontalMove = null;
            B4Y8 verticalMove = null;
            // Every Offset is the distance to the candidate. Strict < keeps the earliest direction
            // in priority order on ties.
            foreach (var move in moves)
            {
                switch (move.D4Yv())
                {
                    case J4Oa.l4OW.Right:
                    case J4Oa.l4OW.Left:
                    {
                        if (horizontalMove == null || move.Offset < horizontalMove.Offset)
                            horizontalMove = move;
                        break;
                    }
                    case J4Oa.l4OW.Bottom:
                    case J4Oa.l4OW.Top:
                    {
                        if (verticalMove == null || move.Offset < verticalMove.Offset)
                            verticalMove = move;
                        break;
                    }
                }
            }

            // A horizontal candidate is used over a vertical one regardless of distance. The
            // coordinate a move leaves unset keeps its current value.
            if (horizontalMove != null)
            {
                if (horizontalMove.L4YV() != null)
                    newLeft = horizontalMove.L4YV().Value;
                if (horizontalMove.t4Yj() != null)
                    newTop = horizontalMove.t4Yj().Value;
            }
            else
            {
                if (verticalMove.L4YV() != null)
                    newLeft = verticalMove.L4YV().Value;
                if (verticalMove.t4Yj() != null)
                    newTop = verticalMove.t4Yj().Value;
            }

            return true;
        }
        #endregion

        #region Utils
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        internal static bool u4YY(int value, int min, int max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// The edges are inclusive on all four sides.
        /// </summary>
        internal static bool s4Y2(int x, int y, int left, int top, int right, int bottom)
        {
            bool inX  = u4YY(x, left, right);
            bool inY  = u4YY(y, top, bottom);
            return (inX & inY);
        }
        #endregion
    }
}
