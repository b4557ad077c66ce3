using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Interop.UIAutomationClient;

namespace W4T3
{
    /// <summary>
    /// Tracks pinned windows and, about once a second on a background thread, moves each one off
    /// the visible interface elements of other windows, off static windows and off lower-priority
    /// tracked windows, staying on its target monitor.
    /// </summary>
    public class g4TA : u4ZW.q4ZN, IDisposable
    {
        /// <summary>
        /// These values match the UI Automation control type ids returned by CurrentControlType.
        /// GetChildElements stops descending at elements of these types.
        /// </summary>
        private const int ButtonControlTypeId = 50000;
        private const int CheckBoxControlTypeId = 50002;
        private const int ComboBoxControlTypeId = 50003;
        private const int EditControlTypeId = 50004;
        private const int HyperlinkControlTypeId = 50005;
        private const int ImageControlTypeId = 50006;
        private const int ListItemControlTypeId = 50007;
        private const int TabItemControlTypeId = 50019;
        private const int TextControlTypeId = 50020;
        private const int TreeControlTypeId = 50023;
        private const int TreeItemControlTypeId = 50024;
        private const int GroupControlTypeId = 50026;
        private const int SplitButtonControlTypeId = 50031;
        private const int TitleBarControlTypeId = 50037;

        private CUIAutomation automation;
        private IUIAutomationTreeWalker treeWalker;
        private Thread autoMoveThread;

        /// <summary>
        /// True only while the loop thread runs and something is tracked. The loop exits on its own
        /// once elements is empty.
        /// </summary>
        public bool A41s() => (elements.Count > 0) && (autoMoveThread?.IsAlive ?? false);


        public bool n411() => autoMoveThread?.IsAlive ?? false;


        private void EnsureAutomation()
        {
            if (automation != null)
            {
                return;
            }


            // Created once, on the first s41U, and reused by every later start of the loop.
            automation = new CUIAutomation();

            // A true condition gives the raw view, so the walker visits every element, not only
            // content elements.
            treeWalker = automation.CreateTreeWalker(automation.CreateTrueCondition());
        }


        public void d419()
        {
        }


        public void Dispose()
        {
            if (A41s())
            {
                e41m();
            }
        }


        /// <summary>
        ///     Registers a new element for the given owner, or returns the one that is already registered for it.
        /// </summary>
        /// <returns></returns>
        public j4Zm.L4ZF l41M(L4O7.B4Op owner, e4O5.h4OS options, IntPtr windowHandle, int width, int height)
        {
            // An owner is registered at most once; a repeat call returns the existing element
            // unchanged.
            var returnControl = FindElement(owner);
            if (returnControl != null)
            {
                return returnControl;
            }


            returnControl = new j4Zm.L4ZF(owner, options, windowHandle, width, height, false);


            void AddElement()
            {
                // Another queued add for the same owner may already have run in this cycle. It is
                // replaced, so the element returned last is the one that is tracked.
                elements.Remove(FindElement(owner));
                elements.Add(returnControl);
                returnControl.w4Zf();
            }


            // With no tracked elements the loop thread has exited or is about to, so a queued
            // action would never run. The element is added directly and the loop restarted.
            // The check runs under the same lock as the loop's queued actions.
            lock (pendingActions)
            {
                if (elements.Count == 0)
                {
                    AddElement();
                    s41U();
                    return returnControl;
                }


                //Adding to our elements list might not be thread-safe, since the update thread's foreach may 
                //be iterating over all these windows at the same time that iteration occurs.  
                //We'll do the list.Add within the update thread
                pendingActions.Add(AddElement);
            }


            return returnControl;
        }


        public void l41M(j4Zm.L4ZF element)
        {
            void AddElement()
            {
                elements.Remove(FindElement(element.Y4OK()));
                elements.Add(element);
                element.w4Zf();
            }


            // Elements are matched by owner, so a second element for an already tracked owner is
            // ignored, or replaces the first while both adds are queued.
            if (FindElement(element.Y4OK()) != null)
            {
                return;
            }


            if (elements.Count == 0)
            {
                AddElement();

                s41U();
                return;
            }


            //Adding to our elements list might not be thread-safe, since the update thread's foreach may 
            //be iterating over all these windows at the same time that iteration occurs.  
            //We'll do the list.Add within the update thread
            lock (pendingActions)
            {
                pendingActions.Add(AddElement);
            }
        }


