/*
 * Once a second, a background pass gathers obstacles and moves each tracked overlay off them. The
 * obstacles are the target controls read through UI Automation from visible, non-minimized
 * windows, all tracked overlays, and fixed windows registered by handle. Overlays join or leave
 * through queued actions that the mover thread runs at the start of each pass. The exception is
 * the first add into an empty list, which runs at once and starts the thread. For each overlay
 * whose IsEnabled() is true, TryFindFreePosition tries eight placements in an order set by its
 * preferred side, and MoverLoop clamps the result to the monitor and stores it. The loop ends by
 * itself once no overlays remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Interop.UIAutomationClient;

namespace ScreenPositioning
{
  public class ElementPositioner : AnchorEngine, IDisposable
  {
    private readonly Logging.AppLogger logger = new Logging.AppLogger("PUN8K");
    /// <summary>
    /// Overlays being positioned, each also an obstacle for the others; after the first add it
    /// changes only when the mover thread runs queued actions.
    /// </summary>
    private readonly List<WpfScreenElement> elements = new List<WpfScreenElement>();
    /// <summary>
    /// Queued adds and removes, guarded by locking this list and drained at the start of each pass.
    /// </summary>
    private readonly List<Action> pendingActions = new List<Action>();
    /// <summary>
    /// Windows keyed by handle that count as obstacles but are never moved; changed and read
    /// under a lock on this list.
    /// </summary>
    private readonly List<ScreenPositioning.WindowBounds> staticElements = new List<ScreenPositioning.WindowBounds>();
    /// <summary>
    /// Created once and reused by every later thread; the walker's condition matches every element,
    /// so the walk visits all children.
    /// </summary>
    private CUIAutomation automation;
    private IUIAutomationTreeWalker treeWalker;
    /// <summary>
    /// A loop whose thread is no longer this one ends before its next pass, so replacing or
    /// clearing it stops the old loop and at most one loop runs.
    /// </summary>
    private Thread moverThread;
    /// <summary>
    /// Reset by Suspend and set by Resume; the loop waits on it before each pass.
    /// </summary>
    private readonly ManualResetEvent resumed = new ManualResetEvent(true);

    [System.Runtime.CompilerServices.SpecialName]
    public override bool IsRunning()
    {
      // Can turn false without StopThread, because the loop thread exits on its own once elements
      // is empty.
      return this.elements.Count > 0 && this.moverThread?.IsAlive == true;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override bool IsThreadAlive()
    {
      Thread moverThread = this.moverThread;
      return moverThread != null && moverThread.IsAlive;
    }

    private void EnsureAutomation()
    {
      // Runs before each thread start so MoverLoop and the walk always find automation and
      // treeWalker set.
      if (this.automation != null)
        return;
      this.automation = new CUIAutomationClass();
      this.treeWalker = this.automation.CreateTreeWalker(this.automation.CreateTrueCondition());
    }

    public void Refresh()
    {
    }

    public override void Dispose()
    {
      // With no overlays the loop ends by itself, so only a running loop is stopped.
      if (!this.IsRunning())
        return;
      this.StopThread();
    }

    public override WpfScreenElement AddElement(Monitors.IMonitorPreference target, VirtualPositioning.IVirtualPosition screen, IntPtr handle, int x, int y)
    {
      // Only wrappers already in elements are found; one still waiting in pendingActions is not,
      // so two calls for one target before the next pass build two wrappers. The later queued add
      // replaces the earlier one, so the target is tracked once, by the wrapper returned last.
      WpfScreenElement wpfScreenElement = this.FindElement(target);
      if (wpfScreenElement != null)
        return wpfScreenElement;
      wpfScreenElement = new WpfScreenElement(target, screen, handle, x, y, false);
      Action action = (Action) (() =>
      {
        this.elements.Remove(this.FindElement(target));
        this.elements.Add(wpfScreenElement);
        wpfScreenElement.MoveToPosition();
      });
      // An empty list means no pass is iterating, so the add runs here and a new thread starts;
      // otherwise the returned wrapper joins the list only when the next pass runs the queued
      // action. The check holds the lock the pass runs queued actions under, so a queued removal
      // of the last overlay cannot empty the list between the check and the queuing.
      lock (this.pendingActions)
      {
        if (this.elements.Count == 0)
        {
          action();
          this.StartMoverThread();
          return wpfScreenElement;
        }
        this.pendingActions.Add(action);
      }
      return wpfScreenElement;
    }

    public override void AddElement(WpfScreenElement element)
    {
      // Same flow as the overload above, for a wrapper the caller built, matched by its GetTarget()
      // target.
      if (this.FindElement(element.GetTarget()) != null)
        return;
      Action action = (Action) (() =>
      {
        this.elements.Remove(this.FindElement(element.GetTarget()));
        this.elements.Add(element);
        element.MoveToPosition();
      });
      lock (this.pendingActions)
      {
        if (this.elements.Count == 0)
        {
          action();
          this.StartMoverThread();
          return;
        }
        this.pendingActions.Add(action);
      }
    }

    public void StartMoverThread()
    {
      this.EnsureAutomation();
      this.moverThread = new Thread(new ThreadStart(this.MoverLoop))
      {
        Name = "Main auto-move thread (UIAutImpl)",
        IsBackground = true
      };
      // UI Automation calls on this thread run in a single-threaded apartment; as a background
      // thread it does not keep the process alive.
      this.moverThread.SetApartmentState(ApartmentState.STA);
      this.moverThread.Start();
    }

    public override void Stop()
    {
    }

    public override void Reset()
    {
    }

    public override void Suspend()
    {
      this.resumed.Reset();
    }

    public override void Resume()
    {
      this.resumed.Set();
    }

    public void StopThread()
    {
      // Clearing the field ends the loop before its next pass, and the next add into an empty
      // list starts a fresh thread.
      this.ClearThread();
    }

    private void ClearThread()
    {
      this.moverThread = (Thread) null;
    }

    public override void RemoveElement(Monitors.IMonitorPreference target)
    {
      WpfScreenElement wpfScreenElement = this.FindElement(target);
      if (wpfScreenElement == null)
        return;
      // Removal is queued like adds and takes effect at the next pass; removing the last overlay
      // makes the loop condition fail and the thread end.
      lock (this.pendingActions)
        this.pendingActions.Add((Action) (() => this.elements.Remove(wpfScreenElement)));
    }

    private ScreenPositioning.WindowBounds FindStaticElement(IntPtr handle)
    {
      return this.staticElements.FirstOrDefault<ScreenPositioning.WindowBounds>((Func<ScreenPositioning.WindowBounds, bool>) (staticScreenElementsHwnd => handle == staticScreenElementsHwnd.GetHandle()));
    }

    public override void AddStaticElement(IntPtr handle)
    {
      // A handle already registered is ignored, so each window is an obstacle once.
      lock (this.staticElements)
      {
        if (this.FindStaticElement(handle) != null)
          return;
        this.staticElements.Add(new ScreenPositioning.WindowBounds(handle));
      }
    }

    public override void RemoveStaticElement(IntPtr handle)
    {
      lock (this.staticElements)
      {
        ScreenPositioning.WindowBounds staticElement = this.FindStaticElement(handle);
        if (staticElement == null)
          return;
        this.staticElements.Remove(staticElement);
      }
    }

    public override void HandleWindow(WindowManagement.ManagedWindow window)
    {
    }

    private WpfScreenElement FindElement(Monitors.IMonitorPreference target)
    {
      return this.elements.FirstOrDefault<WpfScreenElement>((Func<WpfScreenElement, bool>) (wpfScreenElement => wpfScreenElement.GetTarget() == target));
    }

    private void MoverLoop()
    {
      // Sleeps before each pass, so a new overlay is first placed about a second after its thread
      // starts.
      while (this.elements.Count > 0)
      {
        Thread.Sleep(1000);
        this.resumed.WaitOne();
        if (this.moverThread != Thread.CurrentThread)
          break;
        try
        {
          if (this.pendingActions.Count > 0)
          {
            // Queued adds and removes run here, before the pass, so the foreach below never sees
            // elements change while it iterates.
            lock (this.pendingActions)
            {
              foreach (Action action in this.pendingActions)
                action();
              this.pendingActions.Clear();
            }
          }
          lock (this)
          {
            bool listChanged;
            // Obstacles for this pass are the visible controls of other windows, then every
            // overlay, then each static window after Apply refreshes it. The overlays are the same
            // objects as in elements, so one moved earlier in this pass is tested at its new place
            // by later ones.
            List<IAnchorPosition> positions = new List<IAnchorPosition>((IEnumerable<IAnchorPosition>) this.GetAutomationElements(out listChanged));
            positions.AddRange((IEnumerable<IAnchorPosition>) this.elements);
            lock (this.staticElements)
            {
              foreach (ScreenPositioning.WindowBounds staticElement in this.staticElements)
              {
                staticElement.UpdateBounds();
                positions.Add((IAnchorPosition) staticElement);
              }
            }
            // The copy gives TryFindFreePosition its fallback start points, the positions of the
            // other overlays.
            List<WpfScreenElement> elementsSnapshot = new List<WpfScreenElement>((IEnumerable<WpfScreenElement>) this.elements);
            foreach (WpfScreenElement element in this.elements)
            {
              if (element.IsEnabled() && ElementPositioner.TryFindFreePosition(element, (IEnumerable<WpfScreenElement>) elementsSnapshot, (IReadOnlyCollection<IAnchorPosition>) positions, out int newLeft, out int newTop))
              {
                // Keeps the whole overlay inside the monitor's WorkArea rectangle, with GetTop() as
                // width and GetRight() as height. Example: Right 1920, width 200 and newLeft 1800
                // give 2000 > 1920, so newLeft becomes 1720.
                if (newLeft < element.GetTarget().TargetMonitorInfoEx.WorkArea.Left)
                  newLeft = element.GetTarget().TargetMonitorInfoEx.WorkArea.Left;
                else if (newLeft + element.GetTop() > element.GetTarget().TargetMonitorInfoEx.WorkArea.Right)
                  newLeft = element.GetTarget().TargetMonitorInfoEx.WorkArea.Right - element.GetTop();
                if (newTop < element.GetTarget().TargetMonitorInfoEx.WorkArea.Top)
                  newTop = element.GetTarget().TargetMonitorInfoEx.WorkArea.Top;
                else if (newTop + element.GetRight() > element.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom)
                  newTop = element.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom - element.GetRight();
                // Anchor and SetLeft hold x and y, the slots TryFindFreePosition reads as the
                // starting place on the next pass.
                element.Anchor = newLeft;
                element.SetLeft(newTop);
                if (!element.KeepsHome())
                {
                  element.SetHomeX(newLeft);
                  element.SetHomeY(newTop);
                }
                element.MoveToPosition();
                element.Apply();
              }
            }
          }
        }
        catch (Exception ex)
        {
          // Any failure ends only this pass; the loop goes on after the next sleep.
          this.logger.WarnMessage("Exception occurred in UpdateDomElementPositionsThread. Exception message: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Depth-first walk below inaDomElement that returns visible elements whose control type is
    /// listed. A matching element is taken whole, without its children, while any other visible
    /// element is searched recursively. Offscreen elements are skipped with everything below them.
    /// Null input or a COM failure on the first child gives an empty list, and a failure moving to
    /// the next sibling ends the walk with what was found.
    /// </summary>
    private IEnumerable<IUIAutomationElement> GetVisibleChildElements(
      IUIAutomationElement inaDomElement)
    {
      List<IUIAutomationElement> list = new List<IUIAutomationElement>();
      if (inaDomElement == null)
        return (IEnumerable<IUIAutomationElement>) list;
      try
      {
        inaDomElement = this.treeWalker.GetFirstChildElement(inaDomElement);
      }
      catch (COMException ex)
      {
        this.logger.ErrorAndNotify("Failed to get the first child element from domTreeWalker, from the current element. Exception: " + ex.Message, false);
        return (IEnumerable<IUIAutomationElement>) list;
      }
      while (inaDomElement != null)
      {
        // CurrentIsOffscreen is an integer flag, and 0 means on screen.
        if (inaDomElement.CurrentIsOffscreen == 0)
        {
          bool isTarget = false;
          int controlType;
          try
          {
            controlType = inaDomElement.CurrentControlType;
          }
          catch (COMException ex)
          {
            this.logger.WarnMessage("Failed to get the control type of the current element. Exception: " + ex.Message);
            controlType = 0;
          }
          switch (controlType)
          {
            // Type 50026 counts only with a non-empty name; without one, its children are searched
            // instead.
            case 50026:
              if (inaDomElement.CurrentName != string.Empty)
                isTarget = true;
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
              isTarget = true;
              break;
          }
          if (isTarget)
            list.Add(inaDomElement);
          else
            list.AddRange(this.GetVisibleChildElements(inaDomElement));
        }
        try
        {
          inaDomElement = this.treeWalker.GetNextSiblingElement(inaDomElement);
        }
        catch (COMException ex)
        {
          this.logger.WarnMessage("Failed to get the next element from domTreeWalker, Exception: " + ex.Message + ". Breaking the loop");
          break;
        }
      }
      return (IEnumerable<IUIAutomationElement>) list;
    }

    /// <summary>
    /// Returns true with a free x and y for the overlay on its monitor, or false when no attempt
    /// from any start point ends free and in bounds. It starts from the overlay's Anchor (x) and
    /// GetLeft() (y), and with no obstacles at all it returns false at once.
    /// </summary>
    private static bool TryFindFreePosition(
      WpfScreenElement wpfScreenElement,
      IEnumerable<WpfScreenElement> allWpfScreenElements,
      IReadOnlyCollection<IAnchorPosition> allScreenElements,
      out int newLeft,
      out int newTop)
    {
      bool foundPosition = false;
      newLeft = wpfScreenElement.Anchor;
      newTop = wpfScreenElement.GetLeft();
      if (allScreenElements.Count == 0)
        return false;
      int leftStep;
      int rightStep;
      int rightBelowStep;
      int rightAboveStep;
      int leftAboveStep;
      int leftAboveRetryStep;
      int aboveStep;
      int belowStep;
      // Maps the eight attempt numbers to placement rules. Left tries left-side placements first,
      // Right tries right-side ones, and Default tries single-axis moves before diagonal ones.
      switch (wpfScreenElement.GetTarget().PreferredLocation)
      {
        case Locations.PreferredSide.Left:
          leftStep = 1;
          leftAboveStep = 2;
          leftAboveRetryStep = 3;
          rightStep = 4;
          rightBelowStep = 5;
          rightAboveStep = 6;
          belowStep = 7;
          aboveStep = 8;
          break;
        case Locations.PreferredSide.Right:
          rightStep = 1;
          rightBelowStep = 2;
          rightAboveStep = 3;
          leftStep = 4;
          leftAboveStep = 5;
          leftAboveRetryStep = 6;
          belowStep = 7;
          aboveStep = 8;
          break;
        default:
          rightStep = 1;
          leftStep = 2;
          belowStep = 3;
          aboveStep = 4;
          rightBelowStep = 5;
          rightAboveStep = 6;
          leftAboveStep = 7;
          leftAboveRetryStep = 8;
          break;
      }
      wpfScreenElement.Apply();
      // The first round starts from the overlay's own place; each round that finds nothing free
      // sets the next start to another overlay's position.
      foreach (WpfScreenElement allWpfScreenElement in allWpfScreenElements)
      {
        // Stays -1 for non-Default sides, where the first attempt that ends free decides the
        // result. For Default, every attempt starts from the same place and the nearest free spot
        // is kept until all attempts are tried.
        int bestDistance = -1;
        int bestLeft = newLeft;
        int bestTop = newTop;
        for (int attempt = 1; attempt <= 8; ++attempt)
        {
          bool outOfBounds = false;
          int distance = 0;
          bool firstCandidate = true;
          bool isFree = false;
          int left = newLeft;
          int top = newTop;
          // Each collision moves the candidate past the obstacle, and the whole obstacle list is
          // checked again, until a check finds no collision or the candidate leaves the monitor.
          while (!isFree && !outOfBounds)
          {
            bool collided = false;
            foreach (IAnchorPosition allScreenElement in (IEnumerable<IAnchorPosition>) allScreenElements)
            {
              // The overlay never blocks itself. A static window whose GetHandle() equals the overlay's
              // GetHandle() is ignored, and so is any overlay of lower Priority, so equal priorities
              // block each other.
              if ((object) allScreenElement != (object) wpfScreenElement)
              {
                if (allScreenElement is ScreenPositioning.WindowBounds staticElement)
                {
                  if (wpfScreenElement.GetHandle() == staticElement.GetHandle())
                    continue;
                }
                else
                {
                  WpfScreenElement otherWpfElement = allScreenElement as WpfScreenElement;
                  if (otherWpfElement != null && wpfScreenElement.GetTarget().Priority > otherWpfElement.GetTarget().Priority)
                    continue;
                }
                // The overlap test includes edges, so touching counts; each move below therefore
                // leaves a 1-pixel gap.
                if (left <= allScreenElement.Anchor + allScreenElement.GetTop() && left + wpfScreenElement.GetTop() >= allScreenElement.Anchor && top <= allScreenElement.GetLeft() + allScreenElement.GetRight() && top + wpfScreenElement.GetRight() >= allScreenElement.GetLeft())
                {
                  int dy;
                  int candidateDistance = 0;
                  // Moves go to the left (obstacle x minus width minus 1), right (obstacle x plus
                  // its width plus 1), above (obstacle y minus height minus 1) or below (obstacle
                  // y plus its height plus 1). Distances are measured only for Default; diagonal
                  // ones are truncated Euclidean, so dx 30 and dy 40 give 50.
                  if (attempt == leftStep)
                  {
                    left = allScreenElement.Anchor - wpfScreenElement.GetTop() - 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                      candidateDistance = newLeft - left;
                  }
                  else if (attempt == leftAboveStep)
                  {
                    left = allScreenElement.Anchor - wpfScreenElement.GetTop() - 1;
                    top = allScreenElement.GetLeft() - wpfScreenElement.GetRight() - 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                    {
                      int dx = newLeft - left;
                      dy = newTop - top;
                      candidateDistance = (int) Math.Sqrt((double) (dx * dx + dy * dy));
                    }
                  }
                  else if (attempt == leftAboveRetryStep)
                  {
                    // Repeats the left-above placement under its own attempt number.
                    left = allScreenElement.Anchor - wpfScreenElement.GetTop() - 1;
                    top = allScreenElement.GetLeft() - wpfScreenElement.GetRight() - 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                    {
                      int dx = newLeft - left;
                      dy = newTop - top;
                      candidateDistance = (int) Math.Sqrt((double) (dx * dx + dy * dy));
                    }
                  }
                  else if (attempt == rightStep)
                  {
                    left = allScreenElement.Anchor + allScreenElement.GetTop() + 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                      candidateDistance = left - newLeft;
                  }
                  else if (attempt == rightAboveStep)
                  {
                    left = allScreenElement.Anchor + allScreenElement.GetTop() + 1;
                    if (left + wpfScreenElement.GetTop() >= wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Right)
                      outOfBounds = true;
                    top = allScreenElement.GetLeft() - wpfScreenElement.GetRight() - 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                    {
                      int dx = left - newLeft;
                      dy = newTop - top;
                      candidateDistance = (int) Math.Sqrt((double) (dx * dx + dy * dy));
                    }
                  }
                  else if (attempt == rightBelowStep)
                  {
                    left = allScreenElement.Anchor + allScreenElement.GetTop() + 1;
                    top = allScreenElement.GetLeft() + allScreenElement.GetRight() + 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                    {
                      int dx = left - newLeft;
                      dy = top - newTop;
                      candidateDistance = (int) Math.Sqrt((double) (dx * dx + dy * dy));
                    }
                  }
                  else if (attempt == aboveStep)
                  {
                    top = allScreenElement.GetLeft() - wpfScreenElement.GetRight() - 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                      candidateDistance = newTop - top;
                  }
                  else if (attempt == belowStep)
                  {
                    top = allScreenElement.GetLeft() + allScreenElement.GetRight() + 1;
                    if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                      candidateDistance = top - newTop;
                  }
                  // The left, top and right edges may not be touched, but the bottom edge may.
                  if (left + wpfScreenElement.GetTop() >= wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Right)
                    outOfBounds = true;
                  if (left <= wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Left)
                    outOfBounds = true;
                  if (top + wpfScreenElement.GetRight() > wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Bottom)
                    outOfBounds = true;
                  if (top <= wpfScreenElement.GetTarget().TargetMonitorInfoEx.WorkArea.Top)
                    outOfBounds = true;
                  collided = true;
                  // Because && binds tighter than ||, distance is set by the first in-bounds
                  // Default candidate or by any candidate not larger than it; for other sides
                  // candidateDistance stays 0.
                  if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default && !outOfBounds && firstCandidate || candidateDistance <= distance)
                  {
                    distance = candidateDistance;
                    firstCandidate = false;
                  }
                }
              }
            }
            isFree = !collided && !outOfBounds;
          }
          if (isFree)
          {
            foundPosition = true;
            if (bestDistance == -1 || distance < bestDistance)
            {
              if (wpfScreenElement.GetTarget().PreferredLocation == Locations.PreferredSide.Default)
                bestDistance = distance;
              bestLeft = left;
              bestTop = top;
              if (bestDistance == 0 || wpfScreenElement.GetTarget().PreferredLocation != Locations.PreferredSide.Default)
              {
                newLeft = bestLeft;
                newTop = bestTop;
                return true;
              }
            }
          }
        }
        if (foundPosition)
        {
          newLeft = bestLeft;
          newTop = bestTop;
          return true;
        }
        // When the entry is the overlay itself, the start stays unchanged for the next round.
        if (wpfScreenElement != allWpfScreenElement)
        {
          newLeft = allWpfScreenElement.Anchor;
          newTop = allWpfScreenElement.GetLeft();
        }
      }
      // Every start point failed, and newLeft and newTop hold the last start, not a free spot.
      return false;
    }

    /// <summary>
    /// Gathers bounding boxes of target controls from windows that are visible, not minimized and
    /// not IsCovered(). Controls with zero width or height are dropped. If the list no longer
    /// matches at the current index, the method returns what it has and sets
    /// otherWindowsListChanged.
    /// </summary>
    private IEnumerable<ScreenElements.AutomationScreenElement> GetAutomationElements(out bool otherWindowsListChanged)
    {
      otherWindowsListChanged = false;
      List<WindowManagement.ManagedWindow> windows = WindowManagement.WindowManager.Windows.GetItems();
      List<ScreenElements.AutomationScreenElement> result = new List<ScreenElements.AutomationScreenElement>();
      for (int windowIndex = 0; windowIndex < windows.Count; ++windowIndex)
      {
        if (windowIndex > windows.Count - 1)
        {
          this.logger.WarnMessage("Windows list resized changed while iterating from another thread");
          otherWindowsListChanged = true;
          return (IEnumerable<ScreenElements.AutomationScreenElement>) result;
        }
        WindowManagement.ManagedWindow window = windows[windowIndex];
        if (window.IsVisible() && !window.IsMinimized() && !window.IsCovered())
        {
          IUIAutomationElement rootElement;
          try
          {
            // A window whose element cannot be read is logged and skipped, and the rest are still
            // scanned.
            rootElement = this.automation.ElementFromHandle(window.Handle());
          }
          catch (COMException ex)
          {
            this.logger.ErrorAndNotify("Failed to get the element from domTreeWalker, from the current root window. Exception: " + ex.Message + ". Skipping window " + window.GetTitle(), false);
            continue;
          }
          foreach (IUIAutomationElement element in (IEnumerable<IUIAutomationElement>) this.GetVisibleChildElements(rootElement))
          {
            int left;
            int width;
            int top;
            int height;
            try
            {
              // The name is read again after the walk, and a nameless 50026 control is skipped.
              if (element.CurrentControlType == 50026)
              {
                if (element.CurrentName == string.Empty)
                  continue;
              }
              // Each read fetches CurrentBoundingRectangle anew; any failure skips only this
              // element.
              left = element.CurrentBoundingRectangle.left;
              width = element.CurrentBoundingRectangle.right - left;
              top = element.CurrentBoundingRectangle.top;
              height = element.CurrentBoundingRectangle.bottom - top;
            }
            catch (Exception ex)
            {
              this.logger.WarnMessage("Error - failed to get size of element/current element name property. Exception: " + ex.Message);
              continue;
            }
            if (width != 0 && height != 0)
            {
              bool covered = false;
              // The entry at this index must still be the same window before earlier entries are
              // read.
              if (windowIndex > windows.Count - 1 || window.Handle() != windows[windowIndex].Handle())
              {
                this.logger.WarnMessage("Windows list changed/resizing while iterating from another thread");
                otherWindowsListChanged = true;
                return (IEnumerable<ScreenElements.AutomationScreenElement>) result;
              }
              // Dropped when an earlier, non-minimized window contains it: X and Top() at or
              // before its left and top, and the window's right and bottom edges at or past its
              // own. Example: at 100,100 with size 50x20, against a window at 0,0 sized 800x600,
              // all four checks hold, so the control is dropped.
              for (int otherIndex = windowIndex - 1; otherIndex >= 0; --otherIndex)
              {
                if (!windows[otherIndex].IsMinimized() && left >= windows[otherIndex].X && left + width <= windows[otherIndex].X + windows[otherIndex].StoredWidth() && top >= windows[otherIndex].Top() && top + height <= windows[otherIndex].Top() + windows[otherIndex].StoredHeight())
                {
                  covered = true;
                  break;
                }
              }
              if (!covered)
                result.Add(new ScreenElements.AutomationScreenElement(element, left, top, width, height));
            }
          }
        }
      }
      return (IEnumerable<ScreenElements.AutomationScreenElement>) result;
    }
  }
}
