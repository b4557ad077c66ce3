using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;

namespace BriroTix.Capture
{
	public static class Extensions
	{
		/// <summary>
		/// The IID of GraphicsCaptureItem, requested from the interop factory.
		/// </summary>
		private static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
		
		/// <summary>
		/// The picker needs an owner window set through this interop interface before it is shown
		/// from a desktop app.
		/// </summary>
		public static void AttachToWindow7(this GraphicsCapturePicker @this, IntPtr hwnd)
		{
			IGraphicsCapturePickerInterop interop = (IGraphicsCapturePickerInterop)(object)@this;
			interop.SetWindow(hwnd);
		}

		public static GraphicsCaptureItem CreateItemForWindow10(IntPtr hwnd)
		{
			IGraphicsCaptureItemInterop interopFactory = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
			// A static readonly field cannot be passed by ref, so it is copied into a local first.
			Guid iid = GraphicsCaptureItemGuid;
			IntPtr ptr = interopFactory.CreateForWindow(hwnd, ref iid);
			// GetObjectForIUnknown takes its own reference, so the pointer's reference is released
			// next. The result is null if the object is not a GraphicsCaptureItem.
			GraphicsCaptureItem item = Marshal.GetObjectForIUnknown(ptr) as GraphicsCaptureItem;
			Marshal.Release(ptr);
			return item;
		}

		public static GraphicsCaptureItem CreateItemForMonitor10(IntPtr hmon)
		{
			IGraphicsCaptureItemInterop interopFactory = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
			Guid iid = GraphicsCaptureItemGuid;
			IntPtr ptr = interopFactory.CreateForMonitor(hmon, ref iid);
			GraphicsCaptureItem item = Marshal.GetObjectForIUnknown(ptr) as GraphicsCaptureItem;
			Marshal.Release(ptr);
			return item;
		}
		
		/// <summary>
		/// The GUIDs and method order must match the native COM interfaces exactly, because calls
		/// are dispatched by vtable position.
		/// </summary>
		[ComImport]
		[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[ComVisible(true)]
		interface IGraphicsCaptureItemInterop
		{
			IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
			IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);

		}

		[ComImport]
		[Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[ComVisible(true)]
		interface IGraphicsCapturePickerInterop
		{
			void SetWindow(IntPtr hwnd);
		}

		/// <summary>
		/// On Windows builds that lack these session interfaces, casting a session to them throws
		/// InvalidCastException.
		/// </summary>
		[ComImport]
		[Guid("2c39ae40-7d2e-5044-804e-8b6799d4cf9e")]
		[InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
		public interface IGraphicsCaptureSession3
		{
			bool IsCursorCaptureEnabled { get; set; }
		}

		[ComImport]
		[Guid("f2cdd966-22ae-5ea1-9596-3a289344c3be")]
		[InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
		public interface IGraphicsCaptureSession5
		{
			bool IsBorderRequired { get; set; }
		}
	}
}
