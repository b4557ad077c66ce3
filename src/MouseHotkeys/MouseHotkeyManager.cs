/*
 * Runs a background STA thread that installs a native mouse hook and pumps messages. Wheel events
 * matching the opacity mouse-scroll hotkey go to WindowManagement.WindowManager.ScrollActiveWindow, and
 * handled events are marked with 1. Start creates the thread after several guards. The thread
 * records its id and hookHandle, loops until it receives message 18, Stop is requested or the app
 * exits, then unhooks and clears its fields. Stop posts 18 to the recorded thread id; before the
 * thread has stored that id, the request alone makes the thread stop.
 */
using Interop2;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Logging;
using AppCore;

namespace MouseHotkeys
{
	public static class MouseHotkeyManager
	{
		private static readonly AppLogger Logger = new AppLogger("2TQV1");

		/// <summary>
		/// Held in a static field so the delegate handed to native code stays reachable while the
		/// hook is installed.
		/// </summary>
		private static NativeMethods.HookProc HookProc = HookCallback;

		private static Thread hotkeyThread;

		private static int hotkeyThreadId;

		private static bool unloadRequested;

		private static IntPtr hookHandle = IntPtr.Zero;

		[System.Runtime.CompilerServices.SpecialName]
		public static bool IsRunning()
		{
			if (hotkeyThread?.IsAlive ?? false)
			{
				return true;
			}
			return hotkeyThreadId > 0;
		}

		public static void Start()
		{
			if (ShellApplication.HasIpcClient())
			{
				Logger.Info("Avoid loading mouse hotkeys in admin helper instance");
				return;
			}
			if (WindowManagement.WindowManager.IsGameMode())
			{
				Logger.Info("Loading mouse hotkeys is blocked because game mode detected");
				return;
			}
			// Only a null hotkeyThread allows a new start, and RunHotkeyThread clears that field
			// itself when it exits.
			if (hotkeyThread != null)
			{
				Logger.Info("No load needed or already starting thread to load hotkey");
				return;
			}
			if (!HasMouseHotKey())
			{
				Logger.Info("No mouse hotkeys found");
				return;
			}
			Logger.Info("Loading mouse hotkeys");
			unloadRequested = false;
			hotkeyThread = new Thread(RunHotkeyThread)
			{
				IsBackground = true
			};
			hotkeyThread.SetApartmentState(ApartmentState.STA);
			hotkeyThread.Start();
		}

		public static void RunHotkeyThread()
		{
			Logger.Info("Mouse hotkey thread started");
			hotkeyThreadId = (int)NativeMethods.GetCurrentThreadId();
			hookHandle = NativeMethods.SetWindowsHookEx(14, HookProc, NativeMethods.GetModuleHandle(IntPtr.Zero), 0u);
			Thread.MemoryBarrier();
			while (true)
			{
				if (ShellApplication.IsExiting() || unloadRequested)
				{
					break;
				}
				// A result of zero or below also ends the loop, while any message other than 18 is
				// skipped.
				if (NativeMethods.GetMessage(out var msg, IntPtr.Zero, 0u, 0u) > 0)
				{
					if (msg.Message != 18)
					{
						continue;
					}
					Logger.Info("Got message to exit hotkey thread");
				}
				break;
			}
			bool unhooked = NativeMethods.UnhookWindowsHookEx(hookHandle);
			Logger.Info($"Hotkey thread stopped, unhook result: {unhooked}");
			hotkeyThreadId = 0;
			hotkeyThread = null;
		}

		public static void Stop()
		{
			if (hotkeyThreadId == 0 && hotkeyThread == null)
			{
				Logger.Info("Already unloaded");
				return;
			}
			if (unloadRequested)
			{
				Logger.Info("Already unload requested");
				return;
			}
			unloadRequested = true;
			Thread.MemoryBarrier();
			if (hotkeyThreadId == 0)
			{
				Logger.Info("Unload requested before hotkey thread was ready");
				return;
			}
			if (!NativeMethods.PostThreadMessage((uint)hotkeyThreadId, 18u, UIntPtr.Zero, IntPtr.Zero))
			{
				Logger.ErrorAndNotify("Post thread message failed", false);
			}
		}

		public static bool HasMouseHotKey()
		{
			return BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey != null;
		}

		private static IntPtr HookCallback(int code, IntPtr message, IntPtr data)
		{
			// Negative codes go straight on to CallNextHookEx. A handled event returns 1 instead of CallNextHookEx's
			// result.
			if (code < 0)
			{
				return NativeMethods.CallNextHookEx(hookHandle, code, message, data);
			}
			if (TryHandleMouseHotKey(message, data, BriroTix.Settings.Instance.HotKeys.OpacityMouseScrollHotKey, WindowManagement.WindowManager.ScrollActiveWindow))
			{
				return (IntPtr)1;
			}
			return NativeMethods.CallNextHookEx(hookHandle, code, message, data);
		}

		private static bool TryHandleMouseHotKey(IntPtr message, IntPtr data, BriroTix.DataUnits.MouseHotKey hotKey, Func<BriroTix.DataUnits.MouseHotKey, bool, bool> handler)
		{
			if (hotKey == null)
			{
				return false;
			}
			bool isUp;
			// Only scroll-wheel hotkeys are handled, and only for message 522. The sign of the
			// high 16 bits of MouseData gives the direction: a positive value sets isUp.
			if (hotKey.Key == BriroTix.DataUnits.MouseKeys.ScrollWheel)
			{
				if (message.ToInt32() != 522)
				{
					return false;
				}
				NativeMethods.LowLevelMouseHookInfo hookData = (NativeMethods.LowLevelMouseHookInfo)Marshal.PtrToStructure(data, typeof(NativeMethods.LowLevelMouseHookInfo));
				isUp = (short)(hookData.MouseData >> 16) > 0;
			}
			else
			{
				return false;
			}
			// With no modifiers configured, any held modifiers still match. Otherwise Ctrl, Alt
			// and Shift must match exactly, so holding Ctrl+Shift fails a Ctrl-only hotkey.
			if (hotKey.Modifiers != 0)
			{
				ModifierKeys modifierKeys = ModifierKeys.None;
				if ((Control.ModifierKeys & Keys.Control) != 0)
				{
					modifierKeys |= ModifierKeys.Control;
				}
				if ((Control.ModifierKeys & Keys.Alt) != 0)
				{
					modifierKeys |= ModifierKeys.Alt;
				}
				if ((Control.ModifierKeys & Keys.Shift) != 0)
				{
					modifierKeys |= ModifierKeys.Shift;
				}
				if (hotKey.Modifiers != modifierKeys)
				{
					return false;
				}
			}
			try
			{
				return handler(hotKey, isUp);
			}
			catch (Exception ex)
			{
				Logger.ErrorAndNotify($"There was a fatal error by the mouse hotkey handler. Exception: {ex}", false);
				ActionQueue.QueueManager.EnsureRunInUiThread(delegate
				{
					ShellApplication.GetAppInstance()?.HandleExceptionAsync(ex);
				}, "XVK9N", false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				return false;
			}
		}
	}
}
