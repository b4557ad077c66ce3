/*
 * Creates a Windows.System.DispatcherQueueController bound to the calling thread by calling
 * CreateDispatcherQueueController from CoreMessaging.dll, with options for the current thread and
 * no COM apartment. A zero result counts as success: the returned pointer is wrapped as a managed
 * controller and its raw reference released. Any other result yields null.
 */
using System;
using System.Runtime.InteropServices;

namespace DispatcherQueue
{
    /// <summary>
    /// Provides utility methods for interacting with the Windows dispatcher queue.
    /// </summary>
    public static class DispatcherQueueNative
    {
        /// <summary>
        /// Creates and returns a new instance of the <see cref="Windows.System.DispatcherQueueController"/> class
        /// associated with the current thread, without a COM apartment.
        /// </summary>
        /// <returns>A new <see cref="Windows.System.DispatcherQueueController"/> instance for the current thread, or null if it could not be created.</returns>
        public static Windows.System.DispatcherQueueController CreateDispatcherController()
        {
            // Size carries the marshaled byte size of the options struct, computed rather than
            // hard-coded.
            DispatcherQueueNative.DispatcherQueueOptions dispatcherQueueOptions = new()
            {
                Size = Marshal.SizeOf<DispatcherQueueNative.DispatcherQueueOptions>(),
                ThreadType = DispatcherQueueNative.DispatcherQueueThreadType.Current,
                ApartmentType = DispatcherQueueNative.DispatcherQueueApartmentType.None
            };

            Windows.System.DispatcherQueueController? controller = null;
            // A zero HRESULT is success. Any other value leaves controller null and leaves no
            // pointer to release.
            if (CreateDispatcherQueueController(dispatcherQueueOptions, out var ptr) == 0)
            {
                // The wrapper holds its own reference, so the reference returned by the native
                // call is released once the object is wrapped.
                controller = Windows.System.DispatcherQueueController.FromAbi(ptr);
                Marshal.Release(ptr);
            }
            return controller;
        }
        
        /// <summary>
        /// Sequential layout keeps the three fields in declaration order, matching the native
        /// record, which is passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DispatcherQueueOptions
        {
            /// <summary>
            /// Size of the structure, in bytes.
            /// </summary>
            public int Size;

            /// <summary>
            /// Identifies the thread that the dispatcher queue will run on.
            /// </summary>
            public DispatcherQueueNative.DispatcherQueueThreadType ThreadType;

            /// <summary>
            /// Identifies the COM threading model for the created thread, if any.
            /// </summary>
            public DispatcherQueueNative.DispatcherQueueApartmentType ApartmentType;
        }

        [DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint CreateDispatcherQueueController(DispatcherQueueOptions options, out IntPtr dispatcherQueueController);
        /// <summary>
        /// These numeric values are exactly what the native function receives, so they must stay as
        /// written.
        /// </summary>
        private enum DispatcherQueueThreadType
        {
            //
            // Summary:
            //     Everything should be automatic
            Automatic,
            //
            // Summary:
            //     Run on a dedicated thread
            Dedicated = 1,
            //
            // Summary:
            //     Run on the current thread
            Current = 2
        }

        /// <summary>
        /// None is 0 and STA is 2, the values the native function receives for the apartment type.
        /// </summary>
        private enum DispatcherQueueApartmentType
        {
            //
            // Summary:
            //     Dispatcher queue not running under a COM apartment
            None,
            //
            // Summary:
            //     Single Threaded Apartment, for compatibility with Windows.UI.Popups and similar
            //     WinRT APIs.
            STA = 2
        }
    }
}
