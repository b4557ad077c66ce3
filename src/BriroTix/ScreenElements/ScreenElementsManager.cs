using ScreenPositioning;
using h0n;
using Interop.UIAutomationClient;
using lZz;
using Mono;
using Oonu;
using ponK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using uonC;
using Va;
using BriroTix.Automation;
using xoC3;
using yQV;

namespace BriroTix.ScreenElements
{
    /// <summary>
    /// Keeps floating screen elements clear of visible automation elements of open windows. While
    /// the list is non-empty, a background thread recomputes positions once per second. Other
    /// threads queue list changes in pendingActions, and the thread applies them at the start of
    /// each pass.
    /// </summary>
    public class ScreenElementsManager : azB.tzf, IDisposable
    {
        private readonly poCo log = new poCo("PUN8K");
        // A list of screen elements. Each item of this list holds information of a screen element as x, y, width, height, with bounding rectangle.
        private readonly List<yon3> screenElements = new List<yon3>();
        private readonly List<Action> pendingActions = new List<Action>();
        private readonly List<Qz7> staticElements = new List<Qz7>();

        private CUIAutomation automation;

        private IUIAutomationTreeWalker treeWalker;
        //Thread to update the screen elements list, that stores the latest bounding rectangle location.
        private Thread updateThread;

        public ScreenElementsManager()
        {
        }

        /// <summary>
        /// Returns false for an empty list even if the thread object is still alive, since the loop
        /// ends on its own once the list is empty.
        /// </summary>
        internal bool oovd()
        {
            // When we have 0 screen elements, it means the list is "halted".
            if (screenElements.Count > 0)
            {
                return updateThread?.IsAlive ?? false;
            }

            return false;
        }

        /// <summary>
        /// Creates the automation client only once. The tree walker uses a true condition, so it
        /// visits every element rather than a filtered view.
        /// </summary>
        private void InitializeAutomation()
        {
            if (automation != null)return;
            automation = new CUIAutomationClass();
            treeWalker = automation.CreateTreeWalker(automation.CreateTrueCondition());
        }