        public void s41U()
        {
            EnsureAutomation();


            // A running loop is aborted first, so at most one loop thread exists.
            if ((autoMoveThread != null) && autoMoveThread.IsAlive)
            {
                autoMoveThread.Abort();
                autoMoveThread = null;
            }


            autoMoveThread = new Thread(UpdatePositionsLoop) {Name = "Main auto-move thread (UIAutImpl)"};
            autoMoveThread.Start();
        }


        public void I41L()
        {
        }


        public void A41J()
        {
        }


        public void z41H()
        {
            autoMoveThread?.Suspend();
        }


        public void M41F()
        {
            autoMoveThread?.Resume();
        }


        public void e41m()
        {
            if ((autoMoveThread != null) && autoMoveThread.IsAlive)
            {
                try
                {
                    autoMoveThread?.Abort();
                }
                catch (Exception ex)
                {
                    log.L432(ex);
                }
            }


            // The reference is cleared even when Abort threw, so n411 reports false afterwards.
            ClearThread();
        }


        private void ClearThread()
        {
            autoMoveThread = null;
        }


        /// <summary>
        ///     We'll remove the element of the given owner in the next update cycle *if* it exists in the elements list.
        ///     this fn *never* removes the control itself whether it's destroyed etc
        /// </summary>
        public void z41f(L4O7.B4Op owner)
        {
            var element = FindElement(owner);
            if (element == null)
            {
                return;
            }


            // The removal runs at the start of the next cycle, up to about a second later. Queuing
            // it twice is harmless, since List.Remove on an absent item just returns false.
            lock (pendingActions)
            {
                pendingActions.Add(() => { elements.Remove(element); });
            }
        }


        private Q4Zt.M4Zb FindStaticElement(IntPtr windowHandle)
        {
            return staticElements.FirstOrDefault(staticScreenElementsHwnd => windowHandle == staticScreenElementsHwnd.t4ZE());
        }


        public void W41I(IntPtr windowHandle)
        {
            lock (staticElements)
            {
                // Static windows are kept once per handle.
                if (FindStaticElement(windowHandle) != null)
                {
                    return;
                }


                staticElements.Add(new Q4Zt.M4Zb(windowHandle));
            }
        }


        public void q41i(IntPtr windowHandle)
        {
            lock (staticElements)
            {
                var staticElement = FindStaticElement(windowHandle);


                if (staticElement == null)
                {
                    return;
                }


                staticElements.Remove(staticElement);
            }
        }


        public void j41y(tuC.Bu8 window)
        {
        }


        private j4Zm.L4ZF FindElement(L4O7.B4Op owner) => elements.FirstOrDefault(wpfScreenElement => wpfScreenElement.Y4OK() == owner);


