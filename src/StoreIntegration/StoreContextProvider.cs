/*
 * Produces a Windows Store StoreContext bound to a native window handle, so that store UI started
 * from it has an owner window. The handle-based method gets the default context, casts it to a COM
 * initialization interface and passes the handle to it. A zero handle is replaced by a cached
 * handle of a WPF window that is never shown. The Window-based method turns a WPF window into its
 * handle, or zero for null, and delegates. Both methods log and notify on failure and return null.
 */
using NLog;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;

namespace StoreIntegration
{
    public class StoreContextProvider
    {
        private static readonly Logging.AppLogger log = new Logging.AppLogger("S6LUV");
        /// <summary>
        /// Created on the first zero-handle request and reused by every later one for the rest of
        /// the process's life.
        /// </summary>
        private static IntPtr internalWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Casting the WinRT context to this interface queries it for the interface; if that fails,
        /// the cast throws and the caller gets null.
        /// </summary>
        [
            ComImport,
            InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
            Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")
        ]
        public interface IWindowInitializer
        { void InitializeWithWindow(IntPtr p0); }

        public static StoreContext GetStoreContextForHandle(IntPtr windowHandle)
        {
            try
            {
                StoreContext context = StoreContext.GetDefault();
                IWindowInitializer initializer = (IWindowInitializer)(object)context;

                if (windowHandle == IntPtr.Zero)
                {
                    // Creating a WPF Window requires the calling thread to be a WPF UI thread, so
                    // a first zero-handle call from another thread throws and returns null.
                    if (internalWindowHandle == IntPtr.Zero)
                    {
                        // EnsureHandle creates the native window handle without showing the
                        // window.
                        internalWindowHandle = new WindowInteropHelper(new Window
                        {
                            Title = "_BRIROTIX_INTERNAL_UI_",
                            Topmost = true,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        }).EnsureHandle();
                    }
                    windowHandle = internalWindowHandle;
                }

                initializer.InitializeWithWindow(windowHandle);

                return context;
            }
            catch (Exception e)
            {
                log.ErrorAndNotify(string.Format("An error has occured while getting store context. exception: {0}. exception message: {1}", e, e?.Message), false);
                return null;
            }
        }

        /// <summary>
        /// Get a store context for the specified window.
        /// </summary>
        /// <param name="window">Pass `null` to attach UI to an internal hidden window</param>
        public static StoreContext GetStoreContext(Window window)
        {
            try
            {
                // EnsureHandle gives a handle even for a window that has not been shown yet.
                var handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).EnsureHandle();

                return GetStoreContextForHandle(handle);
            }
            catch (Exception e)
            {
                log.ErrorAndNotify(string.Format("Unexpected error while getting store context (FVEO1). exception: {0}. exception message: {1}", e, e.Message), false);
                return null;
            }
        }
    }
}
