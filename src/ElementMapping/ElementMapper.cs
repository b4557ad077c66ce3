/*
 * Scans a window's UI Automation tree on a background STA thread, keeping named, on-screen
 * elements, and answers which kept element lies under a point. ReloadElements starts the scan,
 * CollectElements walks the tree depth-first, and GetCursorFor picks a cursor for each element.
 * When cursors are wanted, an element with no cursor is dropped. A finished scan replaces the
 * whole list under a lock on this instance, and GetElementAt takes the same lock, so a lookup sees
 * either the old list or the new one in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElementMapping
{
    using System.Windows.Input;
    using Interop.UIAutomationClient;
    using ElementRegions;
    using Logging;
    using WindowManagement;

    public class ElementMapper
    {
        /// <summary>
        /// UI Automation control type and property ids used by GetCursorFor to classify elements.
        /// </summary>
        private const int UIA_ButtonControlTypeId = 50000;
        private const int UIA_ComboBoxControlTypeId = 50003;
        private const int UIA_EditControlTypeId = 50004;
        private const int UIA_HyperlinkControlTypeId = 50005;
        private const int UIA_TextControlTypeId = 50020;
        private const int UIA_DocumentControlTypeId = 50030;
        private const int UIA_LegacyIAccessibleRolePropertyId = 30095;
        private const int UIA_LegacyIAccessibleDefaultActionPropertyId = 30100;

        private static readonly AppLogger Log = new AppLogger("Y65IH");

        private readonly ManagedWindow window;
        public bool GetIsMapped() { return isMapped; }
        private void SetIsMapped(bool value) { isMapped = value; }
        /// <summary>
        /// The walker uses a true condition, so it visits every element in the raw tree under the
        /// window's root element. If getCursors is false, every named element is kept without a
        /// cursor, and lookups return the first hit.
        /// </summary>
        public ElementMapper(ManagedWindow window, bool getCursors = true)
        {
            automation = new Interop.UIAutomationClient.CUIAutomationClass();
            treeWalker = automation.CreateTreeWalker(automation.CreateTrueCondition());
            rootElement = automation.ElementFromHandle(window.Handle());
            this.window = window;
            this.getCursors = getCursors;
        }

        /// <summary>
        /// If a scan is running and restart is false, this returns without calling either callback.
        /// With restart, a new scan starts and replaces mapperThread. The old scan then throws at its
        /// next element into its own catch block, so it clears the flag and calls the onFailure it
        /// was given.
        /// </summary>
        public void ReloadElements(System.Action onSuccess = null, bool restart = false, System.Action onFailure = null)
        {
            if (mapperThread != null && mapperThread.IsAlive && !restart)
                return;

            mapperThread = new System.Threading.Thread(() =>
            {
                try
                {
                    // Elements are gathered into a local list, so lookups never see a half-built
                    // list, and only the finished list is swapped in.
                    var elements = new List<MappedElement>();
                    CollectElements(elements, rootElement);
                    lock (this)
                    {
                        this.elements = elements;
                    }
                    // Callbacks run on the mapper thread, so a callback that touches WPF objects
                    // needs the dispatcher. The flag becomes true only after onSuccess returns.
                    onSuccess?.Invoke();
                    SetIsMapped(true);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("Exception in ReloadElements: " + ex.Message);
                    SetIsMapped(false);
                    onFailure?.Invoke();
                }

                System.Diagnostics.Debug.WriteLine("PIP Elements thread ended " + (restart ? "clean" : "by itself"));
            })
            { Name = "PIP Elements mapper thread", IsBackground = true };
            // The apartment state can only be set before Start; setting it afterwards throws.
            mapperThread.SetApartmentState(System.Threading.ApartmentState.STA);
            mapperThread.Start();
        }

        public void MarkUnmapped()
        {
            SetIsMapped(false);
        }

        private readonly bool getCursors;

        private readonly Interop.UIAutomationClient.CUIAutomation automation;
        private readonly Interop.UIAutomationClient.IUIAutomationTreeWalker treeWalker;
        private readonly Interop.UIAutomationClient.IUIAutomationElement rootElement;
        /// <summary>
        /// True only after a scan and its onSuccess have completed. A failed scan or MarkUnmapped
        /// clears it.
        /// </summary>
        private bool isMapped = false;
        private IEnumerable<MappedElement> elements;

        private System.Threading.Thread mapperThread;

        /// <summary>
        /// Edges are inclusive, and null is returned when no element contains the point. Because
        /// elements are inserted at the front of the list in pre-order, children and later siblings
        /// come before their parents and earlier siblings.
        /// </summary>
        public MappedElement GetElementAt(int x, int y)
        {
            lock (this)
            {
                if (this.elements == null || !this.elements.Any())
                    return null;

                MappedElement clNew = null;
                int? cursorPriority = null;
                foreach (var cl in this.elements)
                {
                    if (x >= cl.Left && x <= cl.Right && y >= cl.Top && y <= cl.Bottom)
                    {
                        if (!getCursors)
                            return cl;

                        // A lower index in CursorPriority wins, and ties keep the element found
                        // first. For example, a point inside a Hand button that sits within an
                        // IBeam edit box returns the button.
                        int cp = CursorPriority.IndexOf(cl.GetCursor());
                        if (!cursorPriority.HasValue || cp < cursorPriority.Value)
                        {
                            cursorPriority = cp;
                            clNew = cl;
                        }
                    }
                }
                return clNew;
            }
        }

        /// <summary>
        /// Visits the children of the given element but never adds that element itself, then
        /// recurses into each on-screen child. Unnamed elements are not stored, but their subtrees
        /// are still scanned.
        /// </summary>
        private void CollectElements(List<MappedElement> elements, IUIAutomationElement automationElement, string windowTitle = null)
        {
            if (automationElement == null)
                return;

            try
            {
                automationElement = treeWalker.GetFirstChildElement(automationElement);
            }
            catch (System.Runtime.InteropServices.COMException c)
            {
                Log.ErrorAndNotify("Failed to get the first child element from domTreeWalker, from the current element. Exception: " + c.Message, false);
                return;
            }
            if (automationElement == null)
                return;

            // Counts consecutive off-screen siblings; any on-screen sibling resets the count.
            // Reaching 200 abandons the rest of this level only. The subtrees of off-screen
            // elements are never visited.
            int offScreen = 0;
            while (automationElement != null)
            {
                if (mapperThread != System.Threading.Thread.CurrentThread)
                    throw new OperationCanceledException();
                if (automationElement.CurrentIsOffscreen != 0)
                {
                    if (++offScreen >= 200)
                    {
                        Log.WarnMessage("Too many offscreen elements repeatedly. Skip scanning");
                        return;
                    }
                }
                else
                {
                    offScreen = 0;
                    if (automationElement.CurrentName != string.Empty)
                    {
                        if (getCursors)
                        {
                            Cursor cursor = GetCursorFor(automationElement, windowTitle);
                            if (cursor != null)
                                elements.Insert(0, new MappedElement(automationElement, cursor));
                        }
                        else
                            elements.Insert(0, new MappedElement(automationElement));
                    }
                    CollectElements(elements, automationElement, windowTitle);
                }

                try
                {
                    automationElement = treeWalker.GetNextSiblingElement(automationElement);
                }
                catch (System.Runtime.InteropServices.COMException e2)
                {
                    // A failed sibling step ends this level but keeps everything collected so far.
                    Log.WarnMessage("Failed to get the next element from domTreeWalker, Exception: " + e2.Message + ". Breaking the loop");
                    break;
                }
            }
        }

        /// <summary>
        /// Checks the control type first, then the legacy role, then the default action. The first
        /// rule that yields a cursor wins, and null means the element gets no cursor.
        /// </summary>
        private Cursor GetCursorFor(IUIAutomationElement automationElement, string windowTitle)
        {
            Cursor newCursor = null;
            int type = automationElement.CurrentControlType;
            switch (type)
            {
                case UIA_ComboBoxControlTypeId:
                case UIA_EditControlTypeId:
                case UIA_TextControlTypeId:
                    newCursor = Cursors.IBeam;
                    break;

                case UIA_ButtonControlTypeId:
                case UIA_HyperlinkControlTypeId:
                    newCursor = Cursors.Hand;
                    break;

                case UIA_DocumentControlTypeId:
                    if (windowTitle == null)
                        windowTitle = window.GetTitle();
                    // A document gets a text cursor only if it has no native window handle, its
                    // name is not part of the window title, and one of the two properties reads
                    // true.
                    if (automationElement.CurrentNativeWindowHandle == IntPtr.Zero && !windowTitle.Contains(automationElement.CurrentName)
                        && ((automationElement.GetCurrentPropertyValue(30040) as bool?).GetValueOrDefault() || (automationElement.GetCurrentPropertyValue(30119) as bool?).GetValueOrDefault()))
                        newCursor = Cursors.IBeam;
                    break;
            }

            if (newCursor == null)
            {
                int? catval = automationElement.GetCurrentPropertyValue(UIA_LegacyIAccessibleRolePropertyId) as int?;
                // The role numbers are the ones named in the case comments. A list item gets a
                // hand cursor only when property 30031 reads true.
                if (catval.HasValue && catval.HasValue)
                    switch (catval.GetValueOrDefault())
                    {
                        case 34/*list item*/:
                            if ((automationElement.GetCurrentPropertyValue(30031) as bool?).GetValueOrDefault())
                                newCursor = Cursors.Hand;
                            break;

                        case 12/*menu item*/:
                        case 30/*link*/:
                        case 43/*push button*/:
                            newCursor = Cursors.Hand;
                            break;
                    }
            }

            if (newCursor == null)
            {
                string rolename = automationElement.GetCurrentPropertyValue(UIA_LegacyIAccessibleDefaultActionPropertyId) as string;
                // A "click" default action gives a hand cursor only to elements smaller than 40%
                // of the window in both dimensions. For example, in a 1000×800 window a 300×100
                // element gives ratios of 0.3 and 0.125 and qualifies, while a 500-wide element
                // gives 0.5 and does not.
                if (rolename != null && rolename == "click" && (double)(automationElement.CurrentBoundingRectangle.right - automationElement.CurrentBoundingRectangle.left) / (double)window.Width() < 0.4
                    && (double)(automationElement.CurrentBoundingRectangle.bottom - automationElement.CurrentBoundingRectangle.top) / (double)window.Height() < 0.4)
                    newCursor = Cursors.Hand;
            }

            return newCursor;
        }
        /// <summary>
        /// List order sets the priority: GetElementAt prefers the cursor with the lower index, so
        /// Hand beats IBeam.
        /// </summary>
        private static readonly List<Cursor> CursorPriority = new List<Cursor>
        {
            Cursors.Hand,
            Cursors.IBeam
        };
    }
}