        /// <summary>
        /// Runs until no tracked element remains. Each cycle applies queued adds and removes,
        /// builds the obstacle list and moves each element.
        /// </summary>
        private void UpdatePositionsLoop()
        {
            while (elements.Count > 0)
            {
                // The sleep comes before the work, so a new element is first placed about a second
                // after the loop starts.
                Thread.Sleep(1000);


                // Any exception in a cycle is logged and the next cycle still runs, so one failing
                // window does not stop the loop.
                try
                {
                    if (pendingActions.Count > 0)
                    {
                        lock (pendingActions)
                        {
                            // Queued actions run here, outside any enumeration of elements, so
                            // adds and removes cannot disturb a foreach over that list.
                            foreach (var pendingAction in pendingActions)
                            {
                                pendingAction.Invoke();
                            }


                            pendingActions.Clear();
                        }
                    }


                    lock (this)
                    {
                        // Obstacles are the uncovered interface elements of other windows, then
                        // every tracked element, then the static windows with freshly read bounds.
                        var obstacles = new List<E4ZH.m4ZJ>(GetVisibleElements(out var listChanged));


                        obstacles.AddRange(elements);


                        // Locked like W41I and q41i, which change the list from other threads.
                        lock (staticElements)
                        {
                            foreach (var staticElement in staticElements)
                            {
                                staticElement.v41V();


                                obstacles.Add(staticElement);
                            }
                        }


                        var elementsSnapshot = new List<j4Zm.L4ZF>(elements);


                        foreach (var element in elements)
                        {
                            // Only elements for which c4ZV() holds and a free spot was found are
                            // moved.
                            if (!(element.c4ZV() && TryFindFreePosition(element, elementsSnapshot, obstacles, out var newX, out var newY)))
                            {
                                continue;
                            }

                            // The result is clamped to the monitor rectangle. With Left 0, Right
                            // 1920 and width 300, newX 1700 becomes 1620. The left edge wins when
                            // the element is wider than the monitor.
                            if (newX < element.Y4OK().TargetMonitorInfoEx.U45O.Left)
                            {
                                newX = element.Y4OK().TargetMonitorInfoEx.U45O.Left;
                            }
                            else if (newX + element.K41B() > element.Y4OK().TargetMonitorInfoEx.U45O.Right)
                            {
                                newX = element.Y4OK().TargetMonitorInfoEx.U45O.Right - element.K41B();
                            }


                            // Same clamp vertically. The top edge wins when the element is taller
                            // than the monitor.
                            if (newY < element.Y4OK().TargetMonitorInfoEx.U45O.Top)
                            {
                                newY = element.Y4OK().TargetMonitorInfoEx.U45O.Top;
                            }
                            else if (newY + element.I41u() > element.Y4OK().TargetMonitorInfoEx.U45O.Bottom)
                            {
                                newY = element.Y4OK().TargetMonitorInfoEx.U45O.Bottom - element.I41u();
                            }


                            element.C418(newX);
                            element.V41v(newY);


                            if (!element.b4Zr())
                            {
                                element.S4Zd(newX);
                                element.m4Zv(newY);
                            }


                            element.w4Zf();
                            element.v41V();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.f43Y("Exception occurred in UpdateDomElementPositionsThread. Exception message: " + ex.Message);
                }
            }
        }


        /// <summary>
        ///     Returns the on-screen descendants of <paramref name="parent" />. Accepted control types are returned as they are,
        ///     for all other on-screen elements their own descendants are searched.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IUIAutomationElement> GetChildElements(IUIAutomationElement parent)
        {
            var result = new List<IUIAutomationElement>();


            // A null parent, e.g. from a failed lookup, yields no elements.
            if (parent == null)
            {
                return result;
            }


            var current = parent;


            try
            {
                current = treeWalker.GetFirstChildElement(current);
            }
            catch (COMException ex)
            {
                // A window whose first child cannot be read contributes no obstacles.
                log.r43X("Failed to get the first child element from domTreeWalker, from the current element. Exception: " +
                               ex.Message, false);
                return result;
            }


            while (current != null)
            {
                // CurrentIsOffscreen is an integer flag. Offscreen elements are skipped together
                // with their whole subtree.
                if (current.CurrentIsOffscreen == 0)
                {
                    var acceptedForAutoMove = false;


                    int controlType;
                    try
                    {
                        controlType = current.CurrentControlType;
                    }
                    catch (COMException ex)
                    {
                        log.f43Y("Failed to get the control type of the current element. Exception: " + ex.Message);
                        controlType = 0;
                    }


                    switch (controlType)
                    {
                        case GroupControlTypeId:
                        {
                            // Only named groups stop the descent; for unnamed groups the children
                            // are searched instead.
                            if (current.CurrentName != string.Empty)
                            {
                                acceptedForAutoMove = true;
                            }


                            break;
                        }


                        case ButtonControlTypeId:
                        case CheckBoxControlTypeId:
                        case ComboBoxControlTypeId:
                        case EditControlTypeId:
                        case HyperlinkControlTypeId:
                        case ImageControlTypeId:
                        case ListItemControlTypeId:
                        case TabItemControlTypeId:
                        case TextControlTypeId:
                        case TreeControlTypeId:
                        case TreeItemControlTypeId:
                        case SplitButtonControlTypeId:
                        case TitleBarControlTypeId:
                        {
                            acceptedForAutoMove = true;


                            break;
                        }
                    }


                    if (acceptedForAutoMove)
                    {
                        result.Add(current);
                    }
                    else
                    {
                        // Recursion depth follows the depth of the automation tree.
                        result.AddRange(GetChildElements(current));
                    }
                }


                try
                {
                    current = treeWalker.GetNextSiblingElement(current);
                }
                catch (COMException ex)
                {
                    // A failed sibling step keeps everything collected before it.
                    log.f43Y("Failed to get the next element from domTreeWalker, Exception: " +
                                   ex.Message + ". Breaking the loop");
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Searches up to eight directions in the order set by PreferredLocation, shifting the
        /// candidate past each overlapping obstacle until it overlaps nothing or leaves the
        /// monitor. Returns false and the current position when no direction works.
        /// </summary>
        private static bool TryFindFreePosition(j4Zm.L4ZF element, IEnumerable<j4Zm.L4ZF> trackedElements, IReadOnlyCollection<E4ZH.m4ZJ> obstacles, out int newX, out int newY)
        {
            var foundPosition = false;
            newX = element.A41d();
            newY = element.C41C();


            // With no obstacles nothing is moved.
            if (obstacles.Count == 0)
            {
                return false;
            }

            int leftOrder, leftAboveOrder, leftBelowOrder, rightOrder, rightAboveOrder, rightBelowOrder, aboveOrder;
            int belowOrder;


            // Maps each direction to its rank 1 to 8. Auto tries right, left, below and above
            // before the diagonals.
            switch (element.Y4OK().PreferredLocation)
            {
                case toh.Oow.Left:
                {
                    leftOrder = 1;
                    leftAboveOrder = 2;
                    leftBelowOrder = 3;
                    rightOrder = 4;
                    rightBelowOrder = 5;
                    rightAboveOrder = 6;
                    belowOrder = 7;
                    aboveOrder = 8;
                    break;
                }


                case toh.Oow.Right:
                {
                    rightOrder = 1;
                    rightBelowOrder = 2;
                    rightAboveOrder = 3;
                    leftOrder = 4;
                    leftAboveOrder = 5;
                    leftBelowOrder = 6;
                    belowOrder = 7;
                    aboveOrder = 8;
                    break;
                }


                default:
                    rightOrder = 1;
                    leftOrder = 2;
                    belowOrder = 3;
                    aboveOrder = 4;
                    rightBelowOrder = 5;
                    rightAboveOrder = 6;
                    leftAboveOrder = 7;
                    leftBelowOrder = 8;
                    break;
            }


            // Bounds are reread so the search starts from the element's real position.
            element.v41V();


            // The search starts at the element's own position. If nothing is free from there, the
            // next attempt starts at another tracked element's position.
            foreach (var tracked in trackedElements)
            {
                var bestDistance = -1;
                var bestX = newX;
                var bestY = newY;


                for (var choice = 1; choice <= 8; choice++)
                {
                    var outOfBounds = false;
                    var shortestDistance = 0;
                    var firstCandidate = true;
                    var positionFree = false;
                    var candidateX = newX;
                    var candidateY = newY;


                    // Each pass over the obstacles may move the candidate. Passes repeat until one
                    // finds no collision or the candidate leaves the monitor.
                    while (!positionFree && !outOfBounds)
                    {
                        var collided = false;


                        foreach (var obstacle in obstacles)
                        {
                            // An element is never an obstacle to itself.
                            if (ReferenceEquals(obstacle, element))
                            {
                                continue;
                            }


                            // A static entry for the element's own handle is ignored, and so is a
                            // tracked element of lower priority than this one.
                            if (obstacle is Q4Zt.M4Zb staticElement)
                            {
                                if (element.S4OX() == staticElement.t4ZE())
                                {
                                    continue;
                                }
                            }
                            else if (obstacle is j4Zm.L4ZF otherElement && (element.Y4OK().Priority > otherElement.Y4OK().Priority))
                            {
                                continue;
                            }


                            //Without a collision between the candidate position and this obstacle there is nothing to move away from
                            if ((candidateX > obstacle.A41d() + obstacle.K41B()) ||
                                (candidateX + element.K41B() < obstacle.A41d()) ||
                                (candidateY > obstacle.C41C() + obstacle.I41u()) ||
                                (candidateY + element.I41u() < obstacle.C41C()))
                            {
                                continue;
                            }


                            var distance = 0;


                            if (choice == leftOrder)
                            {
                                // The extra pixel is needed because the overlap test counts
                                // touching edges as a collision. With obstacle left 500 and width
                                // 300 this gives 199, so the right edge ends at 499.
                                candidateX = obstacle.A41d() - element.K41B() - 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    distance = newX - candidateX;
                                }
                            }

                            else if (choice == leftAboveOrder)
                            {
                                candidateX = obstacle.A41d() - element.K41B() - 1;
                                candidateY = obstacle.C41C() - element.I41u() - 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    var xDifference = newX - candidateX;
                                    var yDifference = newY - candidateY;


                                    // Diagonal distances are Euclidean and truncated to whole
                                    // pixels: offsets 3 and 4 give 5. Distances are only computed
                                    // for Auto and stay 0 otherwise.
                                    distance = (int) Math.Sqrt((xDifference * xDifference) + (yDifference * yDifference));
                                }
                            }

                            else if (choice == leftBelowOrder)
                            {
                                candidateX = obstacle.A41d() - element.K41B() - 1;
                                candidateY = obstacle.C41C() + obstacle.I41u() + 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    var xDifference = newX - candidateX;
                                    var yDifference = candidateY - newY;


                                    distance = (int) Math.Sqrt((xDifference * xDifference) + (yDifference * yDifference));
                                }
                            }

                            else if (choice == rightOrder)
                            {
                                // Obstacle left 500 and width 200 give 701, one pixel clear of its
                                // right edge at 700.
                                candidateX = obstacle.A41d() + obstacle.K41B() + 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    distance = candidateX - newX;
                                }
                            }

                            else if (choice == rightAboveOrder)
                            {
                                candidateX = obstacle.A41d() + obstacle.K41B() + 1;


                                if (candidateX + element.K41B() >=
                                    element.Y4OK().TargetMonitorInfoEx.U45O.Right)
                                {
                                    outOfBounds = true;
                                }


                                candidateY = obstacle.C41C() - element.I41u() - 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    var xDifference = candidateX - newX;
                                    var yDifference = newY - candidateY;


                                    distance = (int) Math.Sqrt((xDifference * xDifference) + (yDifference * yDifference));
                                }
                            }

                            else if (choice == rightBelowOrder)
                            {
                                candidateX = obstacle.A41d() + obstacle.K41B() + 1;
                                candidateY = obstacle.C41C() + obstacle.I41u() + 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    var xDifference = candidateX - newX;
                                    var yDifference = candidateY - newY;


                                    distance = (int) Math.Sqrt((xDifference * xDifference) + (yDifference * yDifference));
                                }
                            }

                            else if (choice == aboveOrder)
                            {
                                candidateY = obstacle.C41C() - element.I41u() - 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    distance = newY - candidateY;
                                }
                            }

                            else if (choice == belowOrder)
                            {
                                candidateY = obstacle.C41C() + obstacle.I41u() + 1;


                                if (element.Y4OK().PreferredLocation == toh.Oow.Auto)
                                {
                                    distance = candidateY - newY;
                                }
                            }


                            //	Make sure it's not off the monitor on which the window is located
                            if (candidateX + element.K41B() >=
                                element.Y4OK().TargetMonitorInfoEx.U45O.Right)
                            {
                                outOfBounds = true;
                            }


                            // The candidate must lie strictly inside the left, top and right
                            // edges, while the bottom edge may be touched.
                            if (candidateX <=
                                (element.Y4OK().TargetMonitorInfoEx.U45O.Left))
                            {
                                outOfBounds = true;
                            }


                            if (candidateY + element.I41u() >
                                (element.Y4OK().TargetMonitorInfoEx.U45O.Bottom))
                            {
                                outOfBounds = true;
                            }


                            if (candidateY <= element.Y4OK().TargetMonitorInfoEx.U45O.Top)
                            {
                                outOfBounds = true;
                            }


                            collided = true;


                            // For a preference other than Auto, distance and shortestDistance both
                            // stay 0.
                            if ((((element.Y4OK().PreferredLocation == toh.Oow.Auto) && !outOfBounds) &&
                                 firstCandidate) || (distance <= shortestDistance))
                            {
                                shortestDistance = distance;
                                firstCandidate = false;
                            }
                        }


                        // A position counts as free only when a whole pass had no collision. A
                        // candidate that starts clear of everything is free at once, which keeps
                        // the current position.
                        positionFree = !collided && !outOfBounds;
                    }


                    if (!positionFree)
                    {
                        continue;
                    }


                    foundPosition = true;

                    //For multiple nearest points
                    if ((bestDistance == -1) || (shortestDistance < bestDistance))
                    {
                        if (element.Y4OK().PreferredLocation ==
                            toh.Oow.Auto)
                        {
                            bestDistance =
                                shortestDistance;
                        }


                        // Later directions start from the same position, so the nearest free
                        // spot is kept until all directions are tried.
                        bestX = candidateX;
                        bestY = candidateY;


                        // A zero distance, or any free spot for a preference other than Auto,
                        // ends the search at once.
                        if ((bestDistance == 0) || (element.Y4OK().PreferredLocation != toh.Oow.Auto))
                        {
                            newX = bestX;
                            newY = bestY;
                            return true;
                        }
                    }
                }