        public void EovQ()
        {
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Only the thread is stopped; both lists keep their contents.
        /// </summary>
        public void Dispose()
        {
            //Stop the thread
            if (oovd()) EovT();
        }
        #endregion

        // Gets an element in the screen elements list.
        // This method calls methods that do not lock the list; this method must do the locking.
        public yon3 Wovm(yony settings, JonH context, IntPtr hwnd, int width, int height)
        {
            yon3 element;
            Action @do;

            // Elements are matched by settings reference, so one settings object never gets a
            // second element; the existing one is returned unchanged. A queued add is not found
            // yet, so a later queued add for the same settings replaces it.
            element = FindScreenElement(settings);
            if (element != null) return element;
            element = new yon3(settings, context, hwnd, width, height, false);

            @do = () =>
            {
                screenElements.Remove(FindScreenElement(settings));
                screenElements.Add(element);
                element.aon5();
            };

            // With an empty list no update thread runs, so the add happens here and the thread is
            // started. Otherwise the add is queued, and the element is not in the list yet when
            // this returns.
            if (screenElements.Count == 0)
            {
                @do();
                Movw();
                return element;
            }

            lock (pendingActions)
            {
                pendingActions.Add(@do);
            }

            return element;
        }

        // Adds a node to the screen elements list.
        // This method calls methods that do not lock the list; this method must do the locking.
        public void Wovm(yon3 element)
        {
            Action @do;

            // Same reference check on the element's settings, so a second element built from the
            // same settings is ignored, or replaces the first while both adds are queued.
            if (FindScreenElement(element.Conr()) != null) return;

            @do = () =>
            {
                screenElements.Remove(FindScreenElement(element.Conr()));
                screenElements.Add(element);
                element.aon5();
            };

            if (screenElements.Count == 0)
            {
                @do();
                Movw();
                return;
            }

            lock (pendingActions) pendingActions.Add(@do);
        }

        // Starts the thread that updates the screen elements list.
        public void Movw()
        {
            // The automation client must exist before the loop calls GetElementsFromWindows.
            InitializeAutomation();

            // A live thread is aborted before a new one starts, so only one loop runs over the
            // list.
            if (updateThread != null && updateThread.IsAlive)
            {
                updateThread.Abort();
                updateThread = null;
            }

            updateThread = new Thread(UpdatePositionsLoop);
            updateThread.Start();
        }

        public void Oov2()
        {
        }

        public void aove()
        {
            // Under the shared windows lock, refreshes YZ1.Windows and calls piO and F0w only for
            // windows whose jiR() differs from their list position.
            lock (g6.joU())
            {
                YZ1.JhG();

                for (int index = 0; index < YZ1.Windows.Count; index++)
                {
                    guz window = YZ1.Windows[index];
                    if (window.jiR() == index) continue;
                    window.piO(index);
                    window.F0w();
                }
            }
        }

        public void Govq()
        {
            updateThread?.Suspend();
        }

        public void zovg()
        {
            updateThread?.Resume();
        }

        public void EovT()
        {
            // If the thread is working, stop it.
            if (updateThread != null && updateThread.IsAlive)
            {
                // Abort failures are logged, not thrown, and the field is cleared either way, so a
                // later Movw starts a fresh thread.
                try
                {
                    updateThread?.Abort();
                }
                catch (Exception ex)
                {
                    log.foC6(ex);
                }
            }
            ClearUpdateThread();
        }

        private void ClearUpdateThread()
        {
            updateThread = null;
        }

        public void aovx(yony settings)
        {
            var element = FindScreenElement(settings);
            if (element == null) return;

            // Removal is always queued and takes effect at the next pass of the update loop;
            // removing the last element makes the loop condition fail and the thread end.
            lock (pendingActions)
            {
                pendingActions.Add(() => { screenElements.Remove(element); });
            }
        }

        private Qz7 FindStaticElement(IntPtr hwnd)
        {
            return staticElements.FirstOrDefault(staticScreenElementsHwnd => hwnd == staticScreenElementsHwnd.izh());
        }

        public void novj(IntPtr hwnd)
        {
            // Static elements are unique per window handle; a repeated handle does nothing.
            if (FindStaticElement(hwnd) != null)
                return;
            staticElements.Add(new Qz7(hwnd));
        }

        public void BovR(IntPtr hwnd)
        {
            var element = FindStaticElement(hwnd);
            // An unknown handle is ignored.
            if (element == null)
                return;
            staticElements.Remove(element);
        }
        public void qovO(guz window)
        {
        }

        private yon3 FindScreenElement(yony settings)
        {
            // Matches by reference to the settings object, not by equal contents.
            return screenElements.FirstOrDefault(wpfScreenElement => ReferenceEquals(wpfScreenElement.Conr(), settings));
        }

        // If screen elements list is empty, it means we have halted the thread.
        private void UpdatePositionsLoop()
        {
            while (screenElements.Count > 0)
            {
                // The sleep comes first, so a new thread waits one second before its first pass,
                // and queued actions wait up to a second.
                Thread.Sleep(1000);
                try
                {
                    //First, execute commands from other threads
                    if (pendingActions.Count > 0)
                        lock (pendingActions)
                        {
                            // Queued actions run here on the update thread, so screenElements
                            // never changes while it is enumerated further down.
                            foreach (var @do in pendingActions) @do();
                            pendingActions.Clear();
                        }

                    lock (this)
                    {
                        //Get all screen objects' locations from dom
                        var elements = new List<eonn>(GetElementsFromWindows(out _));

                        // Screen elements are obstacles to each other; TryFindFreeLocation skips
                        // the element itself and lower-priority ones.
                        elements.AddRange(screenElements);

                        foreach (var staticElement in staticElements)
                        {
                            // Static elements are refreshed before use so their bounds are current
                            // for this pass.
                            staticElement.zovV();
                            elements.Add(staticElement);
                        }

                        //Note: Using a shallow copy of the screen elements list.
                        var screenElementsCopy = new List<yon3>(screenElements);

                        foreach (var wpfScreenElement in screenElements)
                        {
                            // Only elements where Wona() is true and a free spot was found are
                            // moved.
                            if (wpfScreenElement.Wona() &&
                                TryFindFreeLocation(wpfScreenElement, screenElementsCopy, elements, out var x, out var y))
                            {
                                // Clamps x into joSA of the target monitor; the left edge wins
                                // when the element is wider than the area. Example: Left 0, Right
                                // 1920, width 200, x 1800 becomes 1720.
                                if (x < wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Left)
                                    x = wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Left;
                                else if (x + wpfScreenElement.dovK() >
                                         wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Right)
                                    x = wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Right -
                                        wpfScreenElement.dovK();

                                // Same clamp vertically. Example: Top 0, Bottom 1080, height 50, y
                                // -10 becomes 0.
                                if (y < wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Top)
                                    y = wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Top;
                                else if (y + wpfScreenElement.Lovu() >
                                         wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Bottom)
                                    y = wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Bottom -
                                           wpfScreenElement.Lovu();

                                wpfScreenElement.jovB(x);
                                wpfScreenElement.uovH(y);

                                // The position is always stored through jovB and uovH; SonS and
                                // HonN receive it only when conL() is false.
                                if (!wpfScreenElement.conL())
                                {
                                    wpfScreenElement.SonS(x);
                                    wpfScreenElement.HonN(y);
                                }
                                wpfScreenElement.aon5();
                                wpfScreenElement.zovV();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed pass is logged and the loop goes on with the next one, so one bad
                    // window does not end the thread.
                    log.woCU("Exception occurred in UpdateDomElementPositionsThread. Exception message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first and returns visible elements of the listed control types.
        /// Offscreen elements are skipped with their whole subtree. A null element or a failing
        /// first-child call gives an empty list; a failing sibling call keeps what was found.
        /// </summary>
        private IEnumerable<IUIAutomationElement> GetVisibleChildElements(IUIAutomationElement element)
        {
            var result = new List<IUIAutomationElement>();
            if (element == null) return result;
            try
            {
                element = treeWalker.GetFirstChildElement(element);
            }
            catch (COMException ex)
            {
                log.ToCl("Failed to get the first child element from domTreeWalker, from the current element. " +
                                       "Exception: " + ex.Message, false);
                return result;
            }

            while (element != null)
            {
                // CurrentIsOffscreen is a COM BOOL, so 0 means on screen.
                if (element.CurrentIsOffscreen == 0)
                {
                    bool include = false;
                    //Listed controls are taken as an element in the UI, other elements are searched for children
                    switch (element.CurrentControlType)
                    {
                        // A group with a name is taken as an element, a group with no name has its children searched.
                        case 50026 when element.CurrentName != string.Empty:
                            include = true;
                            break;
                        case 50000:
                        case 50002:
                        case 50003:
                        case 50004:
                        case 50005:
                        case 50006:
                        case 50007:
                        case 50019:
                        case 50020:
                        case 50023:
                        case 50024:
                        case 50031:
                        case 50037:
                            include = true;
                            break;
                    }
                    // Included elements are not descended into, so their children never appear
                    // separately.
                    if (include)
                        result.Add(element);
                    else result.AddRange(GetVisibleChildElements(element));
                }
                try
                {
                    element = treeWalker.GetNextSiblingElement(element);
                }
                catch (COMException ex)
                {
                    log.woCU("Failed to get the next element from domTreeWalker, Exception: " + ex.Message + ". Breaking the loop");
                    break;
                }
            }

            return result;
        }
        /// <summary>
        /// Starts from the element's x and y and tries eight directions in the order given by
        /// PreferredLocation. Each direction steps the candidate past every overlapping obstacle
        /// until nothing overlaps or it leaves the monitor area. With no obstacles it returns false
        /// and the caller leaves the element in place.
        /// </summary>
        private static bool TryFindFreeLocation(yon3 wpfScreenElement, IEnumerable<yon3> wpfScreenElements, IReadOnlyCollection<eonn> elements, out int x, out int y)
        {
            var found = false;
            x = wpfScreenElement.novf();
            y = wpfScreenElement.Nov8();
            if (elements.Count == 0) return false;
            int UPPER_LEFT;
            int LOWER_LEFT;
            int UPPER_RIGHT;
            int LOWER_RIGHT;
            int BOTTOM;
            int BOTTOM_LEFT;
            int TOP;
            int TOP_RIGHT;
            // The values 1 to 8 set the order in which the loop index tries the directions; each
            // case assigns all eight exactly once.
            switch (wpfScreenElement.Conr().PreferredLocation)
            {
                case kQ0.Left:
                    UPPER_LEFT = 1;
                    BOTTOM_LEFT = 2;
                    BOTTOM = 3;
                    UPPER_RIGHT = 4;
                    TOP_RIGHT = 5;
                    TOP = 6;
                    LOWER_LEFT = 7;
                    LOWER_RIGHT = 8;
                    break;
                case kQ0.Right:
                    UPPER_RIGHT = 1;
                    TOP_RIGHT = 2;
                    TOP = 3;
                    UPPER_LEFT = 4;
                    BOTTOM_LEFT = 5;
                    BOTTOM = 6;
                    LOWER_LEFT = 7;
                    LOWER_RIGHT = 8;
                    break;
                default:
                    UPPER_RIGHT = 1;
                    UPPER_LEFT = 2;
                    LOWER_LEFT = 3;
                    LOWER_RIGHT = 4;
                    TOP_RIGHT = 5;
                    TOP = 6;
                    BOTTOM_LEFT = 7;
                    BOTTOM = 8;
                    break;
            }

            wpfScreenElement.zovV();

            foreach (var wpfScreenElementCurrent in wpfScreenElements)
            {
                // -1 means no direction has worked yet. For Default, a later direction replaces
                // the chosen spot only with a strictly smaller distance, and a distance of 0 ends
                // the search at once.
                var shortestDistance = -1;
                for (var outerLoopIndex = 1; outerLoopIndex <= 8; outerLoopIndex++)
                {
                    var isOutsideTarget = false;
                    var distance = 0;
                    var firstiteration = true;
                    var exitInnerLoop1 = false;
                    var candidateX = x;
                    var candidateY = y;
                    // Repeats passes over all obstacles until a pass finds no overlap, which is
                    // success, or the candidate leaves the monitor area, which abandons this
                    // direction.
                    do
                    {
                        var outerloop = false;
                        //When traversing to find a possible free spot for the location of the screen element, the traversing will happen one by one - making sure there are no overlappings
                        foreach (var other in elements.Where(other => !ReferenceEquals(other, wpfScreenElement)))
                        {
                            switch (other)
                            {
                                //Skip the static element of this screen element's own window.
                                case Qz7 staticElement when wpfScreenElement.fonP() == staticElement.izh():
                                    continue;
                                //If the other element is a screen element with a lower priority, skip it.
                                case yon3 screenElement when wpfScreenElement.Conr().Priority >
                                                             screenElement.Conr().Priority:
                                    continue;
                            }

                            // Check if this element overlaps with the screen element's current x and y
                            if (candidateX > other.novf() + other.dovK() ||
                                candidateX + wpfScreenElement.dovK() < other.novf() ||
                                candidateY > other.Nov8() + other.Lovu() ||
                                candidateY + wpfScreenElement.Lovu() < other.Nov8()) continue;
                            // Edges that merely touch count as overlapping, hence the one-pixel
                            // gap in every new candidate. Example: other at x 100 with width 50
                            // and element width 30 gives 151 moving right and 69 moving left.
                            int offsetY;
                            int candidateDistance;
                            // Distances are computed only for Default, as straight or Euclidean
                            // distance from the start, truncated to int; other preferences keep 0.
                            if (outerLoopIndex == UPPER_LEFT)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() - wpfScreenElement.dovK() - 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                    candidateDistance = x - candidateX;
                            }
                            else if (outerLoopIndex == BOTTOM_LEFT)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() - wpfScreenElement.dovK() - 1;
                                candidateY = other.Nov8() - wpfScreenElement.Lovu() - 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                {
                                    offsetY = x - candidateX;
                                    candidateDistance = y - candidateY;
                                    // Example: start (500, 400) and candidate (469, 349) give
                                    // offsets 31 and 51, sqrt(3562) ≈ 59.7, stored as 59.
                                    candidateDistance = (int)Math.Sqrt(offsetY * offsetY + candidateDistance * candidateDistance);
                                }
                            }
                            else if (outerLoopIndex == BOTTOM)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() - wpfScreenElement.dovK() - 1;
                                candidateY = other.Nov8() - wpfScreenElement.Lovu() - 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                {
                                    offsetY = x - candidateX;
                                    candidateDistance = y - candidateY;
                                    candidateDistance = (int)Math.Sqrt(offsetY * offsetY + candidateDistance * candidateDistance);
                                }
                            }
                            else if (outerLoopIndex == UPPER_RIGHT)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() + other.dovK() + 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                    candidateDistance = candidateX - x;
                            }
                            else if (outerLoopIndex == TOP)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() + other.dovK() + 1;
                                if (candidateX + wpfScreenElement.dovK() >=
                                    wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Right) isOutsideTarget = true;

                                candidateY = other.Nov8() - wpfScreenElement.Lovu() - 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                {
                                    offsetY = candidateX - x;
                                    candidateDistance = y - candidateY;
                                    candidateDistance = (int)Math.Sqrt(offsetY * offsetY + candidateDistance * candidateDistance);
                                }
                            }
                            else if (outerLoopIndex == TOP_RIGHT)
                            {
                                candidateDistance = 0;
                                candidateX = other.novf() + other.dovK() + 1;
                                candidateY = other.Nov8() + other.Lovu() + 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                {
                                    offsetY = candidateX - x;
                                    candidateDistance = candidateY - y;
                                    candidateDistance = (int)Math.Sqrt(offsetY * offsetY + candidateDistance * candidateDistance);
                                }
                            }
                            else if (outerLoopIndex == LOWER_RIGHT)
                            {
                                candidateDistance = 0;
                                candidateY = other.Nov8() - wpfScreenElement.Lovu() - 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                    candidateDistance = y - candidateY;
                            }
                            else if (outerLoopIndex == LOWER_LEFT)
                            {
                                candidateDistance = 0;
                                candidateY = other.Nov8() + other.Lovu() + 1;
                                if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                                    candidateDistance = candidateY - y;
                            }
                            else
                            {
                                candidateDistance = 0;
                            }

                            // Touching the left, top or right edge of joSA counts as outside,
                            // while the bottom edge may be reached exactly.
                            if (candidateX + wpfScreenElement.dovK() >=
                                wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Right) isOutsideTarget = true;
                            if (candidateX <= wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Left)
                                isOutsideTarget = true;
                            if (candidateY + wpfScreenElement.Lovu() >
                                wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Bottom) isOutsideTarget = true;
                            if (candidateY <= wpfScreenElement.Conr().TargetMonitorInfoEx.joSA.Top)
                                isOutsideTarget = true;
                            // Any overlap means another pass is needed, since the move may create
                            // an overlap with an obstacle already checked.
                            outerloop = true;
                            /* We should determine the final valid x and y only if the currently
                             iterated element(iterator state before the iteration of this element) prefers to stay as close as possible to its dom element */
                            if ((wpfScreenElement.Conr().PreferredLocation == kQ0.Default &&
                                !isOutsideTarget && firstiteration) || candidateDistance <= distance)
                            {
                                // The first in-area candidate sets distance for Default; after
                                // that only values no larger than the current one replace it.
                                distance = candidateDistance;
                                firstiteration = false;
                            }
                        }

                        exitInnerLoop1 = !outerloop && !isOutsideTarget;
                    } while (!exitInnerLoop1 && !isOutsideTarget);

                    // The direction left the monitor area, so the next direction is tried.
                    if (!exitInnerLoop1)
                    {
                        continue;
                    }

                    // found stays true for the rest of this pass, so the method returns after the
                    // eight directions even if later ones fail.
                    found = true;
                    if (shortestDistance != -1 && distance >= shortestDistance)
                    {
                        continue;
                    }

                    if (wpfScreenElement.Conr().PreferredLocation == kQ0.Default)
                        shortestDistance = distance;
                    x = candidateX;
                    y = candidateY;
                    /* if the currently iterated screen element would stay as close as possible to its dom element and the calculated distance was 0, (no distance from its dom element)
                     no matter how many elements there are next in the list, the final possibly chosen x and y will be the ones calculated in this iteration */
                    if (shortestDistance == 0) return true;
                }

                if (found) return true;
                // If nothing was found, the next pass starts from the position of the element just
                // tried, unless it was this element itself.
                if (wpfScreenElement == wpfScreenElementCurrent) continue;
                {
                    x = wpfScreenElementCurrent.novf();
                    y = wpfScreenElementCurrent.Nov8();
                }
            }

            return false;
        }
        /// <summary>
        /// Collects visible automation elements of windows in YZ1.Windows order. An element is
        /// dropped when an earlier window that is not jig() has tiC() ≤ left and niD() ≤ top, and
        /// XiG() and Gir() are at least its width and height.
        /// </summary>
        private IEnumerable<AutomationScreenElement> GetElementsFromWindows(out bool taskBarIsNotForeground)
        {
            taskBarIsNotForeground = false;
            List<AutomationScreenElement> list;
            // The list is refreshed under the lock but read with short locks per access, so
            // another thread may change it during the scan; the checks below catch that.
            lock (g6.joU())
            {
                YZ1.HhP();
            }

            list = new List<AutomationScreenElement>();
            for (var iteratorIndex = 0; iteratorIndex < YZ1.Windows.Count; iteratorIndex++)
            {
                guz window;
                lock (g6.joU())
                {
                    //Just in case the windows list will be changed / re-sized while the loop is running
                    if (iteratorIndex > YZ1.Windows.Count - 1)
                    {
                        log.woCU("Windows list resized changed while iterating from another thread");
                        // On any mid-scan change, taskBarIsNotForeground is set and the partial
                        // list gathered so far is returned.
                        taskBarIsNotForeground = true;
                        return list;
                    }
                    window = YZ1.Windows[iteratorIndex];
                }

                if (!window.eib() || window.jig() || window.ciB()) continue;
                IUIAutomationElement rootElement;
                try { rootElement = automation.ElementFromHandle(window.vVi()); }
                catch (COMException ex)
                {
                    log.ToCl("Failed to get the element from domTreeWalker, from the current root window. Exception: " + ex.Message + ". Skipping window " + window.S0X(), false);
                    continue;
                }
                // Child elements are read without the lock, so the list may change meanwhile.
                var childElements = GetVisibleChildElements(rootElement);
                foreach (var element in childElements)
                {
                    int left, width, top, height;
                    try
                    {
                        if (element.CurrentControlType == 50026 && element.CurrentName == string.Empty)
                            continue;
                        left = element.CurrentBoundingRectangle.left;
                        width = element.CurrentBoundingRectangle.right - left;
                        top = element.CurrentBoundingRectangle.top;
                        height = element.CurrentBoundingRectangle.bottom - top;
                    }
                    catch (Exception ex)
                    {
                        log.woCU("Error - failed to get size of element/current element name property. Exception: " + ex.Message);
                        continue;
                    }

                    // Elements with zero width or height are dropped.
                    if (width == 0 || height == 0) continue;
                    //Set when the element lies within the bounds of a window earlier in the windows list
                    var skipElement = false;
                    lock (g6.joU())
                    {
                        //Just in case the windows list will be changed / re-sized while the loop is running
                        if (iteratorIndex > YZ1.Windows.Count - 1 || window.vVi() != YZ1.Windows[iteratorIndex].vVi())
                        {
                            log.woCU("Windows list changed/resizing while iterating from another thread");
                            taskBarIsNotForeground = true;
                            return list;
                        }
                        // Scans earlier windows from the nearest one back to the first.
                        for (var outerLoopIndex = iteratorIndex - 1; outerLoopIndex >= 0; outerLoopIndex--)
                        {
                            if (YZ1.Windows[outerLoopIndex].jig() || left < YZ1.Windows[outerLoopIndex].tiC() ||
                                left + width >  YZ1.Windows[outerLoopIndex].tiC() + YZ1.Windows[outerLoopIndex].XiG() ||
                                top <  YZ1.Windows[outerLoopIndex].niD() ||
                                top + height >  YZ1.Windows[outerLoopIndex].niD() + YZ1.Windows[outerLoopIndex].Gir()) continue;
                            skipElement = true;
                            break;
                        }
                    }
                    if(skipElement) continue;
                    list.Add(new AutomationScreenElement(element, left, top, width, height));
                }
            }

            return list;
        }
    }
}
