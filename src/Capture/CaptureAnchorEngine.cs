using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Foundation.Metadata;

namespace Capture
{
    /// <summary>
    /// Keeps the registered floating elements placed in free screen space. A background thread
    /// captures visible windows, maps each monitor, and moves elements on their target monitor.
    /// </summary>
    public class CaptureAnchorEngine : ScreenPositioning.AnchorEngine, IDisposable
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
        /// <summary>
        /// Reset by Suspend and set by Resume; the loop waits on it at the start of each tick.
        /// </summary>
        private readonly ManualResetEvent _resumed = new ManualResetEvent(true);
        private int _captureCheckCounter;
        #endregion

        #region Private variables (Data)
        /// <summary>
        /// Once the loop is running, this list is changed only through queued actions, so the loop
        /// never sees it change mid-iteration. The loop also ends as soon as this list is empty.
        /// </summary>
        private readonly List<ScreenPositioning.WpfScreenElement> _autoMoveElements = new List<ScreenPositioning.WpfScreenElement>();
        private readonly List<ScreenPositioning.WindowBounds> _hwndElements = new List<ScreenPositioning.WindowBounds>();
        /// <summary>
        /// Pending changes that run on the loop thread at the start of its next tick. Always lock
        /// this list when adding to it.
        /// </summary>
        private readonly List<Action> _windowsActions = new List<Action>();
        /// <summary>
        /// Keyed by monitor handle, with at most one mapper per monitor. Entries are created by
        /// ManageCaptures and dropped when their screenshot cannot begin.
        /// </summary>
        private readonly Dictionary<IntPtr, MonitorMapper> _monitorMappers = new Dictionary<IntPtr, MonitorMapper>();
        /// <summary>
        /// At most one entry per window, compared by XVV() rather than by reference.
        /// </summary>
        private readonly List<WindowCapture> _captureMappers = new List<WindowCapture>();
        #endregion

        #region Properties
        public override bool IsThreadAlive()
        {
            return _autoMoveThread?.IsAlive ?? false;
        }

        /// <summary>
        /// False while the element list is empty, even if the thread is still alive.
        /// </summary>
        public override bool IsRunning()
        {
            if (this._autoMoveElements.Count <= 0) return false;
            return _autoMoveThread?.IsAlive ?? false;
        }

        public static bool IsSupportedWindows11()
        {
            return IsCaptureApiSupported();
        }
        #endregion

        public CaptureAnchorEngine()
        {
            this.Reset();
        }

        public override void Reset()
        {
        }

        /// <summary>
        /// Clearing the list makes the loop's while condition end the thread at its next check.
        /// </summary>
        public override void Dispose()
        {
            this._autoMoveElements.Clear();
        }

