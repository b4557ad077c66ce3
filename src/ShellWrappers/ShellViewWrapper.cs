/*
 * Asks the shell whether a window belongs to the virtual desktop in view (IVirtualDesktopManager),
 * so windows parked on other desktops are neither managed nor counted as visible.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellWrappers
{
    public class ShellViewWrapper
    {
        [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManager
        {
            [PreserveSig]
            int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        }

        [ComImport, Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
        private class VirtualDesktopManager
        {
        }

        private IVirtualDesktopManager manager;

        /// <summary>
        /// True when the window is on the current virtual desktop, and also when the shell cannot
        /// tell (no desktop manager, or the handle is not a top-level window).
        /// </summary>
        public bool TryIsHandleValid(IntPtr hwnd)
        {
            try
            {
                manager ??= (IVirtualDesktopManager)new VirtualDesktopManager();
                return manager.IsWindowOnCurrentVirtualDesktop(hwnd, out bool onCurrentDesktop) != 0 || onCurrentDesktop;
            }
            catch (COMException)
            {
                return true;
            }
        }

        /// <summary>Visible and on the current virtual desktop.</summary>
        public bool IsVisibleOnCurrentDesktop(IntPtr hwnd)
        {
            return Interop2.NativeMethods.IsWindowVisible(hwnd) && TryIsHandleValid(hwnd);
        }
    }
}
