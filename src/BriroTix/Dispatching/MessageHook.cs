using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.System;

namespace BriroTix.Dispatching
{
	public static partial class MessageHook
	{
		/// <summary>
		/// Field order and types must match the native DispatcherQueueOptions, and dwSize must be
		/// its marshaled size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct DispatcherQueueOptions
		{
			internal Int32 dwSize;
			internal DISPATCHERQUEUE_THREAD_TYPE threadType;
			internal DISPATCHERQUEUE_THREAD_APARTMENTTYPE apartmentType;
		};

		[DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		static extern uint CreateDispatcherQueueController([In] DispatcherQueueOptions options, out IntPtr controller);

		/// <summary>
		/// The queue is bound to the calling thread, which must pump messages. It returns null when
		/// the call does not return S_OK.
		/// </summary>
		public static DispatcherQueueController CreateDispatcherQueueController()
		{
			DispatcherQueueOptions options = new DispatcherQueueOptions
			{
				dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
				threadType = DISPATCHERQUEUE_THREAD_TYPE.DQTYPE_THREAD_CURRENT,
				apartmentType = DISPATCHERQUEUE_THREAD_APARTMENTTYPE.DQTAT_COM_NONE
			};

			DispatcherQueueController dispatcherQueueController = null;
			if (CreateDispatcherQueueController(options, out IntPtr ptr) == 0) // S_OK
			{
				dispatcherQueueController = Marshal.GetObjectForIUnknown(ptr) as DispatcherQueueController;

				// The wrapper holds its own reference, so the raw pointer's reference is released
				// here.
				Marshal.Release(ptr);
			}

			return dispatcherQueueController;
		}
	}
}