        #region Public interface methods
        /// <summary>
        /// Returns the already registered element for this target. The config and size passed in
        /// are then ignored.
        /// </summary>
        public override ScreenPositioning.WpfScreenElement AddElement(Monitors.IMonitorPreference target, VirtualPositioning.IVirtualPosition config, IntPtr singleWindow, int width, int height)
        {
            var element = GetAutoMoveElement(target);
            if (element != null) return element;
            element = new ScreenPositioning.WpfScreenElement(target, config, singleWindow, width, height, false);
            var addAction = new Action(
                () =>
                {
                    _autoMoveElements.Add(element);
                    element.MoveToPosition();
                }
            );
            // With no elements the loop is stopped or about to stop, so nothing else reads the
            // list. The element is added directly and a new thread is started.
            if (this._autoMoveElements.Count == 0)
            {
                addAction();
                this.StartMoverThread();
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

        public override void AddElement(ScreenPositioning.WpfScreenElement element)
        {
            // Duplicates are detected by the target reference returned by Y4OK().
            if (GetAutoMoveElement(element.GetTarget()) != null) return;
            Action addAction = () =>
            {
                _autoMoveElements.Add(element);
                element.MoveToPosition();
            };

            if (_autoMoveElements.Count == 0)
            {
                addAction();
                StartMoverThread();
                return;
            }

            lock (_windowsActions)
            {
                _windowsActions.Add(addAction);
            }
        }

        /// <summary>
        /// A live loop thread ends at its next tick once the reference no longer names it, so only
        /// one loop runs at a time.
        /// </summary>
        public void StartMoverThread()
        {
            _autoMoveThread = new Thread(AutoMoveLoop)
            {
                Name = "Main auto-move thread (GCImpl)"
            };
            _autoMoveThread.Start();
        }

        public void StopCaptures()
        {
            if (_captureMappers?.Count <= 0) return;
            foreach (var m in _captureMappers)
                m.Stop();
        }

        /// <summary>
        /// Starts capture for windows that qualify and stops it for those that no longer do. Each
        /// captured window's monitor gets a monitor mapper.
        /// </summary>
        private void ManageCaptures()
        {
            var allWindows = WindowManagement.WindowManager.Windows.GetItems();
            if (allWindows == null)
            {
                _logger.WarnMessage("ManageCaptures: windows is null");
                return;
            }

            foreach (var w in allWindows)
            {
                var windowStart = !w.IsCovered()
                                 && !w.IsMinimized()
                                 && (w.ParentWindow() == null || w.ParentWindow().ShrinkSession()?.IsAutoMoveEnabled() == false);

                if (windowStart)
                {
                    // The capture mapper is attached to the window on first use and reused on
                    // later checks.
                    if (w.WindowCapture() == null)
                    {
                        var mapper = new WindowCapture(w);
                        w.SetWindowCapture(mapper);
                    }

                    // A capture that is already running is left alone. This keeps a second check
                    // from restarting it.
                    if (w.WindowCapture().IsCapturing()) continue;
                    w.WindowCapture().Start();
                    // If B42Y() did not get the capture running, the window is skipped and retried
                    // on a later check.
                    if (!w.WindowCapture().IsCapturing()) continue;
                    if (!IsCaptureMapped(w))
                        _captureMappers.Add(w.WindowCapture());
                    // Only one monitor mapper is created per monitor handle, however many windows
                    // sit on it.
                    if (_monitorMappers.ContainsKey(w.MonitorHandle())) continue;
                    _logger.Info($"Loading monitor mapper for monitor {w.MonitorHandle()}");
                    _monitorMappers.Add(w.MonitorHandle(), new MonitorMapper(w.MonitorHandle()));
                    continue;
                }

                // For a window that no longer qualifies, only a running capture needs stopping.
                if (w.WindowCapture()?.IsCapturing() != true) continue;
                w.WindowCapture().Stop();
                if (IsCaptureMapped(w))
                    _captureMappers.Remove(w.WindowCapture());
            }
        }

        /// <summary>
        /// Matches by window XVV(), because a mapper object may differ from the one in the list.
        /// </summary>
        private bool IsCaptureMapped(WindowManagement.ManagedWindow w)
        {
            return _captureMappers.FirstOrDefault(c => c.GetWindow().Handle() == w.Handle()) != null;
        }

        public override void Stop()
        {
        }

        public override void Suspend()
        {
            _resumed.Reset();
        }

        public override void Resume()
        {
            _resumed.Set();
        }

        /// <summary>
        /// Clearing the reference ends the loop at its next tick.
        /// </summary>
        public void StopThread()
        {
            ClearThread();
        }

        /// <summary>
        /// Removal is always deferred to the loop thread, even when the loop is not running.
        /// </summary>
        public override void RemoveElement(Monitors.IMonitorPreference target)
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
        public override void AddStaticElement(IntPtr hWnd)
        {
            if (Hwnd(hWnd) != null) return;
            _hwndElements.Add(new ScreenPositioning.WindowBounds(hWnd));
        }

        public override void RemoveStaticElement(IntPtr hWnd)
        {
            var element = Hwnd(hWnd);
            if (element == null) return;
            _hwndElements.Remove(element);
        }

        /// <summary>
        /// The capture stops at once, but removal from the list waits for the loop thread.
        /// </summary>
        public override void HandleWindow(WindowManagement.ManagedWindow w)
        {
            if (w.WindowCapture()?.IsCapturing() == true)
                w.WindowCapture().Stop();
            lock (_windowsActions)
            {
                _windowsActions.Add(() =>
                {
                    if (IsCaptureMapped(w))
                        _captureMappers.Remove(w.WindowCapture());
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
        private ScreenPositioning.WpfScreenElement GetAutoMoveElement(Monitors.IMonitorPreference target)
        {
            return _autoMoveElements.FirstOrDefault(wpfScreenElement => ReferenceEquals(wpfScreenElement.GetTarget(), target));
        }

        /// <summary>
        ///     Get HWND screen element
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        private ScreenPositioning.WindowBounds Hwnd(IntPtr hWnd)
        {
            return _hwndElements.FirstOrDefault(hwndElement => hwndElement.GetHandle() == hWnd);
        }

        /// <summary>
        /// Other auto-move elements are checked before the HWND elements. Both use inclusive edges,
        /// so a rectangle with Anchor=100 and GetTop()=50 occupies columns 100 through 150.
        /// </summary>
        private ScreenPositioning.IAnchorPosition GetElementAt(ScreenPositioning.WpfScreenElement current, int targetX, int targetY)
        {
            var element = _autoMoveElements.FirstOrDefault(candidate => !ReferenceEquals(candidate, current)
                                                                        && IsPointInRect(targetX, targetY, candidate.Anchor, candidate.GetLeft(), candidate.Anchor + candidate.GetTop(), candidate.GetLeft() + candidate.GetRight()));
            if (element != null) return element;
            // Skips the HWND element whose handle is the current element's own GetHandle(), so an
            // element never blocks itself.
            return _hwndElements.FirstOrDefault(window =>
            {
                ScreenPositioning.IAnchorPosition candidate = window;
                return window.GetHandle() != current.GetHandle()
                       && IsPointInRect(targetX, targetY, candidate.Anchor, candidate.GetLeft(), candidate.Anchor + candidate.GetTop(), candidate.GetLeft() + candidate.GetRight());
            });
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
            var allWindows = WindowManagement.WindowManager.Windows.GetItems();
            foreach (var w in allWindows)
            {
                if (w.WindowCapture()?.IsCapturing() == true)
                    w.WindowCapture().Stop();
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
            while (this._autoMoveElements.Count > 0 && !AppCore.ShellApplication.IsExiting())
            {
                try
                {
                    Thread.Sleep(1000);
                    _resumed.WaitOne();
                    if (_autoMoveThread != Thread.CurrentThread) break;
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
                        i.UpdateBounds();
                    List< MonitorMapper > mappersToRemove = null;
                    foreach (var m in this._monitorMappers)
                    {
                        if (!m.Value.BeginScreenshot())
                        {
                            _logger.WarnMessage($"BeginBuildScreenshot() failed for monitor {m.Value.GetMonitorHandle()}");
                            m.Value.Dispose();
                            if (mappersToRemove == null) mappersToRemove = new List<MonitorMapper>();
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
                            this._monitorMappers.Remove(m.GetMonitorHandle());
                        }
                    }

                    // Sorted descending by ohT(), so DrawWindow receives higher values first.
                    this._captureMappers.Sort((item1, item2) => item2.GetWindow().EdgeOffset().CompareTo(item1.GetWindow().EdgeOffset()));
                    if (!this._monitorMappers.Any()) continue;
                    bool hasErrors = false;
                    foreach (var c in this._captureMappers)
                    {
                        // Captures whose monitor has no mapper are skipped for this tick.
                        if (!this._monitorMappers.TryGetValue(c.GetWindow().MonitorHandle(), out var d)) continue;
                        d.DrawWindow(c);
                    }

                    foreach (var m in this._monitorMappers)
                    {
                        try
                        {
                            m.Value.BuildMap();
                        }
                        catch (Exception e)
                        {
                            // One failing monitor stops the rest of the mapping and skips
                            // placement for this tick.
                            _logger.ErrorException(e);
                            hasErrors = true;
                            break;
                        }

                        m.Value.EndScreenshot();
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
                            if (wpfScreenElement.IsEnabled() && this.TryFindFreePosition(wpfScreenElement, out var newLeft, out var newTop))
                            {
                                if (newLeft != wpfScreenElement.Anchor || newTop != wpfScreenElement.GetLeft())
                                {
                                    moved = true;
                                    if (wpfScreenElement.IsEnabled())
                                    {
                                        // Keeps the element inside the target monitor. The left
                                        // edge is kept one pixel inside, while the right edge may
                                        // sit at Right - GetTop().
                                        if (newLeft <= wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Left)
                                            newLeft = wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Left + 1;
                                        else if (newLeft + wpfScreenElement.GetTop() + 1 > wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Right)
                                            newLeft = wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Right - wpfScreenElement.GetTop();
                                        if (newTop < wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Top)
                                            newTop = wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Top;
                                        else if (newTop + wpfScreenElement.GetRight() > wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom)
                                            newTop = wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom - wpfScreenElement.GetRight();
                                        wpfScreenElement.Anchor = newLeft;
                                        wpfScreenElement.SetLeft(newTop);
                                        // The S4Zd/m4Zv pair is updated only while b4Zr() is
                                        // false.
                                        if (!wpfScreenElement.KeepsHome())
                                        {
                                            wpfScreenElement.SetHomeX(newLeft);
                                            wpfScreenElement.SetHomeY(newTop);
                                        }

                                        // Bounds are refreshed so later elements in this pass see
                                        // the new position.
                                        wpfScreenElement.MoveToPosition();
                                        wpfScreenElement.Apply();
                                    }
                                }
                            }
                        }
                    } while (moved && passCount <= 20);
                } catch (Exception e) {
                    // The thread survives any error and pauses 10 seconds so a repeating failure
                    // does not spin.
                    _logger.ErrorAndNotify("Unexpected error:", false);
                    _logger.ErrorException(e);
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
        private bool TryFindFreePosition(ScreenPositioning.WpfScreenElement element, out int newLeft, out int newTop)
        {
            newLeft = element.Anchor;
            newTop = element.GetLeft();
            // Refreshed first so the search starts from the element's live position.
            element.Apply();
            // An element whose monitor has no mapper is left where it is.
            if (!this._monitorMappers.TryGetValue(element.GetTarget().TargetMonitorHandle, out var targetMonitor))
                return false;
            element.GetTarget().EnsureInitMoveMode();
            var moves = new List<CandidateMove>();
            for (var i = 0; i < element.GetTarget().DirectionPriorities.Count; ++i)
            {
                var direction = element.GetTarget().DirectionPriorities[i];
                switch (direction)
                {
                    case Directions.Direction.Right:
                    {
                        var x = newLeft;
                        var freeCount = 0;
                        var found = false;
                        // Scans columns rightwards until GetTop() consecutive free columns are
                        // found. The loop's x++ runs once more after the run is found.
                        for (; !found && x < element.GetTarget().TargetMonitorInfoEx.WorkArea.Right; x++)
                        {
                            var isFree = true;
                            var other = GetElementAt(element, x, newTop);
                            // A blocking element makes x jump past its right edge,
                            // Anchor+GetTop()+1, and the free run restarts.
                            if (other != null && other.Anchor <= x)
                            {
                                isFree = false;
                                var t = other.Anchor + other.GetTop() + 1;
                                if (t > x) x = t;
                                else ++x;
                            }
                            else
                            {
                                for (var y = element.GetLeft(); y <= element.GetLeft() + element.GetRight(); y++)
                                {
                                    // Monitor mapper coordinates are relative to the monitor's
                                    // top-left corner.
                                    var result = targetMonitor.GetFreeRun(x - element.GetTarget().TargetMonitorInfoEx.WorkArea.Left, y - element.GetTarget().TargetMonitorInfoEx.WorkArea.Top);
                                    // A row counts as free only if the mapper has a result and
                                    // Length() - Offset() is at least the element width.
                                    if (result != null && result.Length() - result.Offset() >= element.GetTop()) continue;
                                    isFree = false;
                                    break;
                                }
                            }

                            if (isFree)
                            {
                                ++freeCount;
                                if (freeCount >= element.GetTop()) found = true;
                            }
                            else
                            {
                                freeCount = 0;
                            }
                        }

                        if (found)
                        {
                            // x is one past the run, so this is the run's first column. With
                            // newLeft=100, GetTop()=50 and all columns free, x ends at 150 and
                            // t=100, meaning the element is already in place.
                            var t = x - element.GetTop();
                            if (t != newLeft)
                            {
                                // When the preferred side is Right, a right move is taken at once
                                // even in MinMoveMode.
                                if (element.GetTarget().MinMoveMode && element.GetTarget().PreferredLocation != Locations.PreferredSide.Right)
                                {
                                    // The candidate targets one column left of the run start.
                                    // Offset is its distance from newLeft.
                                    var r = t - 1;
                                    var move = new CandidateMove { Offset = r - newLeft };
                                    move.SetDirection(direction);
                                    move.SetTargetX(r);
                                    moves.Add(move);
                                }
                                else
                                {
                                    newLeft = x - element.GetTop();
                                    return true;
                                }
                            }
                            else
                            {
                                // The current spot is free, so without MinMoveMode no move is
                                // made.
                                if (!element.GetTarget().MinMoveMode) return false;
                            }
                        }

                        break;
                    }
                    case Directions.Direction.Left:
                    {
                        var x = newLeft + element.GetTop();
                        var freeCount = 0;
                        var found = false;
                        for (; !found && x > element.GetTarget().TargetMonitorInfoEx.WorkArea.Left; x--)
                        {
                            var isFree = true;
                            var other = GetElementAt(element, x, newTop);
                            // A blocking element whose right edge is at or beyond x makes x jump
                            // to Anchor - GetTop() - 1.
                            if (other != null && x <= other.Anchor + other.GetTop())
                            {
                                isFree = false;
                                var v = other.Anchor - element.GetTop() - 1;
                                if (v < x) x = v;
                                else --x;
                            }
                            else
                            {
                                for (var y = element.GetLeft(); y <= element.GetLeft() + element.GetRight(); y++)
                                {
                                    var result = targetMonitor.GetFreeRun(x + element.GetTop() - element.GetTarget().TargetMonitorInfoEx.WorkArea.Left, y - element.GetTarget().TargetMonitorInfoEx.WorkArea.Top);
                                    if (result != null && result.Length() - result.Offset() >= element.GetTop()) continue;
                                    isFree = false;
                                    break;
                                }
                            }

                            if (isFree)
                            {
                                ++freeCount;
                                if (freeCount >= element.GetTop()) found = true;
                            }
                            else
                            {
                                freeCount = 0;
                            }
                        }

                        if (found)
                        {
                            // Only a spot that ends up left of newLeft is recorded. With
                            // newLeft=100, GetTop()=50 and everything free, x ends at 100 and v=150,
                            // so nothing moves.
                            var v = x + element.GetTop();
                            if (v < newLeft)
                            {
                                if (x != newLeft)
                                {
                                    if (element.GetTarget().MinMoveMode && element.GetTarget().PreferredLocation != Locations.PreferredSide.Left)
                                    {
                                        var move = new CandidateMove { Offset = newLeft - v };
                                        move.SetDirection(direction);
                                        move.SetTargetX(v);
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
                                    if (!element.GetTarget().MinMoveMode) return false;
                                }
                            }
                        }

                        break;
                    }
                    case Directions.Direction.Bottom:
                    {
                        var freeCount = 0;
                        var y = newTop;
                        int? minFreeWidth = null;
                        // Scans rows downward from newTop, probing only column newLeft, until
                        // GetRight() consecutive free rows are found.
                        while (freeCount < element.GetRight() && y < element.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom)
                        {
                            var other = GetElementAt(element, newLeft, y);
                            if (other != null)
                            {
                                // Jumps just below the blocking element's bottom edge. The run
                                // count restarts.
                                if (other.GetLeft() + other.GetRight() + 1 > y)
                                    y = other.GetLeft() + other.GetRight() + 1;
                                else
                                    ++y;
                                freeCount = 0;
                                minFreeWidth = null;
                            }
                            else
                            {
                                var result = targetMonitor.GetFreeRun(newLeft - element.GetTarget().TargetMonitorInfoEx.WorkArea.Left, y - element.GetTarget().TargetMonitorInfoEx.WorkArea.Top);
                                if (result != null && (minFreeWidth == null || result.Length() < minFreeWidth))
                                    minFreeWidth = result.Length();

                                if (result == null || result.Length() - result.Offset() < element.GetTop())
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

                        // y is one past the run, so y - GetRight() is the run's first row. With
                        // newTop=200, GetRight()=30 and all rows free, y ends at 230 and the element
                        // stays.
                        if (freeCount >= element.GetRight())
                        {
                            if (y - element.GetRight() != newTop)
                            {
                                // The target is one row above the run start.
                                var top = y - element.GetRight() - 1;
                                if (top != newTop)
                                {
                                    if (element.GetTarget().MinMoveMode)
                                    {
                                        var move = new CandidateMove { Offset = top - newTop };
                                        move.SetDirection(direction);
                                        move.SetTargetY(top);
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
                                if (!element.GetTarget().MinMoveMode) return false;
                            }
                        }

                        break;
                    }
                    // Mirrors Bottom, scanning upward from newTop + GetRight().
                    case Directions.Direction.Top:
                    {
                        var freeCount = 0;
                        var y = newTop + element.GetRight();
                        int? minFreeWidth = null;
                        while (freeCount < element.GetRight() && y > element.GetTarget().TargetMonitorInfoEx.WorkArea.Top)
                        {
                            var other = GetElementAt(element, newLeft, y);
                            if (other != null)
                            {
                                if (other.GetLeft() - element.GetRight() - 1 > y)
                                {
                                    y = other.GetLeft() - element.GetRight() - 1;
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
                                var result = targetMonitor.GetFreeRun(newLeft - element.GetTarget().TargetMonitorInfoEx.WorkArea.Left, y - element.GetTarget().TargetMonitorInfoEx.WorkArea.Top);
                                if (result != null && (minFreeWidth == null || result.Length() < minFreeWidth))
                                    minFreeWidth = result.Length();

                                if (result == null || result.Length() - result.Offset() < element.GetTop())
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
                        // newTop=200, GetRight()=30 and all rows free, y ends at 200 and nothing is
                        // recorded.
                        if (freeCount >= element.GetRight() && y != newTop)
                        {
                            if (y + element.GetRight() != newTop)
                            {
                                if (element.GetTarget().MinMoveMode)
                                {
                                    var move = new CandidateMove { Offset = newTop - y };
                                    move.SetDirection(direction);
                                    move.SetTargetY(y);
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
                                if (!element.GetTarget().MinMoveMode) return false;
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
            CandidateMove horizontalMove = null;
            CandidateMove verticalMove = null;
            // Every Offset is the distance to the candidate. Strict < keeps the earliest direction
            // in priority order on ties.
            foreach (var move in moves)
            {
                switch (move.GetDirection())
                {
                    case Directions.Direction.Right:
                    case Directions.Direction.Left:
                    {
                        if (horizontalMove == null || move.Offset < horizontalMove.Offset)
                            horizontalMove = move;
                        break;
                    }
                    case Directions.Direction.Bottom:
                    case Directions.Direction.Top:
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
                if (horizontalMove.GetTargetX() != null)
                    newLeft = horizontalMove.GetTargetX().Value;
                if (horizontalMove.GetTargetY() != null)
                    newTop = horizontalMove.GetTargetY().Value;
            }
            else
            {
                if (verticalMove.GetTargetX() != null)
                    newLeft = verticalMove.GetTargetX().Value;
                if (verticalMove.GetTargetY() != null)
                    newTop = verticalMove.GetTargetY().Value;
            }

            return true;
        }
        #endregion

        #region Utils
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        internal static bool IsInRange(int value, int min, int max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// The edges are inclusive on all four sides.
        /// </summary>
        internal static bool IsPointInRect(int x, int y, int left, int top, int right, int bottom)
        {
            bool inX  = IsInRange(x, left, right);
            bool inY  = IsInRange(y, top, bottom);
            return (inX & inY);
        }
        #endregion
    }
}
