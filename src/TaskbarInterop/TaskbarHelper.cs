/*
 * The shell's taskbar button list (ITaskbarList), which TaskbarHider uses to remove and re-add
 * the taskbar buttons of windows.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskbarInterop
{
    public static class TaskbarHelper
    {
        /// <summary>
        /// ITaskbarList. Member order fixes the vtable slots; the unused trailing ActivateTab and
        /// SetActiveAlt are left out.
        /// </summary>
        [ComImport]
        [Guid("56FDF342-FD6D-11D0-958A-006097C9A090")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellTaskbar
        {
            /// <summary>HrInit; must be called once before the other methods.</summary>
            void Initialize();

            void AddTab(IntPtr hWnd);

            void DeleteTab(IntPtr hWnd);
        }

        /// <summary>CLSID_TaskbarList.</summary>
        [ComImport]
        [Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
        [ClassInterface(ClassInterfaceType.None)]
        public class Lcys
        {
        }
    }
}
