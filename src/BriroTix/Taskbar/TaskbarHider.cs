/*
 * Hides windows from the taskbar by one of two routes and undoes whichever route was used. The
 * list route removes the window's tab through the shell taskbar list; for forced windows, it also
 * adds the tab back while a XamlExplorerHostIslandWindow window is shown and removes it again when
 * that window hides. The owner route makes a hidden STATIC popup the window's owner and can clear
 * WS_EX_APPWINDOW. Both routes record per-window flags in the WindowTaskbarState returned by
 * TaskbarState(), and record window properties named PROP_BRIROTIX_TBM_* that ReapplyHide reads back to
 * repeat a hide. Every change to the tracking dictionaries runs inside ActionQueue.QueueManager.EnsureRunInUiThread
 * at ApplicationIdle priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Interop2;
using EventHooks;
using TaskbarInterop;
using Logging;
using WindowManagement;
using Platform;

namespace BriroTix.Taskbar
{
    public class TaskbarHider : IDisposable
    {
        /// <summary>
        /// Extended style bit that keeps a top-level window on the taskbar. The owner route can
        /// clear it, and TaskbarRestore sets it again when NeedsExStyleRestore is true.
        /// </summary>
        private const uint WS_EX_APPWINDOW = 0x00040000;
        private const uint WS_POPUP = 0x80000000;
        /// <summary>
        /// Window-long index for the owner handle. It is passed to SetWindowLongPtr both to install the dummy
        /// owner and to put the old owner back.
        /// </summary>
        private const int GWL_HWNDPARENT = -8;

        /// <summary>
        /// Every window hidden by either route, keyed by handle. A handle's presence here turns
        /// repeat hide calls into no-ops, and its absence does the same for repeat restore calls.
        /// </summary>
        private readonly Dictionary<IntPtr, ManagedWindow> trackedWindows = new Dictionary<IntPtr, ManagedWindow>();
        /// <summary>
        /// The tracked windows added with forced set. The show and hide callbacks are registered
        /// only while this set is non-empty.
        /// </summary>
        private Dictionary<IntPtr, ManagedWindow> switcherWindows = new Dictionary<IntPtr, ManagedWindow>();

        private WinEventNotifier showNotifier = new WinEventNotifier(NativeMethods.WinEventType.EVENT_OBJECT_SHOW);
        private WinEventNotifier hideNotifier = new WinEventNotifier(NativeMethods.WinEventType.EVENT_OBJECT_HIDE);
        /// <summary>
        /// Set once taskbarList exists; Dispose releases the COM object only when this is true.
        /// </summary>
        private bool taskbarInitialized;
        private TaskbarHelper.IShellTaskbar taskbarList;

        public bool HasTrackedWindows()
        {
            return trackedWindows.Any();
        }

        public List<ManagedWindow> TrackedWindows()
        {
            return trackedWindows.Values.ToList();
        }

        /// <summary>
        /// Windows already marked managed are skipped. Elevated-access windows take the owner route
        /// unless useDummyOwner is set while forced is not; all others take the list route. For
        /// example, an elevated window with forced false and useDummyOwner true goes to AddWindow
        /// with forced false, so its tab is deleted but it does not join switcherWindows.
        /// </summary>
        public void ApplyVisibility(ManagedWindow window, bool forced, bool useDummyOwner)
        {
            if (window.TaskbarState().IsManaged())
            {
                return;
            }

            if (window.HasElevatedAccess() && ((forced || !useDummyOwner)))
            {
                TaskbarHide(window, IntPtr.Zero, false, useDummyOwner);
            }
            else
            {
                AddWindow(window, forced);
            }
        }

        /// <summary>
        /// Only managed windows are handled. The force-hidden flag, which only TaskbarHide sets,
        /// selects the owner-route undo; otherwise the list-route undo runs.
        /// </summary>
        public void UnhideWindow(ManagedWindow window)
        {
            if (!window.TaskbarState().IsManaged())
            {
                return;
            }

            if (window.TaskbarState().IsForceHidden())
            {
                TaskbarRestore(window);
            }
            else
            {
                RemoveWindow(window);
            }
        }

        public void RefreshAll()
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (!trackedWindows.Any())
                {
                    return;
                }

                // The values are copied first because both undo paths remove entries from
                // trackedWindows, which would break enumeration of the live collection if they ran
                // inline.
                foreach (ManagedWindow window in trackedWindows.Values.ToList())
                {
                    UnhideWindow(window);
                }
            }, "40AN6", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Drops a window from both dictionaries without touching its taskbar tab, owner, style or
        /// properties. The notifier callbacks are removed once the last switcher window is gone.
        /// </summary>
        public void ForgetWindow(ManagedWindow window)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                trackedWindows.Remove(window.Handle());

                if (switcherWindows.ContainsKey(window.Handle()))
                {
                    switcherWindows.Remove(window.Handle());

                    if (!switcherWindows.Any())
                    {
                        UnsubscribeShellEvents();
                    }
                }
            }, "DB07R", false, DispatcherPriority.ApplicationIdle);
        }

        public void ReapplyHide(ManagedWindow window)
        {
            // Acts only on windows whose PROP_BRIROTIX_TBM_HIDEENABLE value from GetProp equals 1;
            // TaskbarHide writes that value on a first hide.
            if (NativeMethods.GetProp(window.Handle(), "PROP_BRIROTIX_TBM_HIDEENABLE") != new IntPtr(1))
            {
                return;
            }

            bool forceSwitcher = NativeMethods.GetProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCESWITCHER") == new IntPtr(1);

            // The owner route is repeated with the stored old owner, the style-change flag and the
            // FORCEHIDE value as useDummyOwner, and with applyExStyle false so the stored
            // properties are not written again. Otherwise the list route is repeated with
            // restoring true, so FORCESWITCHER is not rewritten.
            if (window.HasElevatedAccess() && !forceSwitcher)
            {
                TaskbarHide(window, NativeMethods.GetProp(window.Handle(), "PROP_BRIROTIX_TBM_OLDPARENT"), NativeMethods.GetProp(window.Handle(), "PROP_BRIROTIX_TBM_EXSTTLECHANGED") == new IntPtr(1), NativeMethods.GetProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCEHIDE") == new IntPtr(1), false);
            }
            else
            {
                AddWindow(window, forceSwitcher, true);
            }
        }

        /// <summary>
        /// Creates the Lcys object as an IShellTaskbar and calls Initialize only once. AddWindow,
        /// RemoveWindow and TaskbarRestore call this before using taskbarList. The notifier
        /// callbacks skip it, but they are registered only inside AddWindow after this has run.
        /// </summary>
        private void EnsureTaskbarInitialized()
        {
            if (taskbarInitialized)
            {
                return;
            }

            taskbarList = (TaskbarHelper.IShellTaskbar)new TaskbarHelper.Lcys();
            taskbarList.Initialize();
            taskbarInitialized = true;
        }
        
        /// <summary>
        /// A handle that is already tracked is left alone. DeleteTab removes the taskbar tab, and
        /// the window is marked managed but not force-hidden, which later steers UnhideWindow to
        /// RemoveWindow. With forced set, the window also joins switcherWindows and has
        /// PROP_BRIROTIX_TBM_FORCESWITCHER set to 1 unless restoring.
        /// </summary>
        private void AddWindow(ManagedWindow window, bool forced = true, bool restoring = false)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (trackedWindows.ContainsKey(window.Handle()))
                {
                    return;
                }

                EnsureTaskbarInitialized();

                taskbarList.DeleteTab(window.Handle());
                window.TaskbarState().SetManaged(true);
                window.TaskbarState().SetForceHidden(false);
                window.TaskbarState().SetOwnerCleared(false);
                trackedWindows.Add(window.Handle(), window);

                if (forced)
                {
                    if (!restoring)
                    {
                        NativeMethods.SetProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCESWITCHER", new IntPtr(1));
                    }

                    switcherWindows.Add(window.Handle(), window);

                    if (switcherWindows.Count == 1) // Prevents the same call from being made multiple times.
                    {
                        SubscribeShellEvents();
                    }
                }
            }, "IH0SC", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Reverses AddWindow: AddTab brings the tab back, the three flags are cleared, and a
        /// switcher window also loses its FORCESWITCHER property.
        /// </summary>
        private void RemoveWindow(ManagedWindow window)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (!trackedWindows.ContainsKey(window.Handle()))
                {
                    return;
                }

                EnsureTaskbarInitialized();

                taskbarList.AddTab(window.Handle());
                window.TaskbarState().SetManaged(false);
                window.TaskbarState().SetForceHidden(false);
                window.TaskbarState().SetOwnerCleared(false);
                trackedWindows.Remove(window.Handle());

                if (switcherWindows.ContainsKey(window.Handle()))
                {
                    switcherWindows.Remove(window.Handle());
                    NativeMethods.RemoveProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCESWITCHER");

                    if (!switcherWindows.Any())
                    {
                        UnsubscribeShellEvents();
                    }
                }
            }, "Y7KK7", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Called only when switcherWindows goes from empty to one entry, so each callback is
        /// registered once.
        /// </summary>
        private void SubscribeShellEvents()
        {
            showNotifier.AddCallback(OnObjectShown);
            hideNotifier.AddCallback(OnObjectHidden);
        }

        private void UnsubscribeShellEvents()
        {
            showNotifier.RemoveCallback(OnObjectShown);
            hideNotifier.RemoveCallback(OnObjectHidden);
        }

        /// <summary>
        /// While a XamlExplorerHostIslandWindow window is shown, every switcher window gets its tab
        /// back. OnObjectHidden deletes those tabs again, so forced windows have tabs only while
        /// that window is visible.
        /// </summary>
        private void OnObjectShown(IntPtr hwnd)
        {
            if (WindowNative.GetWindowClassName(hwnd) != "XamlExplorerHostIslandWindow")
            {
                return;
            }

            foreach (ManagedWindow window in switcherWindows.Values)
            {
                taskbarList.AddTab(window.Handle());
            }
        }

        private void OnObjectHidden(IntPtr hwnd)
        {
            if (WindowNative.GetWindowClassName(hwnd) != "XamlExplorerHostIslandWindow")
            {
                return;
            }

            foreach (ManagedWindow window in switcherWindows.Values)
            {
                taskbarList.DeleteTab(window.Handle());
            }
        }

        /// <summary>
        /// Owner route; a handle that is already tracked is skipped. Tracking is added only at the
        /// very end, so an early return or the throw below leaves the window untracked and a later
        /// call can try again.
        /// </summary>
        private void TaskbarHide(ManagedWindow window, IntPtr oldParent = default, bool exStyleChanged = false, bool useDummyOwner = false, bool applyExStyle = true)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (trackedWindows.ContainsKey(window.Handle()))
                {
                    return;
                }

                uint exStyle = WindowNative.GetWindowExStyle(window.Handle());

                // A zero extended style is treated as a failed read and stops the hide before
                // anything has changed.
                if (exStyle == 0)
                {
                    Log.ErrorAndNotify("Unable to get window exStyle for " + window.Title, false);

                    return;
                }

                // Only a first hide that uses the dummy owner clears the bit; for example,
                // 0x00040100 becomes 0x00000100. The EXSTTLECHANGED and FORCEHIDE properties are
                // then recorded for ReapplyHide.
                if (applyExStyle & useDummyOwner)
                {
                    if ((exStyle & WS_EX_APPWINDOW) != 0)
                    {
                        // A return value other than the style just read counts as failure and
                        // stops the hide before the owner changes.
                        if (WindowNative.SetWindowExStyle(window.Handle(), exStyle & ~WS_EX_APPWINDOW) != exStyle)
                        {
                            Log.ErrorAndNotify("Failed to set window exStyle for " + window.Title, false);

                            return;
                        }

                        exStyleChanged = true;

                        NativeMethods.SetProp(window.Handle(), "PROP_BRIROTIX_TBM_EXSTTLECHANGED", new IntPtr(1));
                    }

                    NativeMethods.SetProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCEHIDE", new IntPtr(1));
                }

                WindowTaskbarState state = window.TaskbarState();
                state.SetExStyleChanged(exStyleChanged);

                NativeMethods.NativeRect rect = new NativeMethods.NativeRect();

                // If the bounds cannot be read, the rect stays all zero, so the dummy owner is
                // made at 0,0 with zero size and the hide still goes on.
                if (!WindowNative.GetExtendedFrameBounds(window.Handle(), ref rect))
                {
                    Log.WarnMessage("Failed to get window rect for " + window.Title);
                }

                // Width and height come from the bounds; for example, Left 100 and Right 900 give
                // a width of 800. No WS_VISIBLE bit is passed, so the owner window is not shown.
                IntPtr dummyOwner = NativeMethods.CreateWindowEx(0, "STATIC", string.Empty, WS_POPUP, rect.Left, rect.Top, (rect.Right - rect.Left), (rect.Bottom - rect.Top), IntPtr.Zero, IntPtr.Zero, NativeMethods.GetModuleHandle(IntPtr.Zero), IntPtr.Zero);

                if (dummyOwner == IntPtr.Zero)
                {
                    throw new Exception("Failed to create dummy window owner for taskbar hide method, for window " + window.Title);
                }

                if (applyExStyle)
                {
                    NativeMethods.SetProp(window.Handle(), "PROP_BRIROTIX_TBM_HIDEENABLE", new IntPtr(1));
                }

                // The value returned here is the owner the window had before the dummy was
                // installed.
                IntPtr originalOwner = NativeMethods.SetWindowLongPtr(window.Handle(), GWL_HWNDPARENT, dummyOwner);

                state.SetManaged(true);
                state.SetForceHidden(true);

                // On a first hide, that previous owner is what the restore must put back, and it
                // is saved as a property when it is non-zero. On a repeat from ReapplyHide, the
                // oldParent argument read from that property is kept instead.
                if (applyExStyle)
                {
                    oldParent = originalOwner;

                    if (originalOwner != IntPtr.Zero)
                    {
                        NativeMethods.SetProp(window.Handle(), "PROP_BRIROTIX_TBM_OLDPARENT", originalOwner);
                    }
                }

                state.SetOldParentHandle(oldParent);

                // Without useDummyOwner, the dummy window goes to DestroyWindow right after the owner
                // change and its handle is not kept, so TaskbarRestore has nothing to release.
                // With useDummyOwner, the handle is stored for TaskbarRestore.
                if (!useDummyOwner)
                {
                    NativeMethods.DestroyWindow(dummyOwner);

                    state.SetOwnerCleared(true);
                    state.SetDummyOwnerHandle(IntPtr.Zero);
                }
                else
                {
                    state.SetOwnerCleared(false);
                    state.SetDummyOwnerHandle(dummyOwner);
                }

                trackedWindows.Add(window.Handle(), window);
            }, "1DHBA", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Undoes TaskbarHide in this order: the style bit, the owner, the dummy window, the
        /// properties and flags, then the taskbar tab and the tracking entry.
        /// </summary>
        private void TaskbarRestore(ManagedWindow window)
        {
            ActionQueue.QueueManager.EnsureRunInUiThread(() =>
            {
                if (!trackedWindows.ContainsKey(window.Handle()))
                {
                    return;
                }

                WindowTaskbarState state = window.TaskbarState();

                if (state.NeedsExStyleRestore())
                {
                    uint exStyle = WindowNative.GetWindowExStyle(window.Handle());

                    if (exStyle != 0)
                    {
                        WindowNative.SetWindowExStyle(window.Handle(), exStyle | WS_EX_APPWINDOW);

                        NativeMethods.RemoveProp(window.Handle(), "PROP_BRIROTIX_TBM_EXSTTLECHANGED");
                        state.SetExStyleChanged(false);
                    }
                    else
                    {
                        Log.ErrorAndNotify("Unable to get window exStyle for " + window.Title, false);
                    }
                }

                // Runs even when OldParentHandle is zero, which leaves the window without an
                // owner.
                NativeMethods.SetWindowLongPtr(window.Handle(), GWL_HWNDPARENT, state.OldParentHandle());

                if (state.OldParentHandle() != IntPtr.Zero)
                {
                    NativeMethods.RemoveProp(window.Handle(), "PROP_BRIROTIX_TBM_OLDPARENT");
                }

                if (state.DummyOwnerHandle() != IntPtr.Zero)
                {
                    // A false result throws before the flags are reset and before the handle
                    // leaves trackedWindows, so the window still counts as managed and
                    // force-hidden.
                    if (!NativeMethods.DestroyWindow(state.DummyOwnerHandle()))
                    {
                        throw new Exception("Failed to destroy dummy owner for taskbar hide window for " + window.Title);
                    }

                    state.SetDummyOwnerHandle(IntPtr.Zero);
                }

                NativeMethods.RemoveProp(window.Handle(), "PROP_BRIROTIX_TBM_HIDEENABLE");
                NativeMethods.RemoveProp(window.Handle(), "PROP_BRIROTIX_TBM_FORCEHIDE");
                state.SetManaged(false);
                state.SetForceHidden(false);
                state.SetOwnerCleared(false);

                EnsureTaskbarInitialized();

                taskbarList.AddTab(window.Handle());
                trackedWindows.Remove(window.Handle());
            }, "8ZHS1", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Removes the notifier callbacks and releases the COM object; tracked windows are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            if (switcherWindows.Any())
            {
                UnsubscribeShellEvents();
            }

            if (taskbarInitialized)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(taskbarList);
                taskbarInitialized = false;
            }
        }

        /// <summary>
        /// Per-window record of how the window was hidden. managed marks either route and
        /// forceHidden marks the owner route. exStyleChanged means WS_EX_APPWINDOW must be set
        /// again, and ownerCleared means the dummy owner was released straight after the hide. The
        /// two handles are the dummy owner to release and the owner to restore.
        /// </summary>
        public class WindowTaskbarState
        {
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsForceHidden() { return forceHidden; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetForceHidden(bool value) { forceHidden = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsManaged() { return managed; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetManaged(bool value) { managed = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsOwnerCleared() { return ownerCleared; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetOwnerCleared(bool value) { ownerCleared = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public bool NeedsExStyleRestore() { return exStyleChanged; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetExStyleChanged(bool value) { exStyleChanged = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public IntPtr DummyOwnerHandle() { return dummyOwnerHandle; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetDummyOwnerHandle(IntPtr value) { dummyOwnerHandle = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public IntPtr OldParentHandle() { return oldParentHandle; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetOldParentHandle(IntPtr value) { oldParentHandle = value; }

            private bool forceHidden = false;
            private bool managed = false;
            private bool ownerCleared = false;
            private bool exStyleChanged = false;
            private IntPtr dummyOwnerHandle = IntPtr.Zero;
            private IntPtr oldParentHandle = IntPtr.Zero;
        }

        private static readonly AppLogger Log = new AppLogger("8TT3R");
    }
}