                if (foundPosition)
                {
                    newX = bestX;
                    newY = bestY;
                    return true;
                }


                // When tracked is the element itself, the next attempt starts from the same
                // position again.
                if (!ReferenceEquals(element, tracked))
                {
                    newX = tracked.A41d();
                    newY = tracked.C41C();
                }
            }


            return false;
        }


        //Collects the visible elements of all shown windows in the z-order list that are not covered by a window above them.
        //<listChanged> is true if the windows list changed while iterating, in which case the result is incomplete
        private IEnumerable<w4Ti.f4TI> GetVisibleElements(out bool listChanged)
        {
            listChanged = false;
            // This list is shared with another thread, so its size and entries are checked again
            // while iterating.
            var windows = y4eq.d4ee.Windows.P4E7();
            var visibleElements = new List<w4Ti.f4TI>();


            for (var i = 0; i < windows.Count; i++)
            {
                // Count is read again here because another thread may shrink the list. The
                // elements found so far are returned with listChanged set.
                if (i > (windows.Count - 1))
                {
                    log.f43Y("Windows list resized changed while iterating from another thread");
                    listChanged = true;
                    return visibleElements;
                }


                var window = windows[i];


                if (!(window.uh1() && !window.nhA() && !window.Lhg()))
                {
                    continue;
                }


                IUIAutomationElement rootElement;


                try
                {
                    // A COMException for one window skips only that window.
                    rootElement = automation.ElementFromHandle(window.XVV());
                }
                catch (COMException ex)
                {
                    log.r43X("Failed to get the element from domTreeWalker, from the current root window. Exception: " +
                              ex.Message + ". Skipping window " + window.juV(), false);
                    continue;
                }


                foreach (var child in GetChildElements(rootElement))
                {
                    int left, top, width, height;
                    try
                    {
                        // Unnamed groups are dropped here, as in GetChildElements.
                        if ((child.CurrentControlType == GroupControlTypeId) && (child.CurrentName == string.Empty))
                        {
                            continue;
                        }


                        // UI Automation rectangles give right and bottom edges, so size is
                        // derived. Left 100 and right 350 give width 250.
                        left = child.CurrentBoundingRectangle.left;
                        width = child.CurrentBoundingRectangle.right - left;
                        top = child.CurrentBoundingRectangle.top;
                        height = child.CurrentBoundingRectangle.bottom - top;
                    }
                    catch (Exception ex)
                    {
                        log.f43Y("Error - failed to get size of element/current element name property. Exception: " + ex.Message);
                        continue;
                    }


                    // Zero-size elements cover no area and are not obstacles.
                    if ((width == 0) || (height == 0))
                    {
                        continue;
                    }


                    var covered = false;


                    // A different handle at index i means the list changed during the walk above
                    // and the indices no longer match.
                    if ((i > (windows.Count - 1)) || (window.XVV() != windows[i].XVV()))
                    {
                        log.f43Y("Windows list changed/resizing while iterating from another thread");
                        listChanged = true;
                        return visibleElements;
                    }


                    // Only windows earlier in the list are checked, as those lie above this one.
                    // Windows for which nhA() holds never hide an element.
                    for (var above = i - 1; above >= 0; above--)
                    {
                        if (windows[above].nhA())
                        {
                            continue;
                        }


                        if (((left >= windows[above].GwN()) && (left + width <= windows[above].GwN() + windows[above].lwj()) &&
                             (top >= windows[above].SwS())) && (top + height <= windows[above].SwS() + windows[above].FhX()))
                        {
                            covered = true;
                            break;
                        }
                    }


                    if (!covered)
                    {
                        visibleElements.Add(new w4Ti.f4TI(child, left, top, width, height));
                    }
                }
            }


            return visibleElements;
        }


        private readonly x4Aw.R4AV log = new x4Aw.R4AV("PUN8K");
        private readonly List<j4Zm.L4ZF> elements = new List<j4Zm.L4ZF>();
        private readonly List<Action> pendingActions = new List<Action>();
        private readonly List<Q4Zt.M4Zb> staticElements = new List<Q4Zt.M4Zb>();
    }
}
