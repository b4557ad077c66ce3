/*
 * Keeps a static map from monitor handle to MonitorItem, filled by enumerating every display, and
 * remembers which entry is primary. Initialize must run first, on a thread that can create a WPF
 * Window. It loads the map, then hooks a hidden window so that a display change reloads the map
 * and notifies the window manager. Handles from an earlier load are dropped on each reload, so
 * callers should look them up again through GetMonitorItem.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Interop2;
using Logging;
using Rectangle = Interop2.NativeMethods.NativeRect;

namespace Monitoring
{
	public static class MonitorRegistry
	{
		private static readonly AppLogger _log = new("MYYJ4");
		private static readonly Dictionary<IntPtr, MonitorItem> _Monitors = new();

		private static IntPtr _primaryMonitorHandle;
		private static MonitorItem _primaryMonitor;
		private static Window _environmentWindow;

		public static IntPtr GetPrimaryMonitorHandle() => _primaryMonitorHandle;

		public static MonitorItem GetPrimaryMonitor() => _primaryMonitor;

		public static void Initialize()
		{
			_LoadAllMonitors();

			_AdjustMonitorChangeDetection();
		}

		/// <remarks>
		/// Important: return true = continue enumerating / return false = abort (will return from the EnumDisplayMonitors that calls this method)
		/// </remarks>
		private static bool OnMon(IntPtr hMonitor, IntPtr hdc, ref Rectangle rect, IntPtr d)
		{
			_log.Info($"Adding monitor {hMonitor}");
			// Always returns true so it still will enumerate all monitors.
			var mi = new MonitorItem(hMonitor);
			// Add throws on a repeated handle; _LoadAllMonitors clears the map before each
			// enumeration, so only a duplicate within a single pass would reach this.
			_Monitors.Add(hMonitor, mi);

			return true;
		}

		#region Detect Windows display dpi change

		// Important note: This detects any monitor settings changed.

		private static void _AdjustMonitorChangeDetection()
		{
			_environmentWindow = new Window();
			// EnsureHandle creates the native window without showing it, giving a top-level HWND
			// that receives broadcast display messages; the static field keeps the Window
			// referenced.
			var wpfHandle = new WindowInteropHelper(_environmentWindow).EnsureHandle();
			var hwndSource = HwndSource.FromHwnd(wpfHandle);
			hwndSource?.AddHook(OnWinMessage);
		}

		private static void _LoadAllMonitors()
		{
			_Monitors.Clear();
			var callback = new NativeMethods.MonitorEnumProc(OnMon);
			NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, 0);

			// The primary display's origin is at (0,0), and DefaultToPrimary covers a point that
			// falls on no display. If either lookup fails, the earlier _primaryMonitor stays in
			// place.
			_primaryMonitorHandle = NativeMethods.MonitorFromPoint(new NativeMethods.NativePoint(0, 0), NativeMethods.MonitorDefault.DefaultToPrimary);
			if (_primaryMonitorHandle == IntPtr.Zero)
			{
				_log.WarnMessage("No primaryMonitorHwnd returned from Win32Native.MonitorFromPoint");
				return;
			}
			var primaryMonitorItem = GetMonitorItem(_primaryMonitorHandle);
			if (primaryMonitorItem == null)
			{
				_log.ErrorAndNotify("No primaryMonitorItem returned from GetMonitorItem. this should not happen", false);
				return;
			}
			_primaryMonitor = primaryMonitorItem;
		}

		private static IntPtr OnWinMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			// #define WM_DISPLAYCHANGE 0x7E
			const int WM_DISPLAYCHANGE = 126;
			switch (msg)
			{
			case WM_DISPLAYCHANGE:
			{
				_log.Info("Detected monitor configuration change");
				OnMonitorChange();
				// Zero is returned and handled is left false, so WPF still processes the message
				// normally.
				return IntPtr.Zero;
			}

			default:
			{
				return IntPtr.Zero;
			}
			}
		}

		private static void OnMonitorChange()
		{
			_LoadAllMonitors();

			WindowManagement.WindowManager.OnMonitorsChanged();
		}

		#endregion Detect Windows display dpi change

		public static MonitorItem? GetMonitorItem(IntPtr hMonitor)
		{
			if (!_Monitors.TryGetValue(hMonitor, out var monitorItem))
			{
				return null;
			}
			return monitorItem;
		}
	}
}
