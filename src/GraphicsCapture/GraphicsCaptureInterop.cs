/*
 * Creates screen-capture items for a window or a monitor, and sets the owner window of a capture
 * picker, by casting projected WinRT objects to classic COM interfaces. Both factory methods get
 * the activation factory of GraphicsCaptureItem and call its native create method with the item's
 * interface ID. They then wrap the returned pointer as a managed object and release the raw
 * reference.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;

namespace GraphicsCapture
{
    /// <summary>
    /// Provides a set of utility methods and extension methods for working with graphics capture items and related
    /// interop scenarios.
    /// </summary>
    /// <remarks>
    /// This static class includes helpers for creating <see cref="GraphicsCaptureItem"/> instances from window
    /// and monitor handles and for setting the owner window of a <see cref="GraphicsCapturePicker"/> through COM interop.
    /// </remarks>
    public static class GraphicsCaptureInterop
    {
        /// <summary>
        /// Sets the owner window of the specified <see cref="GraphicsCapturePicker"/> instance.
        /// </summary>
        /// <param name="capturePicker">The <see cref="GraphicsCapturePicker"/> instance used for capturing graphics.</param>
        /// <param name="hwnd">The handle to the window that owns the picker.</param>
        public static void SetWindowHandle(this GraphicsCapturePicker capturePicker, IntPtr hwnd)
        {
            // Access the internal COM-based interface for GraphicsCapturePicker
            var capturePickerNative = (IPickerWindowInterop)(object)capturePicker;
            // The cast through object makes the runtime query the COM object for
            // IPickerWindowInterop. If the picker does not support that interface, an
            // InvalidCastException is thrown.
            capturePickerNative.SetWindow(hwnd);
        }

        /// <summary>
        /// Creates a <see cref="GraphicsCaptureItem"/> for the specified window handle.
        /// </summary>
        /// <param name="windowHandle">The handle to the window to capture.</param>
        /// <returns>A <see cref="GraphicsCaptureItem"/> representing the window capture.</returns>
        public static GraphicsCaptureItem CreateItemForWindow(IntPtr windowHandle)
        {
            // The activation factory is cast to IItemInterop, which exposes handle-based create
            // methods that the projected type does not offer.
            IItemInterop factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IItemInterop>();
            // The native signature takes the GUID by reference, so a local copy of the static GUID
            // is passed.
            Guid iid = GraphicsCaptureItemGuid;
            IntPtr pointer = factory.CreateForWindow(windowHandle, ref iid);
            // FromAbi takes its own reference for the wrapper, so the pointer's reference is
            // released right after.
            GraphicsCaptureItem item = GraphicsCaptureItem.FromAbi(pointer);
            Marshal.Release(pointer);
            return item;
        }

        /// <summary>
        /// Creates a <see cref="GraphicsCaptureItem"/> for the specified monitor.
        /// </summary>
        /// <param name="monitorHandle">The handle to the monitor to capture.</param>
        /// <returns>A <see cref="GraphicsCaptureItem"/> representing the monitor capture.</returns>
        public static GraphicsCaptureItem CreateItemForMonitor(IntPtr monitorHandle)
        {
            // This follows the same steps as CreateItemForWindow, with a monitor handle in place
            // of a window handle.
            IItemInterop factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IItemInterop>();
            Guid iid = GraphicsCaptureItemGuid;
            IntPtr pointer = factory.CreateForMonitor(monitorHandle, ref iid);
            GraphicsCaptureItem item = GraphicsCaptureItem.FromAbi(pointer);
            Marshal.Release(pointer);
            return item;
        }

        /// <summary>
        /// This is the interface ID requested from the factory for each created item.
        /// </summary>
        private static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        // Interop interfaces
        [ComImport]
        [Guid("2c39ae40-7d2e-5044-804e-8b6799d4cf9e")]
        [InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        public interface ICursorCaptureSettings
        {
            bool IsCursorCaptureEnabled { get; set; }
        }

        // Interface for setting the owner window of a GraphicsCapturePicker
        [ComImport]
        [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        private interface IPickerWindowInterop
        {
            void SetWindow(IntPtr hwnd);
        }

        [ComImport]
        [Guid("f2cdd966-22ae-5ea1-9596-3a289344c3be")]
        [InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        public interface IBorderSettings
        {
            bool IsBorderRequired { get; set; }
        }


        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        private interface IItemInterop
        {
            /// <summary>
            /// COM interop calls these methods by their slot position, so their order must match
            /// the native interface's order.
            /// </summary>
            IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
            IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
        }
    }
}
